/*
 * Holds one floor tile as two triangles in a six-vertex buffer and draws it with a given Effect.
 * The constructors store the effect and device, then cache named effect parameters and one
 * technique per Technique value. One of the SetFloorBuffer overloads then fills the vertices,
 * bounds and heights, and uploads them through UpdateFloorBuffer. DrawFloorElement picks the
 * technique, and sets matrices, lighting, shadow and clip values unless told they are done, before
 * setting the texture and drawing two triangles. IsFacingCamera tests both triangles against the
 * camera's look-at point.
 */
using MideRo.Others;
using MideRo.Logics;
using FennoLia.Phone;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;
using System.Collections.Generic;
using System;

namespace MideRo.Graphics
{
    public class Floor
    {
        private readonly Effect _effect;
        private GraphicsDevice _device;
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

        /// <summary>
        /// Height used for every corner by the parameterless SetFloorBuffer; it starts at 0.
        /// </summary>
        public float Y { get; private set; }
        public float AverageY { get; private set; }
        public float MaxVertexY { get; private set; }
        /// <summary>
        /// X and Z are the tile's grid cell. The unit tile spans X to X+1 and -Z to -Z-1, so larger
        /// Z moves the tile along negative world Z.
        /// </summary>
        public int Z { get; set; }
        public VertexPositionNormalTexture[] VerticesArray;
        public DynamicVertexBuffer FloorBuffer { get; private set; }
        public TextureSet TextureSet;
        public BoundingBox BoundingBox;
        /// <summary>
        /// Raised only by the list overload of SetFloorBuffer, although the unit overload also
        /// fills BoundingBox for non-sample textures.
        /// </summary>
        public bool IsBboxDefined;
        public bool IsSampleTexture { get; private set; }
        public bool IsTransparentTexture { get; private set; }
        public int X;

        public Floor(TextureSet texSet, Effect effect, GraphicsDevice device, string textureName)
        {
            TextureSet = texSet;
            _effect = effect;
            _device = device;
            Y = 0;

            // The names "sample" and "transparent" are matched exactly. A sample floor skips the
            // bounding box in both SetFloorBuffer overloads.
            IsSampleTexture = textureName == "sample";
            IsTransparentTexture = textureName == "transparent";

            InitEffectParameters();
        }

        /// <summary>
        /// Builds its own TextureSet from the name. It copies specular reflection settings from the
        /// shared repository when the lookup for that name returns something; otherwise none are
        /// set.
        /// </summary>
        public Floor(Effect effect, GraphicsDevice device, string textureName)
        {
            TextureSet = new TextureSet {Name = textureName};
            TextureParamsHelper speredRefPower =
                LibraryOthers.GetTextureSpecularReflection(textureName,
                                                           PersistedBetweenLevels.Instance.
                                                               TextureParamsHelpersRepository);
            
            if (speredRefPower != null)
            {
                TextureSet.SetSpecularReflectionPower(speredRefPower);
            }

            _effect = effect;
            _device = device;
            Y = 0;

            IsSampleTexture = textureName == "sample";
            IsTransparentTexture = textureName == "transparent";

            InitEffectParameters();
        }

