/*
 * Picks blue or red as the crystal particle colour.
 */
namespace MideRo.Graphics.CrystalParticles
{
    public enum CrystalParticleKinds
    {
        CrystalBlue,
        CrystalRed
    }
}
