/*
 * Fills in the settings for a shot's smoke trail. Each SmokeFireProjectile feeds it through an
 * emitter at 200 particles a second, so one 1.5-second flight leaves about 300.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace MideRo.Graphics.SmokeFireParticles.Systems
{
    /// <summary>
    /// The thin smoke trail behind a projectile; it barely follows the projectile's speed.
    /// </summary>
    public class ProjectileTrailParticleSystem : SmokeFireParticleSystem
    {
        public ProjectileTrailParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(SmokeFireParticleSettings settings)
        {
            settings.TextureName = "Billboards/SmokeFire/smoke";
            // There is room for roughly three shots' trails: 3 × 300 = 900 of 1000.
            settings.MaxParticles = 1000;
            settings.Duration = TimeSpan.FromSeconds(3);
            settings.DurationRandomness = 1.5f;
            settings.EmitterVelocitySensitivity = 0.1f;
            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 0.025f;
            settings.MinVerticalVelocity = -0.025f;
            settings.MaxVerticalVelocity = 0.025f;
            // Colours range from an opaque blue-grey to a half-transparent white (alpha 255 down
            // to 128).
            settings.MinColor = new Color(64, 96, 128, 255);
            settings.MaxColor = new Color(255, 255, 255, 128);
            settings.MinRotateSpeed = -4;
            settings.MaxRotateSpeed = 4;
            // Start sizes of 0.025 to 0.075 grow to 0.1 to 0.275, far thinner than the explosion
            // smoke's 1.75 to 3.5.
            settings.MinStartSize = 0.025f;
            settings.MaxStartSize = 0.075f;
            settings.MinEndSize = 0.1f;
            settings.MaxEndSize = 0.275f;
        }
    }
}
