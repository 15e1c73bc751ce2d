/*
 * Particle buffer type for item particles, taking all its behaviour from ParticlesInstanced.
 */
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.ItemParticles {
    class ItemParticleInstanced : ParticlesInstanced {
        public ItemParticleInstanced(Effect effect, GraphicsDevice device, Texture2D tex) : base(effect, device, tex) { }
    }
}
