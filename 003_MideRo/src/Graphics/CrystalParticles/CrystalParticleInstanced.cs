/*
 * Instanced renderer used once per crystal colour; it adds nothing and passes effect, device and
 * texture straight to ParticlesInstanced.
 */
using MideRo.Graphics.Abstract;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Graphics.CrystalParticles
{
    internal class CrystalParticleInstanced : ParticlesInstanced, IDisposable
    {
        public CrystalParticleInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex)
        {
        }
    }
}  
