/*
 * Represents one piece of debris drawn with a random size on each axis, plus a randomly picked
 * target position near its spawn point. The constructor picks the target and records, for each
 * axis, whether the target lies above the start. DrawModel builds the world matrix from the
 * model's position and rotation and fills each effect's shader parameters before each mesh draws.
 */
using System;
using MideRo.Graphics.ModelBase;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FennoLia.Phone;
using MideRo.Logics;

namespace MideRo.Graphics.Particles
{
	public class Scrap : IDrawableModel
	{
        /// <summary>
        /// Scale for each axis is fixed at construction at 0.10 to 0.39, since Random.Next excludes
        /// 40; unequal axes stretch each piece differently.
        /// </summary>
        private readonly float _scrapScaleX;
        private readonly float _scrapScaleY;
        private readonly float _scrapScaleZ;

        public BasicModel ScrapModel { get; set; }

        public Vector3 FinalScrapPosition { get; set; }

        public bool HasToIncrementX
        {
            get;
            private set;
        }
        
        public bool HasToIncrementY
        {
            get;
            private set;
        }

        public bool HasToIncrementZ
        {
            get;
            private set;
        }

        /// <summary>
        /// Public field that starts at the spawn point; DrawModel places the piece from the model's
        /// Position, not from this field.
        /// </summary>
        public Vector3 CurrentScrapPosition;

        public Scrap(BasicModel model, Vector3 position, Random rand)
        {
            ScrapModel = model;
            ScrapModel.Position = position;
            CurrentScrapPosition = position;
            _scrapScaleX = rand.Next(10, 40) / 100f;
            _scrapScaleY = rand.Next(10, 40) / 100f;
            _scrapScaleZ = rand.Next(10, 40) / 100f;
            // The X offset is always positive, from 0.01 to 1.99, while the Y and Z offsets range
            // from -1.00 to 0.99; a Y roll of 150 gives +0.5.
            FinalScrapPosition = new Vector3(position.X + rand.Next(1, 200) / 100f, position.Y + ((rand.Next(0, 200) - 100) / 100f), position.Z + ((rand.Next(0, 200) - 100) / 100f));

            // The comparisons use the model position, which equals the spawn point here; a Y or Z
            // offset of exactly zero leaves that flag false.
            if (FinalScrapPosition.X > ScrapModel.Position.X)
            {
                HasToIncrementX = true;
            }

            if (FinalScrapPosition.Y > ScrapModel.Position.Y)
            {
                HasToIncrementY = true;
            }

            if (FinalScrapPosition.Z > ScrapModel.Position.Z)
            {
                HasToIncrementZ = true;
            }
        }

        public void DrawModel(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            // Scale first, then rotations about X, Y and Z, then translation; separate X, Y and Z
            // scales replace a uniform scale.
            Matrix worldMatrix = Matrix.CreateScale(_scrapScaleX, _scrapScaleY, _scrapScaleZ) * Matrix.CreateRotationX(ScrapModel.Rotation.X) *
                 Matrix.CreateRotationY(ScrapModel.Rotation.Y) * Matrix.CreateRotationZ(ScrapModel.Rotation.Z) *
                 Matrix.CreateFromQuaternion(Quaternion.Identity) * Matrix.CreateTranslation(ScrapModel.Position);

            // j walks every effect across all meshes as the index into the parameter lists, and k
            // walks the texture list; the two advance together.
            int k = 0, j = 0;
            foreach (ModelMesh mesh in ScrapModel.Model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    effect.CurrentTechnique =
                        ScrapModel.EffectTechniques[j][technique];

                    // Shadows on: camera matrices when RenderShadowMap is set, sun light matrices
                    // otherwise. Shadows off: camera matrices.
                    if (Settings.ShadowsQuality > 0)
                    {
                        if (lev.RenderShadowMap)
                        {
                            ScrapModel.ViewParameterList[j].SetValue(cam.ViewMatrix);
                            ScrapModel.ProjectionParameterList[j].SetValue(
                                cam.ProjectionMatrix);
                        }
                        else
                        {
                            ScrapModel.ViewParameterList[j].SetValue(lev.SunLight.LightsView);
                            ScrapModel.ProjectionParameterList[j].SetValue(
                                lev.SunLight.LightsProjection);
                        }
                    }
                    else
                    {
                        ScrapModel.ViewParameterList[j].SetValue(cam.ViewMatrix);
                        ScrapModel.ProjectionParameterList[j].SetValue(
                           cam.ProjectionMatrix);
                    }

                    ScrapModel.WorldParameterList[j].SetValue(
                       ScrapModel.ModelTransforms[mesh.ParentBone.Index] * worldMatrix);

                    // Only on Android is transparency forced fully opaque.
                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        ScrapModel.TransparencyParameterList[j].SetValue(1f);
                    }

                    int t = k++;
                    // The texture and world-view-projection are set only when textured rendering
                    // is on.
                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        ScrapModel.TextureParameterList[j].SetValue(ScrapModel.Textures[t].Diffuse);
                        ScrapModel.WorldViewProjectionParameterList[j].SetValue(
                          ScrapModel.ModelTransforms[mesh.ParentBone.Index] * worldMatrix * cam.ViewMatrix * cam.ProjectionMatrix);
                    }

                    ScrapModel.EyeVectorParameterList[j].
                        SetValue(cam.CameraPositionVector4);

                    // Only the shadowed techniques get the light matrix, and they get the shadow
                    // map only when the level renders it.
                    if (Settings.MainShaderTechUsed == Technique.TexturedShadowed
                        || Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                    {
                        ScrapModel.LightsWorldViewProjectionParameterList[j].
                            SetValue(lev.SunLight.LightsViewProjection);

                        if (lev.RenderShadowMap)
                        {
                            ScrapModel.ShadowMapParameterList[j].
                                SetValue(lev.ShadowMapTexture2D);
                        }
                    }

                    // Level lights are applied everywhere except on phones that have phone lights
                    // disabled.
                    if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
                    {
                        lev.LightManager.SetEffectParameters(effect);
                    }
                    ScrapModel.LightDirectionParameterList[j].
                        SetValue(lev.SunLight.Direction);

                    // The clip plane is passed as its normal plus D negated. Clipping is turned
                    // off explicitly when no plane is given, so a previous draw's setting does not
                    // linger.
                    if (plane.HasValue)
                    {
                        ScrapModel.ClipPlane0ParameterList[j].SetValue(
                            new Vector4(plane.Value.Normal, -plane.Value.D));
                        ScrapModel.ClippingParameterList[j].SetValue(true);
                    }
                    else
                    {
                        ScrapModel.ClippingParameterList[j].SetValue(false);
                    }
                    j++;
                }
                mesh.Draw();
            }
        }
    }
}
