/*
 * Draws one texture's batch of foliage billboards with a wind-animated cylindrical billboard
 * technique, using the buffers and effect parameters that ParticlesInstanced keeps. The
 * constructor looks up the wind parameters once. Draw then sets the camera, fog and wind values
 * and issues one triangle-list draw per effect pass. A caller that draws several batches with one
 * effect passes done as true after the first batch, so later batches set only the technique, the
 * texture and the blend state.
 */
using System;
using MideRo.Graphics.Abstract;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.FoliagePositioned
{
    internal class FoliageInstanced : ParticlesInstanced
    {
        private EffectParameter _windAmountParameter;
        private EffectParameter _windTimeParameter;
        private EffectParameter _randomParameter;
        /// <summary>
        /// These three stay null when Settings.PhoneType is iOS, because InitWindEffects skips them
        /// there. Draw checks the same condition before it writes to them.
        /// </summary>
        private EffectParameter _windDirectionParameter;
        private EffectParameter _windWaveSize;
        private EffectParameter _windRandomness;

        private EffectTechnique _billboardWindTechnique;

        public string TextureName { get; private set; }

        private readonly Random _random;
        private readonly float _windAmount;

        private const int WindSpeed = 4;
        /// <summary>
        /// InitWindEffects runs before the fields below are assigned. This works because it reads
        /// only the effect held by the base class.
        /// </summary>
        public FoliageInstanced(Effect effect, GraphicsDevice device, Texture2D tex, Random random, float windAmount, string key) : base (effect, device, tex)
        {
            InitWindEffects();
            _random = random;
            _windAmount = windAmount;
            TextureName = key;
        }

        private void InitWindEffects()
        {
            _windAmountParameter = _billboardEffect.Parameters["WindAmount"];
            _windTimeParameter = _billboardEffect.Parameters["WindTime"];
            _randomParameter = _billboardEffect.Parameters["random"];

            if (Settings.PhoneType != FennoLia.Phone.PhoneType.IOS)
            {
                _windDirectionParameter = _billboardEffect.Parameters["WindDirection"];
                _windWaveSize = _billboardEffect.Parameters["WindWaveSize"];
                _windRandomness = _billboardEffect.Parameters["WindRandomness"];
            }

            _billboardWindTechnique = _billboardEffect.Techniques["CylBillboardWind"];
        }
        /// <summary>
        /// When done is true, the whole block of device states and shared parameters is skipped and
        /// the values already on the effect are reused. The technique, texture and alpha blending
        /// are set on every call.
        /// </summary>
        public void Draw(GameTime gameTime, Camera camera, Vector3 allowedRotation, Level lev, bool done)
        {
            _billboardEffect.CurrentTechnique = _billboardWindTechnique;

            if (!done)
            {
                // Scales elapsed time to about a third: 30 s of game time gives a wind time of
                // about 9.99.
                float time = (float)gameTime.TotalGameTime.TotalSeconds * 0.333f;
                // Maps NextDouble's [0, 1) to [-0.01, 0.01), drawing a new jitter on every
                // non-skipped call.
                float random = ((float)(_random.NextDouble() * 2 - 1)) / 100f;

                // A windAmount of 0.5 becomes 2 after the WindSpeed factor of 4.
                var windAmountNormal = _windAmount * WindSpeed;

                _device.DepthStencilState = DepthStencilState.Default;
                _device.RasterizerState = RasterizerState.CullNone;
                _device.SamplerStates[0] = SamplerState.LinearClamp;

                _worldParameter.SetValue(Matrix.Identity);
                _viewParameter.SetValue(camera.ViewMatrix);
                _projectionParameter.SetValue(camera.ProjectionMatrix);
                _cameraPositionParameter.SetValue(camera.CameraPosition);
                _allowedRotationDirectionParameter.SetValue(allowedRotation);
                // Fixed billboard scale that every foliage batch uses.
                _scaleParameter.SetValue(0.75f);
                _windAmountParameter.SetValue(windAmountNormal);
                _windTimeParameter.SetValue(time);
                _randomParameter.SetValue(random);
                _fogColorParameter.SetValue(lev.FogColor.Value);
                _fogNearParameter.SetValue(lev.FogNear);
                _fogFarParameter.SetValue(lev.FogFar);
                
                if (Settings.PhoneType != FennoLia.Phone.PhoneType.IOS)
                {
                    _windDirectionParameter.SetValue(new Vector3(1, 0, 0));
                    _windWaveSize.SetValue(0.1f);
                    _windRandomness.SetValue(1f);
                }
            }
            _billboardTextureParameter.SetValue(_texture);
            _device.BlendState = BlendState.AlphaBlend;

            foreach (EffectPass pass in _billboardEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.SetVertexBuffer(ParticlesBuffer);
                _device.Indices = Settings.Instance.IndexBuffer;
                // Draws non-indexed triangles from vertex 0 of ParticlesBuffer. The primitive
                // count comes from the base class.
                _device.DrawPrimitives(PrimitiveType.TriangleList, 0, _polyCount);
            }

            // Each batch restores opaque blending straight after its own draw.
            _device.BlendState = BlendState.Opaque;
        }
    }
}
