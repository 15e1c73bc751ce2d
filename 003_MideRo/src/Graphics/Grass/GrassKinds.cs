/*
 * Lists the vegetation kinds: grass, dry grass and flowers.
 */
namespace MideRo.Graphics.Grass
{
    public enum GrassKinds
    {
        Grass,
        DryGrass,
        Flower
    }
}
