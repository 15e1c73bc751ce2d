/*
 * Billboard renderer for boss-teleport particles, using the shared base unchanged with its default
 * 0.04 scale.
 */
using MideRo.Graphics.Abstract;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Graphics._2d.BossTeleport
{
    class BossTeleportInstanced : ParticlesInstanced, IDisposable
    {
        public BossTeleportInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex)
        {
        }
    }
}
