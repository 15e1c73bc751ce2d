/*
 * Applies an FXAA anti-aliasing pass to a rendered scene using a loaded effect and two render
 * targets. Draw first copies the scene into an intermediate target with a plain SpriteBatch, then
 * redraws that target through the FXAA effect into RenderTargetFxaa, which callers read
 * afterwards. Effect parameters are looked up once at construction and uploaded on the first Draw.
 * They are uploaded again on the first Draw after UpdateRenderTargetResolution clears the upload
 * flag. Both targets are owned here and are either freed by Dispose or replaced on a resolution
 * change.
 */
using MideRo.Others;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Graphics.PostProcessing
{
    public class FXAA : IDisposable
    {
        #region Fxaa Effect Variables
        private EffectParameter _viewParameter;
        private EffectParameter _worldParameter;
        private EffectParameter _projectionParameter;
        private EffectParameter _inverseViewportSizeParameter;
        private EffectParameter _consoleSharpnessParameter;
        private EffectParameter _consoleOpt1Parameter;
        private EffectParameter _consoleOpt2Parameter;
        private EffectParameter _subPixelAliasingRemovalParameter;
        private EffectParameter _edgeThresholdParameter;
        private EffectParameter _edgeThresholdMinParameter;
        private EffectParameter _consoleEdgeSharpnessParameter;
        private EffectParameter _consoleEdgeThresholdParameter;
        private EffectParameter _consoleEdgeThresholdMinParameter;

        private EffectTechnique _fxaaTechnique;

        /// <summary>
        /// Tuning values sent to the effect's SubPixelAliasingRemoval, EdgeThreshold and
        /// EdgeThresholdMin parameters on the first Draw after construction or a resize.
        /// </summary>
        private const float SubPixelAliasingRemoval = 1.0f;
        private const float EdgeTheshold = 0.333f;
        private const float EdgeThesholdMin = 0.0833f;
        private const float ConsoleEdgeSharpness = 8.0f;
        private const float ConsoleEdgeThreshold = 0.125f;
        private const float ConsoleEdgeThresholdMin = 0.0f;
        #endregion

        private readonly Effect _fxaaEffect;
        private readonly GraphicsDevice _device;

        /// <summary>
        /// Intermediate copy of the scene that the FXAA pass samples from.
        /// </summary>
        private RenderTarget2D _renderTarget;
        /// <summary>
        /// Output of the FXAA pass. It is public and replaced on resize, so a reference taken
        /// before UpdateRenderTargetResolution points at a disposed target.
        /// </summary>
        public RenderTarget2D RenderTargetFxaa;
        private readonly SpriteBatch _spriteBatch;

        private Matrix _projectionFinal;
        private Vector2 _inverseViewportSize;
        private readonly Vector4 _consoleSharpness;
        private readonly Vector4 _consoleOpt1;
        private readonly Vector4 _consoleOpt2;
        public FXAA(ContentManager content, GraphicsDevice device)
        {
            _fxaaEffect = LibraryOthers.LoadEffect("FXAA", content, device);
            _device = device;

       
            _renderTarget = new RenderTarget2D(_device, Settings.xRenderRes, Settings.yRenderRes);
            RenderTargetFxaa = new RenderTarget2D(_device, Settings.xRenderRes, Settings.yRenderRes);
            _spriteBatch = new SpriteBatch(_device);

            var vp = _device.Viewport;
            var matrixProjection = Matrix.CreateOrthographicOffCenter(0, Settings.xRenderRes,
                Settings.yRenderRes, 0, 0, 1);
            // XNA matrices multiply left to right, so the half-pixel translation is applied before
            // the orthographic mapping, which sends x from 0..xRenderRes to -1..1 and y from 0 at
            // the top to +1.
            var halfPixelOffset = Matrix.CreateTranslation(-0.5f, -0.5f, 0);
            _projectionFinal = halfPixelOffset * matrixProjection;

            // One texel step for the shader, taken from the device's current viewport rather than
            // the render target size; for example, a 1280 x 720 viewport gives (1/1280, 1/720).
            _inverseViewportSize = new Vector2(1f / (vp.Width), 1f / (vp.Height));
            _consoleSharpness = new Vector4(-N / (vp.Width), -N / (vp.Height), N / (vp.Width), N / (vp.Height));
            _consoleOpt1 = new Vector4(-2.0f / (vp.Width), -2.0f / (vp.Height), 2.0f / (vp.Width), 2.0f / (vp.Height));
            _consoleOpt2 = new Vector4(8.0f / (vp.Width), 8.0f / (vp.Height), -4.0f / (vp.Width), -4.0f / (vp.Height));

            InitEffectParameters();
        }

        private void InitEffectParameters()
        {
            _viewParameter = _fxaaEffect.Parameters["View"];
            _worldParameter = _fxaaEffect.Parameters["World"];
            _projectionParameter = _fxaaEffect.Parameters["Projection"];
            _inverseViewportSizeParameter = _fxaaEffect.Parameters["InverseViewportSize"];
            _subPixelAliasingRemovalParameter = _fxaaEffect.Parameters["SubPixelAliasingRemoval"];
            _edgeThresholdParameter = _fxaaEffect.Parameters["EdgeThreshold"];
            _edgeThresholdMinParameter = _fxaaEffect.Parameters["EdgeThresholdMin"];

            _fxaaTechnique = _fxaaEffect.Techniques["FXAA"];
        }
        private float N = 0.5f;
        /// <summary>
        /// Set once the parameters have been uploaded so that later Draw calls skip the uploads;
        /// UpdateRenderTargetResolution clears it to force a fresh upload.
        /// </summary>
        private bool _isDone = false;

        public void Draw(GameTime gameTime, RenderTarget2D sceneTexture)
        {
            //First Pass => to support SpriteBatch Operation
            _device.SetRenderTarget(_renderTarget);
            // A deferred copy with default states writes the scene unchanged into _renderTarget,
            // so the FXAA pass reads from a target this class owns.
            _spriteBatch.Begin(sortMode: SpriteSortMode.Deferred);
            _spriteBatch.Draw(sceneTexture, Vector2.Zero, Color.White);
            _spriteBatch.End();

            if (!_isDone)
            {
                _worldParameter.SetValue(Matrix.Identity);
                _viewParameter.SetValue(Matrix.Identity);
                _projectionParameter.SetValue(_projectionFinal);
                _inverseViewportSizeParameter.SetValue(_inverseViewportSize);
                _subPixelAliasingRemovalParameter.SetValue(SubPixelAliasingRemoval);
                _edgeThresholdParameter.SetValue(EdgeTheshold);
                _edgeThresholdMinParameter.SetValue(EdgeThesholdMin);

                // Selecting the FXAA technique here means SpriteBatch applies it when the effect
                // is passed to Begin below.
                _fxaaEffect.CurrentTechnique = _fxaaTechnique;
                _isDone = true;
            }
            

            //Second Pass => to support postprocessing
            _device.SetRenderTarget(null);
            _device.SetRenderTarget(RenderTargetFxaa);
            // Immediate mode applies the effect as each sprite is drawn, opaque blending
            // overwrites the target, and clamped linear sampling keeps edge pixels from wrapping
            // to the opposite border.
            _spriteBatch.Begin(SpriteSortMode.Immediate,
                   BlendState.Opaque, SamplerState.LinearClamp, null, null,
                   _fxaaEffect);
            _spriteBatch.Draw(_renderTarget, Vector2.Zero, Color.White);
            _spriteBatch.End();
            // Unbinding makes the back buffer the target for later drawing and lets
            // RenderTargetFxaa be sampled as a texture.
            _device.SetRenderTarget(null);
        }

        public void Dispose()
        {
            _renderTarget.Dispose();
            RenderTargetFxaa.Dispose();
        }


        #region - Implement like Optimization and Event - 
        internal void UpdateRenderTargetResolution(int xRes, int yRes)
        {
            // Both targets are disposed and rebuilt at the new size, and the projection is rebuilt
            // the same way as in the constructor.
            _renderTarget.Dispose();
            RenderTargetFxaa.Dispose();

            _renderTarget = new RenderTarget2D(_device, xRes, yRes);
            RenderTargetFxaa = new RenderTarget2D(_device, xRes, yRes);

            var vp = _device.Viewport;

            var matrixProjection = Matrix.CreateOrthographicOffCenter(0, xRes,
                yRes, 0, 0, 1);
            var halfPixelOffset = Matrix.CreateTranslation(-0.5f, -0.5f, 0);
            _projectionFinal = halfPixelOffset * matrixProjection;

            _inverseViewportSize = new Vector2(1f / (vp.Width), 1f / (vp.Height));

            _isDone = false;
        }
        #endregion
    }
}
