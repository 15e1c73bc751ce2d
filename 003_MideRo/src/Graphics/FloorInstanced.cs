/*
 * Joins the vertices of many tiles into one vertex buffer so they draw in a single call,
 * alternating between two buffers. UpdateFromTiles writes the joined vertices into one buffer,
 * then flips ActiveFloorBufferTwo so that DrawFloorElement draws the buffer just written; the next
 * update goes to the other buffer. DrawFloorElement sets the same effect values as a single Floor
 * before drawing the stored triangle count. Dispose releases both buffers.
 */
using MideRo.Logics;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using FennoLia.Phone;

namespace MideRo.Graphics
{
    public class FloorInstanced : IDisposable
    {
        private readonly Effect _effect;
        private readonly GraphicsDevice _device;
        /// <summary>
        /// Number of triangles drawn from the active buffer, two per tile.
        /// </summary>
        private int _polyCount;
        private EffectParameter _viewParameter;
        private EffectParameter _worldParameter;
        private EffectParameter _projectionParameter;
        private EffectParameter _lightDirParameter;
        private EffectParameter _clippingPlane0Parameter;
        private EffectParameter _clippingParameter;
        private EffectParameter _textureParameter;
        private EffectParameter _vecEye;
        private EffectParameter _worldViewProjectionParameter;
        private EffectParameter _lightWorldViewProjectionParameter;
        private EffectParameter _shadowMapParameter;
        private EffectParameter _transparencyParameter;
        private Dictionary<Technique, EffectTechnique> _effectTechniques;
        public DynamicVertexBuffer FloorBuffer2 { get; private set; }
        public DynamicVertexBuffer FloorBuffer { get; private set; }
        /// <summary>
        /// After an update, false means FloorBuffer holds the latest data and true means
        /// FloorBuffer2 does.
        /// </summary>
        public bool ActiveFloorBufferTwo;
        public TextureSet TextureSet { get; set; }
        public bool IsActive { get; set; }

        public FloorInstanced(Effect effect, GraphicsDevice device, TextureSet texSet)
        {
            _effect = effect;
            _device = device;
            TextureSet = texSet;

            InitEffectParameters();
        }

        /// <summary>
        /// Appends each tile's VerticesArray in order. The triangle count is two per tile, which
        /// matches the data when each tile holds six vertices; for example, 10 tiles give 60
        /// vertices and 20 triangles.
        /// </summary>
        public void UpdateFromTiles(IEnumerable<LevelTile> tiles)
        {
            List<VertexPositionNormalTexture> list = new List<VertexPositionNormalTexture>();
            foreach (var tile in tiles)
            {
                list.AddRange(tile.VerticesArray);
            }

            _polyCount = tiles.Count() * 2;
            var data = list.ToArray();


            // Writes go to the buffer the previous update did not fill; when the flag is true,
            // that is FloorBuffer.
            if (ActiveFloorBufferTwo)
            {
                // A buffer is replaced only when it is missing, disposed or too small, and a new
                // one is sized exactly to this data (_polyCount * 3 vertices). After a 60-vertex
                // update, a later 48-vertex update reuses that buffer and draws only 16 triangles
                // from its start.
                if (FloorBuffer == null || FloorBuffer.IsDisposed || data.Length > FloorBuffer.VertexCount)
                {
                    if (FloorBuffer != null)
                    {
                        FloorBuffer.Dispose();
                    }
                    FloorBuffer = new DynamicVertexBuffer(_device, VertexPositionNormalTexture.VertexDeclaration, _polyCount * 3, BufferUsage.WriteOnly);
                }
                // Discard lets the driver hand back fresh memory instead of waiting on a draw that
                // still reads the old contents.
                FloorBuffer.SetData(data, 0, data.Length, SetDataOptions.Discard);
            }
            else
            {
                if (FloorBuffer2 == null || FloorBuffer2.IsDisposed || data.Length > FloorBuffer2.VertexCount)
                {
                    if (FloorBuffer2 != null)
                    {
                        FloorBuffer2.Dispose();
                    }
                    FloorBuffer2 = new DynamicVertexBuffer(_device, VertexPositionNormalTexture.VertexDeclaration, _polyCount * 3, BufferUsage.WriteOnly);
                }
                FloorBuffer2.SetData(data, 0, data.Length, SetDataOptions.Discard);
            }

            // Flipping after the write makes the next draw pick the buffer just filled.
            ActiveFloorBufferTwo = !ActiveFloorBufferTwo;
        }

