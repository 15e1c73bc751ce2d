/*
 * Billboard renderer for boss-healing particles, differing from the shared base only by drawing
 * them at scale 0.15.
 */
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;
using System;

namespace MideRo.Graphics._2d.BossHealing
{
    class BossHealingInstanced : ParticlesInstanced, IDisposable
    {
        public BossHealingInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex)
        {
            this._customSize = 0.15f;
        }
    }
}
