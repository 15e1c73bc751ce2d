/*
 * Emits particles at a steady rate along the path an object travels between frames. It spreads
 * them evenly even when frame lengths vary, and carries unused time over to the next frame.
 */
using System;
using Microsoft.Xna.Framework;

namespace MideRo.Graphics.SmokeFireParticles
{
    public class SmokeFireParticleEmitter
    {
        SmokeFireParticleSystem particleSystem;
        float timeBetweenParticles;
        Vector3 previousPosition;
        float timeLeftOver;



        public SmokeFireParticleEmitter(SmokeFireParticleSystem particleSystem,
                                 float particlesPerSecond, Vector3 initialPosition)
        {
            this.particleSystem = particleSystem;

            timeBetweenParticles = 1 / particlesPerSecond;
            previousPosition = initialPosition;
        }


        public void Update(GameTime gameTime, Vector3 newPosition)
        {
            if (gameTime == null)
                throw new ArgumentNullException("gameTime");

            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // A zero-length frame emits nothing but still records the new position.
            if (dt > 0)
            {
                Vector3 velocity = (newPosition - previousPosition) / dt;

                float timeToSpend = timeLeftOver + dt;
                float currentTime = -timeLeftOver;

                // At 10 particles per second and a 0.25 s frame, particles land at 0.1 and 0.2 s,
                // interpolated 40 and 80 percent along the move, and 0.05 s carries over.
                while (timeToSpend > timeBetweenParticles)
                {
                    currentTime += timeBetweenParticles;
                    timeToSpend -= timeBetweenParticles;

                    float mu = currentTime / dt;

                    Vector3 pos = Vector3.Lerp(previousPosition, newPosition, mu);

                    particleSystem.AddParticle(pos, velocity);
                }

                timeLeftOver = timeToSpend;
            }

            previousPosition = newPosition;
        }
    }
}
