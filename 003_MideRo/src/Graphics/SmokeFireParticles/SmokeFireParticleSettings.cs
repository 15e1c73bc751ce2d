/*
 * Holds the tunable values for one smoke or fire particle effect as public fields. The defaults
 * describe 100 white particles of size 100 that live one second with no velocity, rotation or
 * gravity.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.SmokeFireParticles
{
    public class SmokeFireParticleSettings
    {
        public string TextureName;

        public int MaxParticles = 100;

        public TimeSpan Duration = TimeSpan.FromSeconds(1);

        public float DurationRandomness = 0;

        public float EmitterVelocitySensitivity = 1;

        public float MinHorizontalVelocity = 0;

        public float MaxHorizontalVelocity = 0;

        public float MinVerticalVelocity = 0;

        public float MaxVerticalVelocity = 0;

        public float MinRotateSpeed = 0;

        public float MaxRotateSpeed = 0;

        public Vector3 Gravity = Vector3.Zero;

        public float EndVelocity = 1;

        public Color MinColor = Color.White;

        public Color MaxColor = Color.White;

        public float MinStartSize = 100;

        public float MaxStartSize = 100;

        public float MinEndSize = 100;

        public float MaxEndSize = 100;

        /// <summary>
        /// NonPremultiplied blending suits textures whose colour has not already been multiplied by
        /// alpha.
        /// </summary>
        public BlendState BlendState = BlendState.NonPremultiplied;
    }
}
