/*
 * Names the particle kinds for blue diamond and red life pickups.
 */
namespace MideRo.Graphics.ItemParticles
{
    public enum ItemParticleKinds
    {
        DiamondBlueParticle,
        LifeRedParticle
    }
}
