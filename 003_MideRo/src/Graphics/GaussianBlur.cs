using System;
using MideRo.Others;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics
{
    /// <summary>
    /// Separable Gaussian blur: the caller sets a target, sets the step for one direction and
    /// draws a texture through the blur effect. GaussianHRT and GaussianVRT are the targets for
    /// the horizontal and the vertical pass.
    /// </summary>
    public class GaussianBlur : IDisposable
    {
        // The centre tap plus seven pairs of taps on either side.
        private const int SampleCount = 15;

        private GraphicsDevice _device;
        private Effect _effect;
        private SpriteBatch _spriteBatch;
        private readonly float[] _sampleWeights = new float[SampleCount];
        private readonly Vector2[] _sampleOffsets = new Vector2[SampleCount];

        public RenderTarget2D GaussianHRT { get; private set; }
        public RenderTarget2D GaussianVRT { get; private set; }

        /// <summary>
        /// Standard deviation of the curve, in taps.
        /// </summary>
        public float BlurAmount { get; set; } = 2f;

        /// <summary>
        /// The targets default to Rg32, the format of the shadow map they blur.
        /// </summary>
        public void Initialize(GraphicsDevice device, ContentManager content, int width, int height, SurfaceFormat surfaceFormat = SurfaceFormat.Rg32)
        {
            _device = device;
            _effect = LibraryOthers.LoadEffect("GaussianBlur", content, device);
            _effect.CurrentTechnique = _effect.Techniques["GaussianBlur"];
            _spriteBatch = new SpriteBatch(device);
            GaussianHRT = new RenderTarget2D(device, width, height, false, surfaceFormat, DepthFormat.None);
            GaussianVRT = new RenderTarget2D(device, width, height, false, surfaceFormat, DepthFormat.None);
        }

        /// <summary>
        /// dx and dy are one texel of the source in texture space, one of them zero. Pairs of taps
        /// sit at 1.5, 3.5, ... texels, between two texels, so linear filtering reads both at
        /// once. The weights are normalised to sum to 1, so the blur keeps the brightness.
        /// </summary>
        public void SetBlurEffectParameters(float dx, float dy)
        {
            _sampleWeights[0] = ComputeGaussian(0);
            _sampleOffsets[0] = Vector2.Zero;
            float totalWeights = _sampleWeights[0];

            for (int i = 0; i < SampleCount / 2; i++)
            {
                float weight = ComputeGaussian(i + 1);
                _sampleWeights[i * 2 + 1] = weight;
                _sampleWeights[i * 2 + 2] = weight;
                totalWeights += weight * 2;

                Vector2 delta = new Vector2(dx, dy) * (i * 2 + 1.5f);
                _sampleOffsets[i * 2 + 1] = delta;
                _sampleOffsets[i * 2 + 2] = -delta;
            }

            for (int i = 0; i < SampleCount; i++)
            {
                _sampleWeights[i] /= totalWeights;
            }

            _effect.Parameters["SampleWeights"].SetValue(_sampleWeights);
            _effect.Parameters["SampleOffsets"].SetValue(_sampleOffsets);
        }

        private float ComputeGaussian(float n)
        {
            return (float)(1.0 / Math.Sqrt(2 * Math.PI * BlurAmount) * Math.Exp(-(n * n) / (2 * BlurAmount * BlurAmount)));
        }

        /// <summary>
        /// Draws the texture through the blur over the whole viewport of the current target.
        /// </summary>
        public void DrawQuad(Texture2D texture)
        {
            var viewport = _device.Viewport;
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None,
                RasterizerState.CullNone, _effect);
            _spriteBatch.Draw(texture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
            _spriteBatch.End();
        }

        public void Dispose()
        {
            GaussianHRT.Dispose();
            GaussianVRT.Dispose();
            _spriteBatch.Dispose();
        }
    }
}