        /// <summary>
        /// Performs the same lookups as Floor: the texture parameter name depends on the phone
        /// platform, and each Technique value maps to the effect technique with its name.
        /// </summary>
        private void InitEffectParameters()
        {
            _viewParameter = _effect.Parameters["xView"];
            _worldParameter = _effect.Parameters["xWorld"];
            _projectionParameter = _effect.Parameters["xProjection"];
            _lightDirParameter = _effect.Parameters["xLightDirection"];
            _clippingPlane0Parameter = _effect.Parameters["ClipPlane0"];
            _clippingParameter = _effect.Parameters["Clipping"];
            if (Settings.PhoneType == PhoneType.Android)
            {
                _textureParameter = _effect.Parameters["floorTexture"];
            }
            else
            {
                _textureParameter = _effect.Parameters["xTexture"];
            }
            _vecEye = _effect.Parameters["vecEye"];
            _worldViewProjectionParameter = _effect.Parameters["WorldViewProjection"];
            _lightWorldViewProjectionParameter = _effect.Parameters["xLightsWorldViewProjection"];
            _shadowMapParameter = _effect.Parameters["xShadowMap"];
            _transparencyParameter = _effect.Parameters["transparency"];

            _effectTechniques = new Dictionary<Technique, EffectTechnique>();
            foreach (Technique tech in Enum.GetValues(typeof(Technique)))
            {
                _effectTechniques.Add(
                    tech,
                    _effect.Techniques[tech.ToString()]);
            }
        }

        /// <summary>
        /// With done set to true, the view, light, shadow and clip values are skipped and keep what
        /// an earlier call set on the Effect. The technique, texture and draw still happen.
        /// </summary>
        public void DrawFloorElement(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane, bool done = false)
        {
            _effect.CurrentTechnique = _effectTechniques[technique];

            if (!done)
            {
                // determine the right perspective, depending on the current rendering phase
                if (Settings.ShadowsQuality > 0 && !lev.IsInLevelEditor)
                {
                    if (lev.RenderShadowMap)
                    {
                        // shadow map
                        _viewParameter.SetValue(cam.ViewMatrix);
                        _projectionParameter.SetValue(cam.ProjectionMatrix);
                    }
                    else
                    {
                        // no shadow map, just normal perspective
                        _viewParameter.SetValue(lev.SunLight.LightsView);
                        _projectionParameter.SetValue(lev.SunLight.LightsProjection);
                    }
                }
                else
                {
                    _viewParameter.SetValue(cam.ViewMatrix);
                    _projectionParameter.SetValue(cam.ProjectionMatrix);
                }

                _vecEye.SetValue(cam.CameraPositionVector4);
                if (Settings.PhoneType == PhoneType.Android)
                {
                    _transparencyParameter.SetValue(1f);
                }
                if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
                {
                    lev.LightManager.SetEffectParameters(_effect);
                }
                // Tile vertices are stored in world space, so world is identity and
                // world-view-projection is view times projection.
                _worldViewProjectionParameter.SetValue(cam.ViewMatrix * cam.ProjectionMatrix);
                _lightDirParameter.SetValue(lev.SunLight.Direction);
                _worldParameter.SetValue(Matrix.Identity);

                if (Settings.MainShaderTechUsed == Technique.TexturedShadowed || Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                {
                    _lightWorldViewProjectionParameter.SetValue(lev.SunLight.LightsViewProjection);
                    if (lev.RenderShadowMap)
                    {
                        _shadowMapParameter.SetValue(lev.ShadowMapTexture2D);
                    }
                }

                if (plane.HasValue)
                {
                    _clippingPlane0Parameter.SetValue(new Vector4(plane.Value.Normal, plane.Value.D));
                    _clippingParameter.SetValue(true);
                }
                else
                {
                    _clippingParameter.SetValue(false);
                }
            }

            // if we want to render textures, set some parameters
            if (!PersistedBetweenLevels.RenderWithNoTextures)
            {
                _textureParameter.SetValue(TextureSet.Diffuse);
            }

            // The pass is applied after every SetValue and before the vertex buffer is bound.
            _effect.CurrentTechnique.Passes[0].Apply();

            // Picks the buffer UpdateFromTiles filled last. If that buffer is still null nothing
            // is drawn, although the pass has already been applied.
            if (!ActiveFloorBufferTwo)
            {
                if (FloorBuffer != null)
                {
                    _device.SetVertexBuffer(FloorBuffer);
                    _device.DrawPrimitives(PrimitiveType.TriangleList, 0, _polyCount);
                }
            }
            else
            {
                if (FloorBuffer2 != null)
                {
                    _device.SetVertexBuffer(FloorBuffer2);
                    _device.DrawPrimitives(PrimitiveType.TriangleList, 0, _polyCount);
                }
            }
        }

        /// <summary>
        /// Releases both buffers but keeps the references. UpdateFromTiles checks IsDisposed and
        /// builds new buffers, so the object can be filled again afterwards.
        /// </summary>
        public void Dispose()
        {
            IsActive = false;
            if (FloorBuffer != null)
            {
                FloorBuffer.Dispose();
            }
            if (FloorBuffer2 != null)
            {
                FloorBuffer2.Dispose();
            }
        }
    }
}
