/*
 * Runs the depth-of-field post-processing chain on render targets: it loads a blur, a scaling and
 * a DoF effect once, caches their tunable parameters, and sends every pass through PostProcess,
 * which binds inputs as SourceTexture0, SourceTexture1 and so on, sets source and destination
 * sizes, applies the technique's first pass and draws a full-screen quad. Scratch render targets
 * come from a pool keyed by width, height and format; each method that borrows one clears its
 * InUse flag when finished, and FlushCache disposes the whole pool. DOF is the entry point that
 * combines the downscale and blur helpers with the final DoF technique.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.PostProcessing.DepthOfField
{
    /// <summary>
    /// Class responsible for managing all DoF operations.
    /// </summary>
    public class DofPostProcessor
    {
        /// <summary>
        /// Parameter handles looked up once in InitEffectParameters; the sigma handle belongs to
        /// the blur effect and the other five to the DoF effect.
        /// </summary>
        private EffectParameter _sigmaParameter;

        private EffectParameter _filterTapsParameter;

        private EffectParameter _focalDistanceParameter;

        private EffectParameter _focalWidthParameter;

        private EffectParameter _farClipParameter;

        private EffectParameter _attenuationParameter;


        private readonly GraphicsDevice _graphicsDevice;

        private readonly FullScreenQuad _quad;

        private readonly Effect _blurEffect;

        private readonly Effect _scalingEffect;

        private readonly Effect _dofEffect;

        /// <summary>
        /// Sent to the DoF shader as g_fFarClip on every DOF call, whichever type is chosen.
        /// </summary>
        private const float FarClip = 600.0f;


        /// <summary>
        /// Pool of scratch targets; it only grows until FlushCache, and an entry is handed out
        /// again only while its InUse flag is false.
        /// </summary>
        private readonly List<IntermediateTexture> _intermediateTextures =
            new List<IntermediateTexture>();


        #region Helpers

        /// <summary>
        /// Reusable arrays that carry the inputs of one PostProcess call; their contents are
        /// overwritten by the next call that uses the same array.
        /// </summary>
        private readonly RenderTarget2D[] _singleSourceArray = new RenderTarget2D[1];

        private readonly RenderTarget2D[] _doubleSourceArray = new RenderTarget2D[2];

        private readonly RenderTarget2D[] _tripleSourceArray = new RenderTarget2D[3];

        #endregion


        /// <summary>
        /// Constructs DepthOfFieldProcess class.
        /// </summary>
        public DofPostProcessor(GraphicsDevice graphicsDevice, ContentManager contentManager)
        {
            _graphicsDevice = graphicsDevice;
            // Each path is built with the platform's directory separator, e.g.
            // Effects/DepthOfField/pp_Blur where the separator is a forward slash.
            _blurEffect = contentManager.Load<Effect>(String.Format(@"Effects{0}DepthOfField{1}pp_Blur",Path.DirectorySeparatorChar,Path.DirectorySeparatorChar));
            _scalingEffect = contentManager.Load<Effect>(String.Format(@"Effects{0}DepthOfField{1}pp_Scale",Path.DirectorySeparatorChar,Path.DirectorySeparatorChar));
            _dofEffect = contentManager.Load<Effect>(String.Format(@"Effects{0}DepthOfField{1}pp_DOF",Path.DirectorySeparatorChar,Path.DirectorySeparatorChar));

            _quad = new FullScreenQuad(graphicsDevice);

            // Must run after the three effects are loaded, since it reads parameters from them.
            InitEffectParameters();
        }



        /// <summary>
        /// Inits parameters contained in postprocess effects.
        /// </summary>
        private void InitEffectParameters()
        {
            _sigmaParameter = _blurEffect.Parameters["g_fSigma"];

            _filterTapsParameter = _dofEffect.Parameters["g_vFilterTaps"];

            _focalDistanceParameter = _dofEffect.Parameters["g_fFocalDistance"];

            _focalWidthParameter = _dofEffect.Parameters["g_fFocalWidth"];

            _farClipParameter = _dofEffect.Parameters["g_fFarClip"];

            _attenuationParameter = _dofEffect.Parameters["g_fAttenuation"];
        }



        /// <summary>
        /// Applies blur filter to passed RenderTarget.
        /// </summary>
        public void Blur(RenderTarget2D source, RenderTarget2D result, float sigma)
        {
            //source can be full backbuffer rendertarget, and result too.
            //but it must be of the same size

            IntermediateTexture blurTemp = GetIntermediateTexture(source.Width,
                source.Height, source.Format);

            // The Gaussian blur is done in two passes: horizontal into a temporary target of the
            // source's size and format, then vertical into result, which is why source and result
            // may be the same target.
            _blurEffect.CurrentTechnique = _blurEffect.Techniques["GaussianBlurH"];

            // Set once and used by both passes, because they share the blur effect.
            _sigmaParameter.SetValue(sigma);

            PostProcess(source, blurTemp.RenderTarget, _blurEffect);

            _blurEffect.CurrentTechnique = _blurEffect.Techniques["GaussianBlurV"];

            PostProcess(blurTemp.RenderTarget, result, _blurEffect);

            // Releasing the temporary lets the next GetIntermediateTexture call with the same size
            // and format reuse it instead of allocating.
            blurTemp.InUse = false;
        }



        /// <summary>
        /// Applies blur that depends of pixels depth.
        /// </summary>
        public void DepthBlur(RenderTarget2D source, RenderTarget2D result, RenderTarget2D depthTexture, float sigma)
        {
            // Same two-pass layout as Blur, but with the depth blur techniques, and the depth
            // texture is bound beside the colour source for the horizontal pass.
            IntermediateTexture blurTemp = GetIntermediateTexture(source.Width,
                source.Height, source.Format);

            //Horizontal pass
            _blurEffect.CurrentTechnique = _blurEffect.Techniques["GaussianDepthBlurH"];

            _sigmaParameter.SetValue(sigma);

            RenderTarget2D[] sources = _doubleSourceArray;
            sources[0] = source;
            sources[1] = depthTexture;

            PostProcess(sources, blurTemp.RenderTarget, _blurEffect);

            //Vertical pass
            _blurEffect.CurrentTechnique = _blurEffect.Techniques["GaussianDepthBlurV"];

            sources[0] = blurTemp.RenderTarget;
            sources[1] = depthTexture;

            PostProcess(blurTemp.RenderTarget, result, _blurEffect);

            blurTemp.InUse = false;
        }



        /// <summary>
        /// Copies input RenderTarget in four times smaller result RenderTarget.
        /// Works specifically with downscaling effect technique.
        /// </summary>
        protected void GenerateDownscaleTargetSW(RenderTarget2D source, RenderTarget2D result)
        {
            // The temporary is a quarter of the source in each dimension, e.g. 1280x720 gives
            // 320x180; integer division drops any remainder.
            IntermediateTexture scalingTemp = GetIntermediateTexture(source.Width / 4,
                source.Height / 4, source.Format);

            _scalingEffect.CurrentTechnique = _scalingEffect.Techniques["Downscale4"];

            PostProcess(source, scalingTemp.RenderTarget, _scalingEffect);

            _scalingEffect.CurrentTechnique = _scalingEffect.Techniques["Downscale4"];

            PostProcess(scalingTemp.RenderTarget, result, _scalingEffect);

            scalingTemp.InUse = false;
        }



        /// <summary>
        /// Applies choosen type of Depth of Field.
        /// It uses one of the following functions: DiscBlur, DepthBlur or Blur, and DOF.
        /// </summary>
        public void DOF(RenderTarget2D source, RenderTarget2D result, RenderTarget2D depthTexture, Camera camera,
                        DofType dofType, float focalDistance, float focalWidth)
        {
            // DiscBlur works in a single full-resolution pass; every other type goes through a
            // downscaled copy below.
            if (dofType == DofType.DiscBlur)
            {
                //Computing texel sizes to properly offset samples in render target space.
                float deltaWidth = 0.5f / source.Width;

                // Together with deltaWidth this is half a texel in texture coordinates; e.g. a
                // 1280x720 source gives 0.5 / 1280 ≈ 0.00039 and 0.5 / 720 ≈ 0.00069.
                float deltaHeight = 0.5f / source.Height;

                // Twelve fixed offsets, each multiplied by the half-texel sizes so the sampling
                // pattern covers the same number of pixels at any resolution.
                Vector2[] filterTaps =
                {
                    new Vector2(-0.326212f * deltaWidth, -0.40581f * deltaHeight),
                    new Vector2(-0.840144f * deltaWidth, -0.07358f * deltaHeight),
                    new Vector2(-0.840144f * deltaWidth, 0.457137f * deltaHeight),
                    new Vector2(-0.203345f * deltaWidth, 0.620716f * deltaHeight),
                    new Vector2(0.96234f * deltaWidth, -0.194983f * deltaHeight),
                    new Vector2(0.473434f * deltaWidth, -0.480026f * deltaHeight),
                    new Vector2(0.519456f * deltaWidth, 0.767022f * deltaHeight),
                    new Vector2(0.185461f * deltaWidth, -0.893124f * deltaHeight),
                    new Vector2(0.507431f * deltaWidth, 0.064425f * deltaHeight),
                    new Vector2(0.89642f * deltaWidth, 0.412458f * deltaHeight),
                    new Vector2(-0.32194f * deltaWidth, -0.932615f * deltaHeight),
                    new Vector2(-0.791559f * deltaWidth, -0.59771f * deltaHeight)
                };

                _filterTapsParameter.SetValue(filterTaps);

                _dofEffect.CurrentTechnique = _dofEffect.Techniques["DOFDiscBlur"];

                //Input texture (original full scale render with fog)
                //input passed in PostProcess method

                //Depth distance texture
                //input passed in PostProcess method

                //Paramaters
                _focalDistanceParameter.SetValue(focalDistance);

                // The shader receives half the width, e.g. a focalWidth of 20 is sent as 10.
                _focalWidthParameter.SetValue(focalWidth / 2.0f);

                _farClipParameter.SetValue(FarClip);

                _attenuationParameter.SetValue(1.0f);

                RenderTarget2D[] sources = _doubleSourceArray;
                sources[0] = source;
                sources[1] = depthTexture;
                // Colour is bound to SourceTexture0 and depth to SourceTexture1.
                PostProcess(sources, result, _dofEffect);

                // Returning here skips the downscale path and its pooled temporary.
                return;
            }

            //used in BlurBuffer and BlurBufferDepthCorrection

            IntermediateTexture temp = GetIntermediateTexture(source.Width / 4,
                source.Height / 4, SurfaceFormat.Color);

            // The downscale helper borrows its own temporary; because temp is already marked
            // InUse, the pool never hands the same target to both.
            GenerateDownscaleTargetSW(source, temp.RenderTarget);

            //choose type of blur
            if (dofType == DofType.BlurBuffer)
            {
                // Source and result are the same quarter-size target; Blur's own temporary keeps
                // the two passes from reading and writing one surface. If dofType matches neither
                // branch, the downscaled copy is used unblurred.
                Blur(temp.RenderTarget, temp.RenderTarget, 2.5f);
            }
            else if (dofType == DofType.BlurBufferDepthCorrection)
            {
                DepthBlur(temp.RenderTarget, temp.RenderTarget, depthTexture, 2.5f);
            }

            //Set shader parameters and technique

            _dofEffect.CurrentTechnique = _dofEffect.Techniques["DOFBlurBuffer"];

            _focalDistanceParameter.SetValue(focalDistance);

            // Halved as in the DiscBlur branch.
            _focalWidthParameter.SetValue(focalWidth / 2.0f);

            _farClipParameter.SetValue(FarClip);

            _attenuationParameter.SetValue(1.0f);

            RenderTarget2D[] sources2 = _tripleSourceArray;
            sources2[0] = source; //original scene (one of the input)
            sources2[1] = temp.RenderTarget; //blurred version
            sources2[2] = depthTexture; //depth distance map (one of the input)

            // The DOFBlurBuffer technique receives the full-resolution scene, its blurred
            // quarter-size copy and the depth map as SourceTexture0 to SourceTexture2.
            PostProcess(sources2, result, _dofEffect);

            // Released only after the final pass has read it.
            temp.InUse = false;
        }



        /// <summary>
        /// Dispose all intermediate textures in manager.
        /// </summary>
        public void FlushCache()
        {
            // Every pooled target is disposed, including ones still marked InUse, so an
            // IntermediateTexture still held elsewhere must not be used afterwards.
            foreach (IntermediateTexture it in _intermediateTextures)
                it.RenderTarget.Dispose();

            _intermediateTextures.Clear();
        }



        /// <summary>
        /// Apply effect on scene RenderTarget.
        /// </summary>
        private void PostProcess(RenderTarget2D source, RenderTarget2D result, Effect effect)
        {
            RenderTarget2D[] sources = _singleSourceArray;

            sources[0] = source;

            PostProcess(sources, result, effect);
        }



        /// <summary>
        /// Apply effect on passed RenderTargets.
        /// </summary>
        private void PostProcess(RenderTarget2D[] sources, RenderTarget2D result, Effect effect)
        {
            // A null result selects the back buffer; whichever target is chosen is cleared to
            // black before drawing.
            _graphicsDevice.SetRenderTarget(result);

            _graphicsDevice.Clear(Color.Black);

            for (int i = 0; i < sources.Length; ++i)
            {
                // Textures are bound by index, so the effect must declare SourceTexture0 up to one
                // less than sources.Length.
                effect.Parameters["SourceTexture" + Convert.ToString(i)].SetValue(sources[i]);
            }

            // Source dimensions come from the first source only.
            effect.Parameters["g_vSourceDimensions"].SetValue(new Vector2(sources[0].Width, sources[0].Height));

            if (result == null)
            {
                // With no render target the destination size is the back buffer's.
                effect.Parameters["g_vDestinationDimensions"].SetValue(new Vector2(
                    _graphicsDevice.PresentationParameters.BackBufferWidth,
                    _graphicsDevice.PresentationParameters.BackBufferHeight
                    ));
            }
            else
            {
                effect.Parameters["g_vDestinationDimensions"].SetValue(new Vector2(result.Width, result.Height));
            }

            // Only the first pass of the current technique is applied before the quad is drawn.
            effect.CurrentTechnique.Passes[0].Apply();

            _quad.Draw(_graphicsDevice);
        }



        /// <summary>
        /// Returns specific intermediate texture from manager or create new, if not found.
        /// </summary>
        private IntermediateTexture GetIntermediateTexture(Int32 width, Int32 height, SurfaceFormat format)
        {
            // Linear search for the first free target with matching width, height and format; the
            // match is marked InUse and returned.
            for (int i = 0; i < _intermediateTextures.Count; i++)
            {
                if (!_intermediateTextures[i].InUse &&
                    height == _intermediateTextures[i].RenderTarget.Height &&
                    format == _intermediateTextures[i].RenderTarget.Format &&
                    width == _intermediateTextures[i].RenderTarget.Width)
                {
                    _intermediateTextures[i].InUse = true;

                    return _intermediateTextures[i];
                }
            }

            //Create new intermediate blurTexture

            IntermediateTexture newIntermediate = new IntermediateTexture();

            // New targets have no mipmaps and a 24-bit depth buffer, and join the pool already
            // marked InUse.
            newIntermediate.RenderTarget = new RenderTarget2D(_graphicsDevice, width,
                height, false, format, DepthFormat.Depth24);

            _intermediateTextures.Add(newIntermediate);

            newIntermediate.InUse = true;

            return newIntermediate;
        }
    }
}