        /// <summary>
        /// Looks each parameter up once by name, so that draws only need to call SetValue.
        /// </summary>
        private void InitEffectParameters()
        {
            _viewParameter = _effect.Parameters["xView"];
            _worldParameter = _effect.Parameters["xWorld"];
            _projectionParameter = _effect.Parameters["xProjection"];
            _lightDirParameter = _effect.Parameters["xLightDirection"];
            _clippingPlane0Parameter = _effect.Parameters["ClipPlane0"];
            _clippingParameter = _effect.Parameters["Clipping"];
            // Android phones use a shader whose texture parameter has another name.
            if (Settings.PhoneType == PhoneType.Android)
            {
                // On Android, the texture is bound through "floorTexture" instead of "xTexture";
                // the other names are the same on every platform.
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
            // Maps every Technique value to the effect technique of the same name, so
            // DrawFloorElement switches techniques with one dictionary lookup.
            foreach (Technique tech in Enum.GetValues(typeof(Technique)))
            {
                _effectTechniques.Add(
                    tech,
                    _effect.Techniques[tech.ToString()]);
            }
        }

        /// <summary>
        /// Builds the unit tile for cell (X, Z) at height Y as triangles (topLeft, bottomLeft,
        /// topRight) and (bottomLeft, bottomRight, topRight). For example, X=2, Z=3, Y=0 gives
        /// corners (2,0,-3), (2,0,-4), (3,0,-3) and (3,0,-4).
        /// </summary>
        public void SetFloorBuffer()
        {
            VerticesArray = new VertexPositionNormalTexture[6];
            var topLeft = new Vector3(X, Y, -Z);
            var bottomLeft = new Vector3(X, Y, -Z - 1);
            var topRight = new Vector3(X + 1, Y, -Z);
            // The edges here are (0,0,-1) and (-1,0,0), whose cross product is (0,1,0), so the
            // first triangle's normal points straight up.
            var cross1 = Vector3.Cross(bottomLeft - topLeft, topLeft - topRight);
            cross1.Normalize();

            // Texture coordinates put bottomLeft at (0,0), bottomRight at (1,0), topLeft at (0,1)
            // and topRight at (1,1), so one copy of the texture covers the tile.
            VerticesArray[0] = new VertexPositionNormalTexture(topLeft, cross1, Vector2.UnitY);
            VerticesArray[1] = new VertexPositionNormalTexture(bottomLeft, cross1, Vector2.Zero);
            VerticesArray[2] = new VertexPositionNormalTexture(topRight, cross1, Vector2.One);

            var bottomLeftTriangle = new Vector3(X, Y, -Z - 1);
            var bottomRightTriangle = new Vector3(X + 1, Y, -Z - 1);
            var topRightTriangle = new Vector3(X + 1, Y, -Z);
            // The edges (1,0,0) and (-1,0,-1) also give (0,1,0), so both triangles share the
            // upward normal.
            var cross2 = Vector3.Cross(bottomRightTriangle - bottomLeftTriangle, bottomLeftTriangle - topRightTriangle);
            cross2.Normalize();

            VerticesArray[3] = new VertexPositionNormalTexture(bottomLeftTriangle, cross2, Vector2.Zero);
            VerticesArray[4] = new VertexPositionNormalTexture(bottomRightTriangle, cross2, Vector2.UnitX);
            VerticesArray[5] = new VertexPositionNormalTexture(topRightTriangle, cross2, Vector2.One);

            if (!IsSampleTexture)
            {
                BoundingBox = BoundingBox.CreateFromPoints(VerticesArray.Select(v => v.Position));
            }

            // On this flat tile, AverageY and MaxVertexY both equal Y.
            AverageY = VerticesArray.Average(v => v.Position.Y);
            MaxVertexY = VerticesArray.Max(v => v.Position.Y);

            UpdateFloorBuffer();
        }

        /// <summary>
        /// Takes corners in the order topLeft, bottomLeft, topRight, bottomRight, the same layout
        /// the unit overload builds, and needs at least four. The first triangle uses corners 0, 1,
        /// 2 and the second uses 1, 3, 2. The device passed here replaces the one from the
        /// constructor.
        /// </summary>
        public void SetFloorBuffer(List<Vector3> vectors, GraphicsDevice device)
        {
            VerticesArray = new VertexPositionNormalTexture[6];
            // Uses the same cross-product form as the unit overload, so corners laid out like the
            // unit tile give an upward normal.
            var normalVector = Vector3.Cross(vectors[1] - vectors[0], vectors[0] - vectors[2]);
            normalVector.Normalize();

            VerticesArray[0] = new VertexPositionNormalTexture(vectors[0], normalVector, Vector2.UnitY);
            var vertex2 = new VertexPositionNormalTexture(vectors[1], normalVector, Vector2.Zero);
            VerticesArray[1] = vertex2;
            var vertex3 = new VertexPositionNormalTexture(vectors[2], normalVector, Vector2.One);
            VerticesArray[2] = vertex3;
            normalVector = Vector3.Cross(vectors[3] - vectors[1], vectors[1] - vectors[2]);
            normalVector.Normalize();
            // VertexPositionNormalTexture is a struct, so changing vertex2 and vertex3 now alters
            // only the copies stored at 3 and 5. Entries 1 and 2 keep the first triangle's normal,
            // so on a sloped quad the two triangles can be lit differently.
            vertex2.Normal = normalVector;
            VerticesArray[3] = vertex2;
            VerticesArray[4] = new VertexPositionNormalTexture(vectors[3], normalVector, Vector2.UnitX);
            vertex3.Normal = normalVector;
            VerticesArray[5] = vertex3;

            _device = device;

            if (!IsSampleTexture)
            {
                // The box spans every vector passed in, not only the first four. For sample floors
                // MaxVertexY is left unchanged, while AverageY is recomputed in every case.
                BoundingBox = BoundingBox.CreateFromPoints(vectors);
                MaxVertexY = VerticesArray.Max(v => v.Position.Y);
            }

            IsBboxDefined = true;
            AverageY = VerticesArray.Average(v => v.Position.Y);

            UpdateFloorBuffer();
        }

        /// <summary>
        /// Allocates a new six-vertex buffer on each call and uploads VerticesArray, which must
        /// already hold six vertices.
        /// </summary>
        public void UpdateFloorBuffer()
        {
            FloorBuffer = new DynamicVertexBuffer(_device, VertexPositionNormalTexture.VertexDeclaration, 6,
                                                  BufferUsage.WriteOnly);
            FloorBuffer.SetData(VerticesArray);
        }

        /// <summary>
        /// With done set to true, only the technique, texture and draw happen. View, projection,
        /// lights, shadow and clip values stay as an earlier call left them on the same Effect, so
        /// floors sharing one effect can have these set once.
        /// </summary>
        public void DrawFloorElement(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane,
                                     bool done = false)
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
                // World is identity because the vertices are already in world space, so
                // world-view-projection is just view times projection.
                _worldViewProjectionParameter.SetValue(cam.ViewMatrix * cam.ProjectionMatrix);
                _lightDirParameter.SetValue(lev.SunLight.Direction);
                _worldParameter.SetValue(Matrix.Identity);

                // The light matrix is set only for the two shadowed techniques, and the shadow map
                // only while RenderShadowMap is also set.
                if (Settings.MainShaderTechUsed == Technique.TexturedShadowed ||
                    Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                {
                    _lightWorldViewProjectionParameter.SetValue(lev.SunLight.LightsViewProjection);
                    if (lev.RenderShadowMap)
                    {
                        _shadowMapParameter.SetValue(lev.ShadowMapTexture2D);
                    }
                }

                if (plane.HasValue)
                {
                    // Here the clip plane is packed as its normal with D as stored.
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

            // Only the first pass is used, and it is applied after every SetValue so the values
            // take effect for the draw below.
            _effect.CurrentTechnique.Passes[0].Apply();

            _device.SetVertexBuffer(FloorBuffer);
            // Draws two triangles starting at vertex 0, matching the six vertices written by
            // SetFloorBuffer.
            _device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
        }

        /// <summary>
        /// True when the camera's LookAtVector is not on the positive side of at least one
        /// triangle's plane. For a tile at Y=0, the first triangle's normal comes out as (0,-1,0).
        /// A look-at point at Y=5 then gives a distance of -5, so the helper returns false and this
        /// method returns true.
        /// </summary>
        public bool IsFacingCamera(Camera cam)
        {
            return !IsPolygonFacingCamera(cam, VerticesArray[0].Position, VerticesArray[1].Position, VerticesArray[2].Position) ||
                   !IsPolygonFacingCamera(cam, VerticesArray[3].Position, VerticesArray[4].Position, VerticesArray[5].Position);
        }

        private bool IsPolygonFacingCamera(Camera cam, Vector3 c1, Vector3 c2, Vector3 c3)
        {
            float x1 = c2.X - c1.X;
            float y1 = c2.Y - c1.Y;
            float z1 = c2.Z - c1.Z;
            float x2 = c3.X - c1.X;
            float y2 = c3.Y - c1.Y;
            float z2 = c3.Z - c1.Z;

            // yz, xz and xy are the cross product of (c2-c1) and (c3-c1), which is then scaled to
            // unit length. A degenerate triangle has length 0, and the resulting non-finite values
            // make the comparison at the end false.
            float yz = (y1 * z2 - y2 * z1);
            float xz = (z1 * x2 - z2 * x1);
            float xy = (x1 * y2 - y1 * x2);
            float invPyth = (float)(1.0f / (Math.Sqrt((yz * yz) + (xz * xz) + (xy * xy))));

            float vectorX = yz * invPyth;
            float vectorY = xz * invPyth;
            float vectorZ = xy * invPyth;

            // The plane offset is taken at c2. The look-at point's signed distance is then
            // positive only on the side the normal points to.
            float distanceOfPlaneFromOrigin = vectorX * c2.X + vectorY * c2.Y + vectorZ * c2.Z;
            float distanceFromPointToPlane = vectorX * cam.LookAtVector.X + vectorY * cam.LookAtVector.Y +
                                             vectorZ * cam.LookAtVector.Z - distanceOfPlaneFromOrigin;

            return distanceFromPointToPlane > 0;
        }
    }
}
