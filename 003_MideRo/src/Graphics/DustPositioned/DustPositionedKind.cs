/*
 * Lists the five colours a positioned dust effect can take.
 */
namespace MideRo.Graphics.DustPositioned
{
    public enum DustPositionedKind
    {
        Blue,
        Green,
        Red,
        Gray,
        Yellow
    }
}
