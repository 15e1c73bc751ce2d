/*
 * Holds post-processing effects; the constructor keeps the content manager and builds Bloom with a
 * SpriteBatch created for it.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.PostProcessing
{
    public class PostProcessingShader
    {
        private ContentManager _contentManager;
        public Uncharted2ToneMapping Uncharted2ToneMapping { get; private set; }
        public Bloom Bloom { get; private set; }
        public PostProcessingShader(ContentManager content, GraphicsDevice device)
        {
            _contentManager = content;
            var SpriteBatchEffect = new SpriteBatch(device);
            Bloom = new Bloom(content, SpriteBatchEffect, device);
        }
    }
}
