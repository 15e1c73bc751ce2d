/*
 * Runs a short-lived effect: twenty textured particles circle the player for 3.5 seconds after
 * activation. PrepareResParticles records the start time and builds the particles on its first
 * call. The caller must set the public IsActive flag, because drawing and every update method do
 * nothing while it is false. Each frame, either Update or UpdateVertices followed by UpdateBuffers
 * moves every particle to follow the player. Both update paths clear IsActive once the time limit
 * passes. Draw sets the shared render state once, then draws each particle as a textured
 * two-triangle quad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.ResurrectionParticles
{
    public class ResParticleSystem : IDisposable, IParticles2D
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
        /// Public switch for the whole effect; in this class only the time check in Update and
        /// UpdateVertices clears it.
        /// </summary>
        public bool IsActive;
        private readonly List<ResParticleElement> _particleElements;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly Effect _billboardEffect;
        private readonly GraphicsDevice _device;      
        private readonly Dictionary<ParticlesKind, Texture2D> _dicParticleTexture2D;
        /// <summary>
        /// Set on every PrepareResParticles call, so calling it again restarts the 3.5-second
        /// window.
        /// </summary>
        private DateTime _activatedTime;
        private Level _level;
        #region Constants
        private const int BillboardCount = 4;   // is actually vertex count
        private const int ShowResurrectionParticlesTimeMs = 3500;
        private const int NoTriangles = 2;      // 4 vertexs => 2 polygons
        #endregion

        /// <summary>
        /// Returns the runtime type name, e.g. "ResParticleSystem".
        /// </summary>
        public string GetName()
        {
            return GetType().Name;
        }

        public ResParticleSystem(Camera camera, Effect effect,GraphicsDevice device,Dictionary<ParticlesKind,Texture2D> dic, Level level)
        {
            _camera = camera;
            _level = level;            
            _billboardEffect = effect;            
            _dicParticleTexture2D = dic;
            _device = device;
            _random = new Random();
            _particleElements = new List<ResParticleElement>();
            InitEffectParameters();
        }

        public void Dispose()
        {
            // Releases each particle's vertex buffer; the list itself keeps its elements.
            foreach (var particleElement in _particleElements)
            {
                particleElement.VertexBuffer.Dispose();
            }
        }

        private void InitEffectParameters()
        {
            // Parameters and the technique are looked up by name once and cached, so Draw does not
            // search for them every frame.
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

        public void PrepareResParticles(Vector3 playerPosition, Level level)
        {
            _activatedTime = DateTime.Now;

            var numberOfInactiveParticles = 0;

            // numberOfInactiveParticles is always 0, so particles are built only when the list is
            // empty; later calls keep the existing set and only reset the timer.
            if ((_particleElements.Count - numberOfInactiveParticles) == 0)
            {
                float angleIncreaser = 0;
                bool fistTwelveParticles = true;
                bool addToAngle = false;
                // i from 0 to 10 makes 11 particles with angles 0.5, 1.0 … 5.5 that circle with
                // rising angle at heights 0.1 to 1.6. i from 11 to 19 restarts the angle and makes
                // 9 particles with angles -0.5 … -4.5 that circle the other way at heights 0.25 to
                // 1.45.
                for (var i = 0; i < 20; i++)
                {
                    // X and Z are only a starting point; each particle replaces them with a point
                    // on its circle at its first update.
                    float x = playerPosition.X + 1f;
                    float z = playerPosition.Z-3.5f;
                    // Y is relative: the particle adds the player's current Y to it on every
                    // update.
                    float y = 0.1f + i * 0.15f;

                    if (i > 10)
                    {
                        if (fistTwelveParticles)
                        {
                            angleIncreaser = 0;
                            fistTwelveParticles = false;
                        }                    
                        y = 0.10f + (i-10) * 0.15f;
                        angleIncreaser-= 0.5f;
                        addToAngle = false;
                    }
                    else
                    {                        
                        angleIncreaser += 0.5f;
                        addToAngle = true;
                    }
                        
                    var position = new Vector3(x, y, z);
                    _particleElements.Add(new ResParticleElement(position, _device, _random, playerPosition,angleIncreaser,addToAngle, AssignParticle(i)));
                }
            }
        }        

        private ParticlesKind AssignParticle(int i)
        {
            // Particles 10 to 19 reuse the pattern of 0 to 9, e.g. i = 17 becomes 7 and gets
            // LightBlue. This split is at 10, while the direction split above is at i > 10.
            if(i >= 10)
            {
                i -= 10;
            }
            // The pattern is symmetric: both ends of each group get DiamondParticles and the
            // middle pair, 4 and 5, gets Green.
            switch (i)
            {
                case 0:
                case 1:
                case 8:
                case 9:
                    return ParticlesKind.DiamondParticles;

                case 2:
                case 7:
                    return ParticlesKind.LightBlue;

                case 3:
                case 6:
                    return ParticlesKind.GreenBlue;

                default:
                    return ParticlesKind.Green;
            }
        }

        public void Draw(GameTime gameTime)
        {
            if (IsActive)
            {                
                // Shared state and parameters are set only before the first particle; drawn also
                // records whether any particle was drawn at all.
                bool drawn = false;
                _billboardEffect.CurrentTechnique = _billboardTechnique;
                
                foreach (var particleElement in _particleElements)
                {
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
                        // One fixed quad scale for every particle of this effect.
                        _scaleParameter.SetValue(0.03f);
                        _fogColorParameter.SetValue(_level.FogColor.Value);
                        _fogNearParameter.SetValue(_level.FogNear);
                        _fogFarParameter.SetValue(_level.FogFar);
                    }

                    // The texture is set before pass.Apply so that the apply commits it; a kind
                    // missing from the dictionary throws KeyNotFoundException.
                    _billboardTextureParameter.SetValue(_dicParticleTexture2D[particleElement.Kind]);

                    foreach (var pass in _billboardEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        _device.SetVertexBuffer(particleElement.VertexBuffer);
                        // The shared index buffer must describe the quad's two triangles over its
                        // 4 vertices, starting at index 0.
                        _device.Indices = Settings.Instance.IndexBuffer;
                        _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, BillboardCount, 0, NoTriangles);
                    }

                    drawn = true;
                }

                if (drawn)
                {
                    // Restores opaque blending for later drawing; skipped when the list is empty.
                    _device.BlendState = BlendState.Opaque;
                }
            }

        }

        public void Update(MideRo.Player.Player player,GameTime gameTime, MideRo.Logics.GameLogic gameLogic)
        {            
            if (IsActive)
            {
                // The check runs before the move, so the frame that crosses 3.5 s still moves the
                // particles.
                if (DateTime.Now - _activatedTime > TimeSpan.FromMilliseconds(ShowResurrectionParticlesTimeMs))
                {
                    IsActive = false;
                }

                foreach (var particleElement in _particleElements)
                {
                    particleElement.Update(player.Position);
                }
            }

        }

        public void UpdateVertices(MideRo.Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (IsActive)
            {
                if (DateTime.Now - _activatedTime > TimeSpan.FromMilliseconds(ShowResurrectionParticlesTimeMs))
                {
                    IsActive = false;
                }

                foreach (var particleElement in _particleElements)
                {
                    particleElement.UpdateVertices(player.Position);
                }
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            // Also skipped when UpdateVertices has just cleared IsActive, so the vertices built in
            // that frame are not uploaded.
            if (IsActive && _particleElements.Any())
            {
                foreach (var particleElement in _particleElements)
                {
                    particleElement.UpdateBuffers(gameTime, gameLogic);
                }    
            }
        }
    }
}
