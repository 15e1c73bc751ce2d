/*
 * Owns five smoke and fire particle systems, registers them as game components with a fixed draw
 * order, and feeds them from two lists of emitting sources. Long-lived sources emit on every frame
 * while active. Timed sources are stamped on their first active frame and switched off once their
 * display time passes. Draw only hands the camera matrices to every system, and Dispose releases
 * the systems and the projectiles.
 */
using System;
using System.Collections.Generic;
using MideRo.Graphics.SmokeFireParticles.Systems;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace MideRo.Graphics.SmokeFireParticles
{
	public class SmokeFireParticleManager
    {
        SmokeFireParticleSystem explosionParticles;
        SmokeFireParticleSystem explosionSmokeParticles;
        SmokeFireParticleSystem projectileTrailParticles;
        SmokeFireParticleSystem smokePlumeParticles;
        SmokeFireParticleSystem fireParticles;

        private List<SmokeFireParticle> _particles = new List<SmokeFireParticle>();
        private List<SmokeFireParticleTimed> _timedParticles = new List<SmokeFireParticleTimed>();


        List<SmokeFireProjectile> projectiles = new List<SmokeFireProjectile>();
        TimeSpan timeToNextProjectile = TimeSpan.Zero;
        Random random = new Random();


        public SmokeFireParticleManager(Game game, ContentManager Content)
        {           
            explosionParticles = new ExplosionParticleSystem(game, Content);
            explosionSmokeParticles = new ExplosionSmokeParticleSystem(game, Content);
            projectileTrailParticles = new ProjectileTrailParticleSystem(game, Content);
            smokePlumeParticles = new SmokePlumeParticleSystem(game, Content);
            fireParticles = new FireParticleSystem(game, Content);

            // Set the draw order so the explosions and fire
            // will appear over the top of the smoke.
            smokePlumeParticles.DrawOrder = 100;
            explosionSmokeParticles.DrawOrder = 200;
            projectileTrailParticles.DrawOrder = 300;
            explosionParticles.DrawOrder = 400;
            fireParticles.DrawOrder = 500;

            // As game components, the systems are updated and drawn by the game itself in
            // ascending DrawOrder, from the smoke plume at 100 to fire at 500.
            game.Components.Add(explosionParticles);
            game.Components.Add(explosionSmokeParticles);
            game.Components.Add(projectileTrailParticles);
            game.Components.Add(smokePlumeParticles);
            game.Components.Add(fireParticles);
        }

        /// <summary>
        /// Only the smoke plume and explosion states are given a system; any other state leaves
        /// System unset, so such a particle must not be made active.
        /// </summary>
        public void AddParticle(SmokeFireParticle particle)
        {
            this._particles.Add(particle);

            if (particle.ParticleState == SmokeFireParticleState.SmokePlume)
            {
                particle.System = smokePlumeParticles;
            }
            else if (particle.ParticleState == SmokeFireParticleState.Explosions)
            {
                particle.System = explosionParticles;
            }
        }

        /// <summary>
        /// Uses the same routing as AddParticle, for timed sources that are kept in their own list.
        /// </summary>
        public void AddShortTerm(SmokeFireParticleTimed particle)
        {
            this._timedParticles.Add(particle);

            if (particle.ParticleState == SmokeFireParticleState.SmokePlume)
            {
                particle.System = smokePlumeParticles;
            }
            else if (particle.ParticleState == SmokeFireParticleState.Explosions)
            {
                particle.System = explosionParticles;
            }
        }

        public void Update(GameTime gameTime)
        {
            foreach (var particle in this._particles)
            {
                if (particle.IsActive)
                {
                    particle.Update(gameTime);
                }
                UpdateProjectiles(gameTime);
            }

            foreach (var particle in this._timedParticles)
            {
                if (particle.IsActive)
                {
                    // The first active frame stamps the start time; later frames compare elapsed
                    // wall-clock time with TimeToDisplay. A source past its time still emits on
                    // that frame, then stays in the list as inactive.
                    if (particle.StartDrawingTime.HasValue)
                    {
                        if (DateTime.Now - particle.StartDrawingTime > particle.TimeToDisplay)
                        {
                            particle.IsActive = false;
                        }
                    }
                    else
                    {
                        particle.StartDrawingTime = DateTime.Now;
                    }

                    particle.Update(gameTime);
                    UpdateProjectiles(gameTime);
                }
            }
        }

        /// <summary>
        /// Removes finished projectiles in place. The index only advances when nothing was removed,
        /// so the element shifted into slot i is not skipped.
        /// </summary>
        private void UpdateProjectiles(GameTime gameTime)
        {
            int i = 0;

            while (i < projectiles.Count)
            {
                if (!projectiles[i].Update(gameTime))
                {
                    //If the projectile is flagged for death, then remove it from the list.
                    projectiles.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Passes the same camera view and projection to all five systems; nothing is drawn here.
        /// </summary>
        public void Draw(GameTime gameTime, Camera cam)
        {
            explosionParticles.SetCamera(cam.ViewMatrix, cam.ProjectionMatrix);
            explosionSmokeParticles.SetCamera(cam.ViewMatrix, cam.ProjectionMatrix);
            projectileTrailParticles.SetCamera(cam.ViewMatrix, cam.ProjectionMatrix);
            smokePlumeParticles.SetCamera(cam.ViewMatrix, cam.ProjectionMatrix);
            fireParticles.SetCamera(cam.ViewMatrix, cam.ProjectionMatrix);
        }

        public void Dispose()
        {
            this.explosionParticles.Dispose();
            this.explosionSmokeParticles.Dispose();
            this.projectileTrailParticles.Dispose();
            this.smokePlumeParticles.Dispose();
            this.fireParticles.Dispose();

            foreach (SmokeFireProjectile projectile in projectiles)
            {
                projectile.Dispose();
            }
        }
    }
}
