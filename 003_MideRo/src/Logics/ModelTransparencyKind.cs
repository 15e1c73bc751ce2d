/*
 * Lists the two transparency kinds, Standard and OnlyInModels.
 */
namespace MideRo.Logics
{
    public enum ModelTransparencyKind
    {
        Standard,
        OnlyInModels
    }
}
