/*
 * Lists the two dust element kinds, Dust1 and Blue2.
 */
namespace MideRo.Graphics.Dust
{
    public enum DustElementKinds
    {
        Dust1,
        Blue2
    }
}
