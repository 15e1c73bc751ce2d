/*
 * Instanced batch for one leaf colour on the ground, using the shared particle base with its size
 * fixed at 0.3.
 */
using System;
using MideRo.Graphics.Abstract;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.LeavesOnGround
{
    internal class LeavesOnGroundInstanced : ParticlesInstanced , IDisposable
    {

        public LeavesOnGroundInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex)
        {
            _customSize = 0.3f;
        }
    }
}
