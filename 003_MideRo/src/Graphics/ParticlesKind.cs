/*
 * Names the particle kinds: diamond, life, water splash and three colour variants.
 */
namespace MideRo.Graphics
{
    public enum ParticlesKind
    {
        DiamondParticles,
        LifeParticles,
        WaterSplash,
        Green,
        LightBlue,
        GreenBlue
    }
}
