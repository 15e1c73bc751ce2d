using System;
using Microsoft.Xna.Framework;

namespace MideRo.Graphics.SmokeFireParticles
{
    /// <summary>
    /// A shot that flies under gravity leaving a smoke trail, and bursts into fire and smoke when
    /// its time is up.
    /// </summary>
    public class SmokeFireProjectile : IDisposable
    {
        private const float LifespanSeconds = 1.5f;
        private const float TrailParticlesPerSecond = 200;
        private const int ExplosionParticlesCount = 30;
        private const int ExplosionSmokeParticlesCount = 50;
        private static readonly Vector3 Gravity = new Vector3(0, -0.4f, 0);

        private SmokeFireParticleSystem _explosionParticles;
        private SmokeFireParticleSystem _explosionSmokeParticles;
        private SmokeFireParticleEmitter _trailEmitter;
        private Vector3 _position;
        private Vector3 _velocity;
        private float _age;

        public SmokeFireProjectile(SmokeFireParticleSystem explosionParticles, SmokeFireParticleSystem explosionSmokeParticles,
            SmokeFireParticleSystem projectileTrailParticles, Vector3 position, Vector3 velocity)
        {
            _explosionParticles = explosionParticles;
            _explosionSmokeParticles = explosionSmokeParticles;
            _trailEmitter = new SmokeFireParticleEmitter(projectileTrailParticles, TrailParticlesPerSecond, position);
            _position = position;
            _velocity = velocity;
        }

        /// <summary>
        /// Moves the shot; returns false once it has burst, when it should be dropped.
        /// </summary>
        public bool Update(GameTime gameTime)
        {
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _velocity += Gravity * elapsed;
            _position += _velocity * elapsed;
            _age += elapsed;
            _trailEmitter.Update(gameTime, _position);

            if (_age <= LifespanSeconds)
            {
                return true;
            }

            for (int i = 0; i < ExplosionParticlesCount; i++)
            {
                _explosionParticles.AddParticle(_position, _velocity);
            }
            for (int i = 0; i < ExplosionSmokeParticlesCount; i++)
            {
                _explosionSmokeParticles.AddParticle(_position, _velocity);
            }
            return false;
        }

        /// <summary>
        /// The systems belong to the manager; the shot only lets go of them.
        /// </summary>
        public void Dispose()
        {
            _explosionParticles = null;
            _explosionSmokeParticles = null;
            _trailEmitter = null;
        }
    }
}
