/*
 * Puts smoke and fire particles into explosion or smoke plume mode.
 */
namespace MideRo.Graphics.SmokeFireParticles
{
    public enum SmokeFireParticleState
    {
        Explosions,
        SmokePlume
    }
}
