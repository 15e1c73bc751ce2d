/*
 * Draws a small ring of eight textured particles around the player's shield. PrepareResParticles
 * builds the particles once, while the list is empty, from a shield position. Each frame, Update
 * or UpdateVertices followed by UpdateBuffers passes the current shield position to every
 * particle, but only while the player has a shield. UpdateVertices raises a flag so that
 * UpdateBuffers uploads the vertices once and then clears it. Draw depends on a settings limit
 * rather than on the shield, and draws each particle as a textured two-triangle quad.
 */
using System;
using System.Collections.Generic;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.ShieldParticles
{
    public class ShieldParticleSystem : IDisposable, IParticles2D
    {
        /// <summary>
        /// Needed for billboard effect
        /// </summary>
        private EffectParameter _worldParameter;
        private EffectParameter _viewParameter;
        private EffectParameter _projectionParameter;
        private EffectParameter _cameraPositionParameter;
        private EffectParameter _allowedRotationDirectionParameter;
        private EffectParameter _scaleParameter;
        private EffectParameter _billboardTextureParameter;
        private EffectParameter _fogColorParameter;
        private EffectParameter _fogNearParameter;
        private EffectParameter _fogFarParameter;
        private EffectTechnique _billboardTechnique;

        /// <summary>
        /// Filled once by PrepareResParticles and never cleared in this class.
        /// </summary>
        private readonly List<ShieldParticleElement> _particleElements;
        private readonly Camera _camera;
        private readonly Effect _billboardEffect;
        private readonly GraphicsDevice _device;        
        private readonly Dictionary<ParticlesKind, Texture2D> _dicParticleTexture2D;
        private Level _level;
        /// <summary>
        /// Set by UpdateVertices while a shield exists and cleared by UpdateBuffers, so uploads
        /// happen only after new vertices are built.
        /// </summary>
        private bool _updateBuffers;
        #region Constants
        private const int BillboardCount = 4;   // is actually vertex count        
        private const int NoTriangles = 2;      // 4 vertexs => 2 polygons
        #endregion

        public string GetName()
        {
            return GetType().Name;
        }

        public ShieldParticleSystem(Camera camera, Effect effect,GraphicsDevice device,Dictionary<ParticlesKind, Texture2D> dic, Level level)
        {
            _camera = camera;
            _level = level;            
            _billboardEffect = effect;            
            _dicParticleTexture2D = dic;
            _device = device;
            _particleElements = new List<ShieldParticleElement>();
            InitEffectParameters();
        }

        public void Dispose()
        {
            foreach (var particleElement in _particleElements)
            {
                particleElement.VertexBuffer.Dispose();
            }
        }

        private void InitEffectParameters()
        {
            _worldParameter = _billboardEffect.Parameters["xWorld"];
            _viewParameter = _billboardEffect.Parameters["xView"];
            _projectionParameter = _billboardEffect.Parameters["xProjection"];
            _cameraPositionParameter = _billboardEffect.Parameters["xCamPos"];
            _allowedRotationDirectionParameter = _billboardEffect.Parameters["xAllowedRotDir"];
            _scaleParameter = _billboardEffect.Parameters["scale"];
            _billboardTextureParameter = _billboardEffect.Parameters["xBillboardTexture"];
            _fogColorParameter = _billboardEffect.Parameters["FogColor"];
            _fogNearParameter = _billboardEffect.Parameters["FogNear"];
            _fogFarParameter = _billboardEffect.Parameters["FogFar"];
            _billboardTechnique = _billboardEffect.Techniques["CylBillboard"];
        }

        public void PrepareResParticles(Vector3 shieldPosition, Level level)
        {
            var numberOfInactiveParticles = 0;

            // numberOfInactiveParticles is always 0, so particles are built only while the list is
            // empty.
            if ((_particleElements.Count - numberOfInactiveParticles) == 0)
            {
                float angleIncreaser = 0;
                bool fistTwelveParticles = true;
                bool addToAngle = false;
                int count = 8;
                // With count 8 the split is at i > 4. i from 0 to 4 makes 5 particles with angles
                // 0.7 … 3.5 and addToAngle true, at shield Y + 0.10 to 0.26. i from 5 to 7
                // restarts the angle and makes 3 particles with angles -0.7, -1.4 and -2.1 and
                // addToAngle false, at shield Y + 0.14 to 0.22.
                for (var i = 0; i < count; i++)
                {
                    float x = shieldPosition.X + 1f;
                    float z = shieldPosition.Z-3.5f;
                    
                    // Unlike the resurrection effect, Y here already includes the shield's height.
                    float y = shieldPosition.Y+0.1f + i * 0.04f;

                    if (i > (count/2))
                    {
                        if (fistTwelveParticles)
                        {
                            angleIncreaser = 0;
                            fistTwelveParticles = false;
                        }

                        y = shieldPosition.Y + 0.1f + (i - (count / 2)) * 0.04f;
                        angleIncreaser -= 0.7f;
                        addToAngle = false;
                    }
                    else
                    {
                        angleIncreaser += 0.7f;
                        addToAngle = true;
                    }

                    var position = new Vector3(x, y, z);
                    _particleElements.Add(new ShieldParticleElement(position, _device, shieldPosition, angleIncreaser,addToAngle, AssignParticle(i)));
                }
            }
        }        

        /// <summary>
        /// Only indices 0 to 7 occur. The ends map to DiamondParticles, then LightBlue and
        /// LifeParticles move inward, and the middle pair, 3 and 4, falls to Green.
        /// </summary>
        private ParticlesKind AssignParticle(int i)
        {
            switch (i)
            {
                case 0:
                case 7:
                    return ParticlesKind.DiamondParticles;

                case 1:
                case 6:
                    return ParticlesKind.LightBlue;

                case 2:
                case 5:
                    return ParticlesKind.LifeParticles;

                default:
                    return ParticlesKind.Green;
            }
        }       

        public void Draw(GameTime gameTime)
        {
            // Drawing depends only on the settings limit, not on whether the player has a shield;
            // an empty list draws nothing.
            if (Settings.MaxItemParticlesPerItem > 0)
            {
                var drawn = false;
                _billboardEffect.CurrentTechnique = _billboardTechnique;

                foreach (var particleElement in _particleElements)
                {
                    // Shared state and parameters are set only before the first particle.
                    if (!drawn)
                    {
                        _device.BlendState = BlendState.AlphaBlend;
                        _device.DepthStencilState = DepthStencilState.Default;
                        _device.RasterizerState = RasterizerState.CullNone;
                        _device.SamplerStates[0] = SamplerState.LinearClamp;

                        _worldParameter.SetValue(Matrix.Identity);
                        _viewParameter.SetValue(_camera.ViewMatrix);
                        _projectionParameter.SetValue(_camera.ProjectionMatrix);
                        _cameraPositionParameter.SetValue(_camera.CameraPosition);
                        _allowedRotationDirectionParameter.SetValue(Vector3.Up);
                        // Smaller quads than the resurrection effect's 0.03.
                        _scaleParameter.SetValue(0.020f);
                        _fogColorParameter.SetValue(_level.FogColor.Value);
                        _fogNearParameter.SetValue(_level.FogNear);
                        _fogFarParameter.SetValue(_level.FogFar);
                    }

                    // Set before pass.Apply so that the apply commits it; a kind missing from the
                    // dictionary throws KeyNotFoundException.
                    _billboardTextureParameter.SetValue(_dicParticleTexture2D[particleElement.Kind]);

                    foreach (var pass in _billboardEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        _device.SetVertexBuffer(particleElement.VertexBuffer);
                        // The shared index buffer must describe two triangles over the quad's 4
                        // vertices.
                        _device.Indices = Settings.Instance.IndexBuffer;
                        _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, BillboardCount, 0, NoTriangles);
                    }

                    drawn = true;
                }

                // The blend state is set back to Opaque after the last particle has been drawn.
                if (drawn)
                {
                    _device.BlendState = BlendState.Opaque;
                }
            }

        }


        public void Update(MideRo.Player.Player player,GameTime gameTime, GameLogic gameLogic)
        {            
            // Without a shield the particles keep their last positions and vertices.
            if (player.HasShield)
            {
                foreach (var particleElement in _particleElements)
                {
                    // player.Shield is read only after HasShield has been confirmed.
                    particleElement.Update(player.Shield.Position);
                }
            }

        }

        public void UpdateVertices(MideRo.Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (player.HasShield)
            {
                foreach (var particleElement in _particleElements)
                {
                    particleElement.UpdateVertices(player.Shield.Position);
                }
                // Marks new vertices for the next UpdateBuffers call.
                _updateBuffers = true;
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            if (_updateBuffers)
            {
                foreach (var particleElement in _particleElements)
                {
                    particleElement.UpdateBuffer();
                }
                // Cleared so the same vertices are not uploaded again on later frames until
                // UpdateVertices runs again.
                _updateBuffers = false;
            }
        }
    }
}
