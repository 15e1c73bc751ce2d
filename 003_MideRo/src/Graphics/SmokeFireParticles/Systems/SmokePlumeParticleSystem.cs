using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace MideRo.Graphics.SmokeFireParticles.Systems
{
    /// <summary>
    /// The slow column of smoke over a fire, rising and drifting with the wind.
    /// </summary>
    public class SmokePlumeParticleSystem : SmokeFireParticleSystem
    {
        public SmokePlumeParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(SmokeFireParticleSettings settings)
        {
            settings.TextureName = "Billboards/SmokeFire/smoke";
            settings.MaxParticles = 600;
            settings.Duration = TimeSpan.FromSeconds(10);
            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 0.375f;
            settings.MinVerticalVelocity = 0.25f;
            settings.MaxVerticalVelocity = 0.5f;
            // The wind blows the smoke sideways and a little down.
            settings.Gravity = new Vector3(-0.5f, -0.125f, 0);
            settings.EndVelocity = 0.75f;
            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;
            settings.MinStartSize = 0.1f;
            settings.MaxStartSize = 0.175f;
            settings.MinEndSize = 0.875f;
            settings.MaxEndSize = 3.5f;
        }
    }
}
