/*
 * Instanced dust renderer that adds nothing to ParticlesInstanced beyond forwarding its effect,
 * device and texture.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.Dust
{
	internal class DustInstanced : ParticlesInstanced, IDisposable
	{
		public DustInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex) { }
	}
}
