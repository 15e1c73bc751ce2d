/*
 * Instanced renderer for positioned dust; it only forwards the effect, device and texture to the
 * ParticlesInstanced constructor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.DustPositioned
{
	internal class DustPositionedInstanced : ParticlesInstanced, IDisposable
	{
		public DustPositionedInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex) { }
	}
}
