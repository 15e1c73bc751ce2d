using System;
using FennoLia.Phone;
using MideRo.Others;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.PostProcessing
{
    /// <summary>
    /// Bloom in three passes: the parts of the scene brighter than a threshold are kept at half
    /// size, blurred horizontally and vertically, and added back onto the scene in
    /// FinalRenderTarget.
    /// </summary>
    public class Bloom : IDisposable
    {
        /// <summary>
        /// One row per BloomPresets value, in its order: threshold, blur amount, bloom intensity,
        /// base intensity, bloom saturation, base saturation.
        /// </summary>
        private static readonly float[][] PresetValues =
        {
            new[] { 0.5f, 2f, 1f, 1f, 1f, 1f },     // Subtle
            new[] { 0.45f, 2f, 0.5f, 1f, 1f, 1f },  // VSmall
            new[] { 0.4f, 3f, 0.75f, 1f, 1f, 1f },  // Small
            new[] { 0.3f, 4f, 1f, 1f, 1f, 1f },     // Medium
            new[] { 0.25f, 4f, 1.25f, 1f, 1f, 1f }, // High
            new[] { 0.2f, 5f, 1.5f, 1f, 1f, 1f },   // VHigh
            new[] { 0f, 3f, 1f, 1f, 1f, 1f },       // Soft
            new[] { 0.5f, 8f, 2f, 1f, 0f, 1f },     // Desaturated
            new[] { 0.25f, 4f, 2f, 1f, 2f, 0f },    // Saturated
            new[] { 0f, 4f, 2f, 1.5f, 1f, 1f }      // SuperBright
        };

        private readonly GraphicsDevice _device;
        private readonly SpriteBatch _spriteBatch;
        private readonly Effect _extractEffect;
        private readonly Effect _combineEffect;
        private readonly GaussianBlur _gaussianBlur;
        private readonly RenderTarget2D _extractRenderTarget;

        public RenderTarget2D FinalRenderTarget { get; private set; }
        public BloomPresets PresetChosen { get; private set; }

        public Bloom(ContentManager content, SpriteBatch spriteBatch, GraphicsDevice device)
        {
            _device = device;
            _spriteBatch = spriteBatch;
            _extractEffect = LibraryOthers.LoadEffect("BloomExtract", content, device);
            _combineEffect = LibraryOthers.LoadEffect("BloomCombine", content, device);

            // Half size is cheaper and widens the glow.
            int width = Settings.xRenderRes / 2;
            int height = Settings.yRenderRes / 2;
            _extractRenderTarget = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
            _gaussianBlur = new GaussianBlur();
            _gaussianBlur.Initialize(device, content, width, height, SurfaceFormat.Color);
            FinalRenderTarget = new RenderTarget2D(device, Settings.xRenderRes, Settings.yRenderRes, false, SurfaceFormat.Color, DepthFormat.None);
        }

        public void SetBloom(BloomPresets preset)
        {
            PresetChosen = preset;
            var values = PresetValues[(int)preset];
            _extractEffect.Parameters["BloomThreshold"].SetValue(values[0]);
            _gaussianBlur.BlurAmount = values[1];
            _combineEffect.Parameters["BloomIntensity"].SetValue(values[2]);
            _combineEffect.Parameters["BaseIntensity"].SetValue(values[3]);
            _combineEffect.Parameters["BloomSaturation"].SetValue(values[4]);
            _combineEffect.Parameters["BaseSaturation"].SetValue(values[5]);
        }

        /// <summary>
        /// The scene may be smaller than FinalRenderTarget under dynamic resolution; every pass
        /// stretches its source over its whole target. On Android the caller presents
        /// FinalRenderTarget; elsewhere it is drawn to the back buffer here.
        /// </summary>
        public void RenderBloom(Texture2D sceneTexture)
        {
            DrawFullScreen(sceneTexture, _extractRenderTarget, _extractEffect);

            _device.SetRenderTarget(_gaussianBlur.GaussianHRT);
            _gaussianBlur.SetBlurEffectParameters(1.0f / _extractRenderTarget.Width, 0);
            _gaussianBlur.DrawQuad(_extractRenderTarget);
            _device.SetRenderTarget(_gaussianBlur.GaussianVRT);
            _gaussianBlur.SetBlurEffectParameters(0, 1.0f / _extractRenderTarget.Height);
            _gaussianBlur.DrawQuad(_gaussianBlur.GaussianHRT);

            // The blurred glow is the sprite; the scene comes in as the second texture.
            _combineEffect.Parameters["BaseTexture"].SetValue(sceneTexture);
            DrawFullScreen(_gaussianBlur.GaussianVRT, FinalRenderTarget, _combineEffect);

            _device.SetRenderTarget(null);
            if (Settings.PhoneType != PhoneType.Android)
            {
                DrawFullScreen(FinalRenderTarget, null, null);
            }
        }

        private void DrawFullScreen(Texture2D texture, RenderTarget2D target, Effect effect)
        {
            _device.SetRenderTarget(target);
            var viewport = _device.Viewport;
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None,
                RasterizerState.CullNone, effect);
            _spriteBatch.Draw(texture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
            _spriteBatch.End();
        }

        public void Dispose()
        {
            _extractRenderTarget.Dispose();
            _gaussianBlur.Dispose();
            FinalRenderTarget.Dispose();
        }
    }
}
