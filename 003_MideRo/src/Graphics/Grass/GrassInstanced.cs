/*
 * Draws a grass particle buffer with a cylindrical billboard technique that sways in the wind. The
 * constructor caches parameters of the billboard effect held by the base class. Draw selects the
 * wind technique and sets camera, fog and wind values unless told the frame is done, then draws
 * the buffer with alpha blending. The Random and wind amount given to the constructor drive the
 * per-call jitter and the wind strength.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using MideRo.Graphics.Abstract;
using MideRo.World;

namespace MideRo.Graphics.Grass {
    class GrassInstanced : ParticlesInstanced {
        private EffectParameter _windAmountParameter;
        private EffectParameter _windTimeParameter;
        private EffectParameter _randomParameter;
        private EffectParameter _windDirectionParameter;
        private EffectParameter _windWaveSize;
        private EffectParameter _windRandomness;
        private EffectTechnique _billboardWindTechnique;
        private readonly Random _random;
        private readonly float _windAmount;
        /// <summary>
        /// Multiplier applied to the constructor's wind amount before the value reaches the shader.
        /// </summary>
        private const int WindSpeed = 4;

        /// <summary>
        /// InitWindEffects reads only the effect, so it can run before _random and _windAmount are
        /// assigned.
        /// </summary>
        public GrassInstanced(Effect effect, GraphicsDevice device, Texture2D tex, Random random, float windAmount) : base(effect, device, tex) {
            InitWindEffects();
            _random = random;
            _windAmount = windAmount;
        }

        private void InitWindEffects() {
            _windAmountParameter = _billboardEffect.Parameters["WindAmount"];
            _windTimeParameter = _billboardEffect.Parameters["WindTime"];
            _randomParameter = _billboardEffect.Parameters["random"];
            // Only Android phones bind the extra wind parameters; Draw sets them under the same
            // check, because on other phone types they stay null.
            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android) {
                _windDirectionParameter = _billboardEffect.Parameters["WindDirection"];
                _windWaveSize = _billboardEffect.Parameters["WindWaveSize"];
                _windRandomness = _billboardEffect.Parameters["WindRandomness"];
            }
            // Draw makes this the current technique on every call, so a technique set elsewhere on
            // the same effect does not carry over into grass drawing.
            _billboardWindTechnique = _billboardEffect.Techniques["CylBillboardWind"];
        }

        public void Draw(GameTime gameTime, Camera camera, Vector3 allowedRotation, Level lev, bool done) {
            _billboardEffect.CurrentTechnique = _billboardWindTechnique;
            // When done is true, the device states and every effect parameter except the texture
            // keep whatever values they already hold; only the texture, the blend state and the
            // draw calls run.
            if (!done) {
                // Wind time runs at a third of game time: after 30 seconds it is about 10.
                var windTime = (float)gameTime.TotalGameTime.TotalSeconds * 0.333f;
                // NextDouble in [0, 1) becomes a jitter in [-0.01, 0.01); for 0.75 it is (1.5 - 1)
                // / 100 = 0.005.
                var random = ((float)_random.NextDouble() * 2.0f - 1.0f) / 100f;
                // For a wind amount of 0.5, the shader gets 0.5 * 4 = 2.
                var wind = _windAmount * WindSpeed;
                _device.DepthStencilState = DepthStencilState.Default;
                _device.RasterizerState = RasterizerState.CullNone;
                _device.SamplerStates[0] = SamplerState.LinearClamp;

                _worldParameter.SetValue(Matrix.Identity);
                _viewParameter.SetValue(camera.ViewMatrix);
                _projectionParameter.SetValue(camera.ProjectionMatrix);
                _cameraPositionParameter.SetValue(camera.CameraPosition);
                _allowedRotationDirectionParameter.SetValue(allowedRotation);
                _scaleParameter.SetValue(0.75f);
                _windAmountParameter.SetValue(wind);
                _windTimeParameter.SetValue(windTime);
                _randomParameter.SetValue(random);
                _fogColorParameter.SetValue(lev.FogColor.Value);
                _fogNearParameter.SetValue(lev.FogNear);
                _fogFarParameter.SetValue(lev.FogFar);
                if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android) {
                    _windDirectionParameter.SetValue(new Vector3(1, 0.00f, 0f));
                    _windWaveSize.SetValue(0.10f);
                    _windRandomness.SetValue(1f);
                }
                
            }
            
            _billboardTextureParameter.SetValue(_texture);
            _device.BlendState = BlendState.AlphaBlend;

            // Each pass draws _polyCount triangles from the start of ParticlesBuffer as a
            // non-indexed triangle list.
            foreach (var pass in _billboardEffect.CurrentTechnique.Passes) {
                pass.Apply();
                _device.SetVertexBuffer(ParticlesBuffer);
                _device.Indices = Settings.Instance.IndexBuffer;
                _device.DrawPrimitives(PrimitiveType.TriangleList, 0, _polyCount);
            }
           
            // Blending goes back to opaque after every call, since every call sets alpha blending.
            _device.BlendState = BlendState.Opaque;
        }
    }
}
