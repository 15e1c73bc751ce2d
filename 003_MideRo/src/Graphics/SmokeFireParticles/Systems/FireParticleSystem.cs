/*
 * Fills in the settings for flame particles. Its 2400 slots are more than the other four systems
 * hold together (100 + 200 + 1000 + 600 = 1900).
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.SmokeFireParticles.Systems
{
    /// <summary>
    /// Flames: faint additive particles that rise as they burn out.
    /// </summary>
    public class FireParticleSystem : SmokeFireParticleSystem
    {
        public FireParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(SmokeFireParticleSettings settings)
        {
            settings.TextureName = "Billboards/SmokeFire/fire";
            settings.MaxParticles = 2400;
            settings.Duration = TimeSpan.FromSeconds(2);
            settings.DurationRandomness = 1;
            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 0.375f;
            settings.MinVerticalVelocity = -0.25f;
            settings.MaxVerticalVelocity = 0.25f;
            // A positive Y pull lifts the flames, the opposite sign of the explosion smoke's -0.5.
            settings.Gravity = new Vector3(0, 0.375f, 0);
            // An alpha of only 10 to 40 out of 255 keeps each particle faint. With additive
            // blending, the brightness builds up only where many particles overlap.
            settings.MinColor = new Color(255, 255, 255, 10);
            settings.MaxColor = new Color(255, 255, 255, 40);
            settings.MinStartSize = 0.125f;
            settings.MaxStartSize = 0.25f;
            settings.MinEndSize = 0.25f;
            settings.MaxEndSize = 1f;
            settings.BlendState = BlendState.Additive;
        }
    }
}
