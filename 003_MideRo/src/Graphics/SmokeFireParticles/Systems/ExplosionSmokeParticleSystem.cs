/*
 * Fills in the settings for the smoke of an explosion. SmokeFireProjectile adds 50 particles here
 * per burst, so the 200 slots hold four bursts at once.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace MideRo.Graphics.SmokeFireParticles.Systems
{
    /// <summary>
    /// The smoke left by an explosion: spreads, rises a little and sinks back.
    /// </summary>
    public class ExplosionSmokeParticleSystem : SmokeFireParticleSystem
    {
        public ExplosionSmokeParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(SmokeFireParticleSettings settings)
        {
            settings.TextureName = "Billboards/SmokeFire/smoke";
            settings.MaxParticles = 200;
            settings.Duration = TimeSpan.FromSeconds(4);
            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 1.25f;
            settings.MinVerticalVelocity = -0.25f;
            settings.MaxVerticalVelocity = 1.25f;
            // This is a downward pull, set here unlike in the flash. No BlendState is set, so this
            // system keeps whatever the settings already hold.
            settings.Gravity = new Vector3(0, -0.5f, 0);
            settings.EndVelocity = 0;
            settings.MinColor = Color.LightGray;
            settings.MaxColor = Color.White;
            settings.MinRotateSpeed = -2;
            settings.MaxRotateSpeed = 2;
            // The sizes match the flash, so smoke and flash from one burst start together at 0.175
            // and swell alike. The smoke lasts twice as long, 4 s against 2.
            settings.MinStartSize = 0.175f;
            settings.MaxStartSize = 0.175f;
            settings.MinEndSize = 1.75f;
            settings.MaxEndSize = 3.5f;
        }
    }
}
