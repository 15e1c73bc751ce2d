/*
 * Lists the three leaf colours: green, yellow and brown.
 */
namespace MideRo.Graphics.Leaf
{
    public enum LeafKinds
    {
        Green,
        Yellow,
        Brown
    }
}
