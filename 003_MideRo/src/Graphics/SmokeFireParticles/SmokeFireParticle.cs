/*
 * Pairs a fixed world position with a particle state. Each Update adds one motionless particle at
 * that position to the assigned System, so System must be set first; the manager sets it only for
 * the smoke plume and explosion states.
 */
using Microsoft.Xna.Framework;

namespace MideRo.Graphics.SmokeFireParticles
{
    public class SmokeFireParticle
    {
        public SmokeFireParticleState ParticleState { get; private set; }
        public Vector3 Position { get; private set; }
        public SmokeFireParticleSystem System { get; set; }
        public bool IsActive { get; set; }

        public SmokeFireParticle(SmokeFireParticleState state, Vector3 pos)
        {
            ParticleState = state;

            Position = pos;
        }

        public SmokeFireParticle(SmokeFireParticleState state, Vector3 pos, bool isActive)
        {
            ParticleState = state;
            Position = pos;
            IsActive = isActive;
        }

        public void Update(GameTime gameTime)
        {
            System.AddParticle(Position, Vector3.Zero);
        }
    }
}
