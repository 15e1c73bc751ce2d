/*
 * Lists crate types; Normal is 0 and TntBoom is fixed at 3.
 */
namespace MideRo.Logics
{
    public enum CrateKind
    {
        Normal,
        TntBoom = 3
    }
}
