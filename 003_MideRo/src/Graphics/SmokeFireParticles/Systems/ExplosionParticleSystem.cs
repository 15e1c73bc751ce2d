/*
 * Fills in the settings for the bright flash of an explosion. SmokeFireProjectile adds 30
 * particles here each time a shot bursts, using the shot's last velocity.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.SmokeFireParticles.Systems
{
    /// <summary>
    /// The short bright flash of an explosion: fast, additive, slowing to a stop.
    /// </summary>
    public class ExplosionParticleSystem : SmokeFireParticleSystem
    {
        public ExplosionParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(SmokeFireParticleSettings settings)
        {
            settings.TextureName = "Billboards/SmokeFire/explosion";
            // Holds three bursts at once: 3 × 30 = 90 fits in 100, but a fourth would not.
            settings.MaxParticles = 100;
            settings.Duration = TimeSpan.FromSeconds(2);
            settings.DurationRandomness = 1;
            settings.MinHorizontalVelocity = 0.5f;
            settings.MaxHorizontalVelocity = 0.75f;
            settings.MinVerticalVelocity = -0.5f;
            settings.MaxVerticalVelocity = 0.5f;
            settings.EndVelocity = 0;
            settings.MinColor = Color.DarkGray;
            settings.MaxColor = Color.Gray;
            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;
            // Every particle starts at the same size and ends ten to twenty times larger, from
            // 0.175 to between 1.75 and 3.5.
            settings.MinStartSize = 0.175f;
            settings.MaxStartSize = 0.175f;
            settings.MinEndSize = 1.75f;
            settings.MaxEndSize = 3.5f;
            // Additive blending adds each particle's grey to what lies behind, so the dark greys
            // glow dimly.
            settings.BlendState = BlendState.Additive;
        }
    }
}
