/*
 * Gives end-level particles the shared instanced particle renderer, passing the effect, device and
 * texture straight to its base.
 */
using System;
using MideRo.Graphics.Abstract;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.EndLevelParticles
{
    internal class EndLevelParticleInstanced : ParticlesInstanced, IDisposable
    {
        public EndLevelParticleInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex)
        {
        }
    }
}
