/*
 * Packs particle elements, each a four-corner billboard, into a growable dynamic vertex buffer of
 * triangle-list vertices and draws them with the "CylBillboard" technique of the effect it is
 * given. Effect parameters are looked up once in the constructor. UpdateFromElements or
 * UpdateSingleElement must fill the buffer and set the triangle count before Draw has anything to
 * render. Draw only acts while IsActive is true, and UpdateFromElements sets that flag from
 * whether it received any elements. Subclasses only choose a custom scale through _customSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.Abstract
{
    abstract class ParticlesInstanced : IDisposable
    {
        /// <summary>
        /// Guards the one-time upload in Draw of the world matrix, rotation axis and fog values.
        /// </summary>
        private bool _areGpuConstParamsSet;
        public DynamicVertexBuffer ParticlesBuffer { get; private set; }

        public bool IsActive { get; set; }

        protected readonly Effect _billboardEffect;
        protected readonly GraphicsDevice _device;
        /// <summary>
        /// Triangle count handed to DrawPrimitives, two per element.
        /// </summary>
        protected int _polyCount;
        protected readonly Texture2D _texture;
        /// <summary>
        /// Billboard scale sent to the shader; when null, Draw uses 0.04 instead.
        /// </summary>
        protected float? _customSize;
        protected EffectParameter _worldParameter;
        protected EffectParameter _viewParameter;
        protected EffectParameter _projectionParameter;
        protected EffectParameter _cameraPositionParameter;
        protected EffectParameter _allowedRotationDirectionParameter;
        protected EffectParameter _scaleParameter;
        protected EffectParameter _billboardTextureParameter;
        protected EffectParameter _fogColorParameter;
        protected EffectParameter _fogNearParameter;
        protected EffectParameter _fogFarParameter;
        protected EffectTechnique _billboardTechnique;

        protected ParticlesInstanced(Effect effect, GraphicsDevice device, Texture2D tex)
        {
            _billboardEffect = effect;
            _device = device;
            _texture = tex;
            InitEffectParameters();
        }

        public int GetPolyCount()
        {
            return _polyCount;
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

        public void UpdateFromElements(IEnumerable<IParticlesElement> elements)
        {
            // Materializing once means a lazily filtered query, such as a Where over elements, is
            // evaluated a single time here rather than on every access below.
            var elementsList = elements as IList<IParticlesElement> ?? elements.ToList();
            if (elementsList.Any())
            {
                // Each element becomes two triangles, (0,2,1) and (0,1,3), which share the edge
                // between corners 0 and 1; three elements give 18 vertices and a count of 6
                // triangles.
                var vertices = new VertexPositionTexture[6 * elementsList.Count];
                for (int i = 0; i < elementsList.Count; i++)
                {
                    vertices[i * 6] = elementsList[i].BillboardVertices[0];
                    vertices[i * 6 + 1] = elementsList[i].BillboardVertices[2];
                    vertices[i * 6 + 2] = elementsList[i].BillboardVertices[1];
                    vertices[i * 6 + 3] = elementsList[i].BillboardVertices[0];
                    vertices[i * 6 + 4] = elementsList[i].BillboardVertices[1];
                    vertices[i * 6 + 5] = elementsList[i].BillboardVertices[3];
                }


                _polyCount = elementsList.Count() * 2;

                // The buffer only grows. A smaller batch reuses the larger buffer and draws just
                // its first _polyCount triangles, while a larger batch replaces it after the old
                // buffer is disposed.
                if (ParticlesBuffer == null || vertices.Length > ParticlesBuffer.VertexCount)
                {
                    if (ParticlesBuffer != null)
                        ParticlesBuffer.Dispose();

                    ParticlesBuffer = new DynamicVertexBuffer(_device, VertexPositionTexture.VertexDeclaration, _polyCount * 3, BufferUsage.WriteOnly);
                }
                // Discard lets the GPU keep drawing from the previous contents while the whole
                // range is rewritten.
                ParticlesBuffer.SetData(vertices, 0, vertices.Length, SetDataOptions.Discard);
                IsActive = true;
            }
            else
            {
                // On empty input the buffer and triangle count keep their old values; only
                // IsActive going false stops Draw.
                IsActive = false;
            }
        }

        /// <summary>
        /// Writes one element as two triangles and leaves IsActive unchanged; a null element leaves
        /// both buffer and count as they were.
        /// </summary>
        public void UpdateSingleElement(IParticlesElement element)
        {

            if (element != null)
            {
                _polyCount = 2;
                var vertices = new VertexPositionTexture[6];
                vertices[0] = element.BillboardVertices[0];
                vertices[1] = element.BillboardVertices[2];
                vertices[2] = element.BillboardVertices[1];
                vertices[3] = element.BillboardVertices[0];
                vertices[4] = element.BillboardVertices[1];
                vertices[5] = element.BillboardVertices[3];

                if (ParticlesBuffer == null || vertices.Length > ParticlesBuffer.VertexCount)
                {
                    if (ParticlesBuffer != null)
                        ParticlesBuffer.Dispose();

                    ParticlesBuffer = new DynamicVertexBuffer(_device, VertexPositionTexture.VertexDeclaration, _polyCount * 3, BufferUsage.WriteOnly);
                }

                ParticlesBuffer.SetData(vertices, 0, vertices.Length, SetDataOptions.Discard);
            }


        }

        public void Draw(GameTime gameTime, Camera camera, MideRo.World.Level lev)
        {
            if (IsActive)
            {
                _billboardEffect.CurrentTechnique = _billboardTechnique;
                _device.BlendState = BlendState.AlphaBlend;
                _device.DepthStencilState = DepthStencilState.Default;
                _device.RasterizerState = RasterizerState.CullNone;
                _device.SamplerStates[0] = SamplerState.LinearClamp;

                // These values are sent only on the first active Draw, so later changes to the
                // level's fog, or a different level passed in, are not picked up by this instance.
                if (!_areGpuConstParamsSet)
                {
                    _worldParameter.SetValue(Matrix.Identity);
                    _allowedRotationDirectionParameter.SetValue(Vector3.Up);
                    _fogColorParameter.SetValue(lev.FogColor.Value);
                    _fogNearParameter.SetValue(lev.FogNear);
                    _fogFarParameter.SetValue(lev.FogFar);
                    _areGpuConstParamsSet = true;
                }

                _billboardTextureParameter.SetValue(_texture);
                _viewParameter.SetValue(camera.ViewMatrix);
                _projectionParameter.SetValue(camera.ProjectionMatrix);
                _cameraPositionParameter.SetValue(camera.CameraPosition);
                if(_customSize.HasValue)
                {
                    _scaleParameter.SetValue(_customSize.Value);
                }
                else
                {
                    _scaleParameter.SetValue(0.04f);
                }
                

                // Each pass binds the buffer and draws _polyCount triangles from its start, so
                // leftover vertices in a larger buffer are ignored.
                foreach (EffectPass pass in _billboardEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _device.SetVertexBuffer(ParticlesBuffer);
                    _device.Indices = Settings.Instance.IndexBuffer;
                    _device.DrawPrimitives(PrimitiveType.TriangleList, 0, _polyCount);
                }
                // Only the blend state is put back to opaque; depth, rasterizer and sampler states
                // stay as set above.
                _device.BlendState = BlendState.Opaque;
            }
        }

        /// <summary>
        /// Also disposes the texture given to the constructor, so the instance owns it; the effect
        /// is left alone.
        /// </summary>
        public void Dispose()
        {
            IsActive = false;
            if (ParticlesBuffer != null)
                ParticlesBuffer.Dispose();
            if (!_texture.IsDisposed)
                _texture.Dispose();
        }
    }
}
