/*
 * Represents a breakable crate placed in a level. It stores its position, kind, optional contained
 * item, and gravity and state flags. It draws itself in one of two ways: in the game through
 * cached per-effect shader parameter lists, and in the level editor through effect parameters
 * looked up by name with a highlight colour. The editor saves and reloads it as a flat float array
 * holding the original position and the gravity flag. A check-point snapshot resets its position
 * and active state after the player dies. Both draw paths build the same scale, rotation and
 * translation world matrix from Position, which is stored in the base class through GetPosition
 * and SetPosition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using MideRo.Graphics.ModelBase;
using MideRo.Graphics;
using Microsoft.Xna.Framework.Graphics;
using MideRo.World;
using FennoLia.Phone;

namespace MideRo.Logics
{

    /// <summary>
    /// Implements ICrateItem so that the Player can break it and spit out his ItemKindContained :)
    /// </summary>
    public class BonusCrate : ModelPositioned, ICrateItem, IEditorGrid, IDrawableModel
    {

        #region FIELDS

        /// <summary>
        /// Becomes true after the first DrawModel call. Until then each draw also uploads fog
        /// colour, near and far to the per-effect parameters. After that, this class does not send
        /// those fog values again.
        /// </summary>
        private bool _areGpuConstParamsSet;
        /// <summary>
        /// Built once in the constructor from Scale. A later change to Scale affects
        /// DrawModelColoredEditor, which rebuilds its scale on every call, but not DrawModel.
        /// </summary>
        private readonly Matrix _scaleMatrix;
        public BoundingSphere BoundingSphereVisibility;

        #endregion


        #region PROPERTIES

        public CrateKind CrateKind { get; set; }
        public ItemKind? ItemKindContained { get; set; }
        public bool IsAffectedByGravity { get; set; }
        public Vector3 Position { get => GetPosition(); set => SetPosition(value); }
        public bool IsActive { get; set; }
        /// <summary>
        /// Position shifted by 0.35 along X only. For a crate at (2, 0, 5) this returns (2.35, 0,
        /// 5).
        /// </summary>
        public Vector3 RenderPosition
        {
            get
            {
                var s = this.GetPosition();
                return new Vector3(s.X + 0.35f, s.Y, s.Z);
            }
        }
        public LevelTile TileBoundToCrate { get; set; }
        public bool AdjustY { get; set; }
        public float? ExpectedY { get; set; }
        public DateTime AttackedTime { get; set; }
        public bool ScrapsProduced { get; set; }

        #endregion

        #region CTOR

        /// <summary>
        /// Needed for Editor
        /// </summary>
        public BonusCrate(Vector3 position, CrateKind crateKind, ItemKind? itemKind)
        {
            // DrawModelColoredEditor never highlights when the selection id is -1, so a crate
            // still holding this id is not drawn red while nothing real is selected.
            this.EditorId = -1;
            this.OrgPosition = position;
            // Position is the live value used for drawing. OrgPosition is the value
            // EditorReturnAsArray saves.
            this.Position = position;
            this.CrateKind = crateKind;
            if (itemKind != null)
                this.ItemKindContained = itemKind;

            // Scale must be set before _scaleMatrix is built below, because the readonly matrix is
            // computed from it here and nowhere else.
            this.Scale = 1.4f;
            this.IsAffectedByGravity = true;
            this.AdjustY = false;
            _scaleMatrix = Matrix.CreateScale(Scale, Scale, Scale);
            this.IsActive = true;
        }

        #endregion

        /// <summary>
        /// Normal drawing.
        /// </summary>
        public void DrawModel(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            // XNA multiplies row vectors, so the model is scaled first, then rotated about X, Y
            // and Z in that order, then moved to Position. The identity quaternion adds no
            // rotation.
            var matrix = _scaleMatrix * Matrix.CreateRotationX(this.Rotation.X) * Matrix.CreateRotationY(this.Rotation.Y)
                                                    * Matrix.CreateRotationZ(this.Rotation.Z)
                                                    * Matrix.CreateFromQuaternion((Quaternion.Identity))
                                                    * Matrix.CreateTranslation(this.Position);

            // Both counters advance once per effect, not once per mesh. They therefore index the
            // parameter lists and Textures across all meshes in draw order, and a mesh with two
            // effects uses two consecutive slots.
            int indexTemp = 0;
            int indexMesh = 0;

            //// Draw the model. A model can have multiple meshes, so loop
            foreach (ModelMesh mesh in Model.Meshes)
            {
                // This is where the mesh orientation is set, as well 
                // as our camera and projection
                foreach (Effect currentEffect in mesh.Effects)
                {
                    currentEffect.CurrentTechnique = EffectTechniques[indexMesh][technique];

                    // With shadows enabled, a frame where the level renders its shadow map takes
                    // the camera's view and projection, and any other frame takes the sun light's.
                    // With shadows off, the camera is used.
                    if (Settings.ShadowsQuality > 0)
                    {
                        if (lev.RenderShadowMap)
                        {
                            ViewParameterList[indexMesh].SetValue(cam.ViewMatrix);
                            ProjectionParameterList[indexMesh].SetValue(cam.ProjectionMatrix);
                        }
                        else
                        {
                            ViewParameterList[indexMesh].SetValue(lev.SunLight.LightsView);
                            ProjectionParameterList[indexMesh].SetValue(lev.SunLight.LightsProjection);
                        }
                    }
                    else
                    {
                        ViewParameterList[indexMesh].SetValue(cam.ViewMatrix);
                        ProjectionParameterList[indexMesh].SetValue(cam.ProjectionMatrix);
                    }



                    // The bone's absolute transform is applied before the crate's own matrix, so
                    // each mesh part keeps its place inside the model.
                    WorldParameterList[indexMesh].SetValue(ModelTransforms[mesh.ParentBone.Index] * matrix);


                    if (!_areGpuConstParamsSet)
                    {
                        FogColorParameterList[indexMesh].SetValue(lev.FogColor.Value);
                        FogNearParameterList[indexMesh].SetValue(lev.FogNear);
                        FogFarParameterList[indexMesh].SetValue(lev.FogFar);
                    }

                    // On Android, transparency is set to 1 on every draw.
                    if (Settings.PhoneType == PhoneType.Android)
                        TransparencyParameterList[indexMesh].SetValue(1f);

                    var ii = indexTemp++;
                    // When textures are off, neither the diffuse texture nor the combined
                    // world-view-projection matrix is updated, so the effect keeps whatever values
                    // it held before.
                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        TextureParameterList[indexMesh].SetValue(Textures[ii].Diffuse);

                        WorldViewProjectionParameterList[indexMesh].SetValue(ModelTransforms[mesh.ParentBone.Index] * matrix * cam.ViewMatrix * cam.ProjectionMatrix);
                    }

                    EyeVectorParameterList[indexMesh].SetValue(cam.CameraPositionVector4);

                    // The light-space matrix is sent only for the two shadowed techniques. The
                    // shadow map texture is bound only on frames where the level renders it.
                    if (Settings.MainShaderTechUsed == Technique.TexturedShadowed ||
                        Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                    {
                        LightsWorldViewProjectionParameterList[indexMesh].SetValue(lev.SunLight.LightsViewProjection);
                        if (lev.RenderShadowMap)
                        {
                            ShadowMapParameterList[indexMesh].SetValue(lev.ShadowMapTexture2D);
                        }
                    }

                    // The level's LightManager sets its parameters on every non-phone platform,
                    // and on phones only when phone lights are enabled.
                    if (Settings.ArePhoneLightsEnabled || (!Settings.IsPhone))
                        lev.LightManager.SetEffectParameters(currentEffect);

                    LightDirectionParameterList[indexMesh].SetValue(lev.SunLight.Direction);
                    if (plane != null)
                    {
                        // The plane's D is negated into the w component. A plane with normal (0,
                        // 1, 0) and D = -2 becomes (0, 1, 0, 2).
                        ClipPlane0ParameterList[indexMesh].SetValue(new Vector4(plane.Value.Normal, -plane.Value.D));
                        ClippingParameterList[indexMesh].SetValue(true);
                    }
                    else
                    {
                        ClippingParameterList[indexMesh].SetValue(false);
                    }
                    indexMesh++;
                }
                mesh.Draw();
            }

            _areGpuConstParamsSet = true;
        }

        /// <summary>
        /// Used in Editor to edit .grid files
        /// </summary>
        public void DrawModelColoredEditor(Camera cam, Level lev, float ambientPower, string technique, int dataGridViewEditorIdSelectedItemCrate)
        {
            // Bone transforms are filled here on demand, so the editor path works even when
            // ModelTransforms has not been set yet.
            if (this.ModelTransforms == null)
            {
                this.ModelTransforms = new Matrix[Model.Bones.Count];
                Model.CopyAbsoluteBoneTransformsTo(ModelTransforms);
            }

            var index = 0;
            var matrix2 = Matrix.CreateScale(Scale, Scale, Scale) * Matrix.CreateRotationX(this.Rotation.X) *
                          Matrix.CreateRotationY(this.Rotation.Y)
                          * Matrix.CreateRotationZ(this.Rotation.Z)
                          * Matrix.CreateFromQuaternion((Quaternion.Identity))
                          * Matrix.CreateTranslation(this.Position);

            //// Draw the model. A model can have multiple meshes, so loop
            foreach (ModelMesh mesh in Model.Meshes)
            {
                // This is where the mesh orientation is set, as well 
                // as our camera and projection
                foreach (Effect currentEffect in mesh.Effects)
                {

                    // Unlike DrawModel, every parameter here is looked up by name on each call.
                    // Each effect takes its texture, normal map, specular power and reflection
                    // power from Textures in the same per-effect order.
                    currentEffect.CurrentTechnique = currentEffect.Techniques[technique];



                    currentEffect.Parameters["xWorld"].SetValue(ModelTransforms[mesh.ParentBone.Index] * matrix2);
                    currentEffect.Parameters["xView"].SetValue(cam.ViewMatrix);
                    currentEffect.Parameters["xProjection"].SetValue(cam.ProjectionMatrix);
                    var ii = index++;
                    currentEffect.Parameters["FogColor"].SetValue(lev.FogColor.Value);
                    currentEffect.Parameters["FogNear"].SetValue(lev.FogNear);
                    currentEffect.Parameters["FogFar"].SetValue(lev.FogFar);

                    currentEffect.Parameters["vecEye"].SetValue(cam.CameraPositionVector4);
                    currentEffect.Parameters["xTexture"].SetValue(Textures[ii].Diffuse);
                    currentEffect.Parameters["NormalMap"].SetValue(Textures[ii].NormalMap);
                    currentEffect.Parameters["specularPower"].SetValue(Textures[ii].SpecularPower);
                    currentEffect.Parameters["reflectionPower"].SetValue(Textures[ii].ReflectionPower);
                    currentEffect.Parameters["xLightDirection"].SetValue(lev.SunLight.Direction);

                    currentEffect.Parameters["xAmbient"].SetValue(0.5f);
                    // The crate is blue when it is not placed in a level. It is red when it is in
                    // a level and its EditorId matches a selection other than -1. Otherwise no
                    // diffuse colour is added.
                    if (!EditorIsInLevel)
                    {
                        currentEffect.Parameters["diffuseLightColor"].SetValue(Color.Blue.ToVector4());
                    }
                    else if (dataGridViewEditorIdSelectedItemCrate != -1 && EditorId == dataGridViewEditorIdSelectedItemCrate)
                    {
                        currentEffect.Parameters["diffuseLightColor"].SetValue(Color.Red.ToVector4());
                    }
                    else
                    {
                        currentEffect.Parameters["diffuseLightColor"].SetValue(Vector4.Zero);
                    }

                }
                mesh.Draw();
            }

        }

        /// <summary>
        /// Used in Editor when saving the .grid file
        /// </summary>
        public float[] EditorReturnAsArray()
        {
            // The array is [X, Y, Z, gravity] taken from OrgPosition, with gravity stored as 1 or
            // 0. For OrgPosition (1, 2, 3) with gravity on, this gives [1, 2, 3, 1]. CrateKind and
            // ItemKindContained are not included.
            var d = IsAffectedByGravity ? 1 : 0;

            var lis = new List<float>();
            lis.Add(OrgPosition.X);
            lis.Add(OrgPosition.Y);
            lis.Add(OrgPosition.Z);
            lis.Add(d);

            return lis.ToArray();
        }

        /// <summary>
        /// Used in Editor when saving the .grid file
        /// </summary>
        public void EditorSetValuesFromArray(float[] arr)
        {
            // Reads the layout written by EditorReturnAsArray. Fewer than four values make the
            // list indexer throw, and any fourth value other than exactly 1 turns gravity off.
            var lis = arr.ToList();
            var position = new Vector3(lis[0], lis[1], lis[2]);
            var isAffectedByGravity = lis[3] == 1;

            this.IsAffectedByGravity = isAffectedByGravity;
            this.Position = position;
            this.OrgPosition = position;

        }

        /// <summary>
        /// Set new values when player died in last check point.
        /// </summary>
        public void SetFromCheckPoint(Simplified.CrateItemSimplified itemsCrateSimplified)
        {
            // Only position, IsActive and ScrapsProduced are reset. Kind, contained item, gravity
            // and AttackedTime keep their current values.
            this.OrgPosition = itemsCrateSimplified.Position;
            this.Position = this.OrgPosition;

            this.IsActive = true;
            this.ScrapsProduced = false;
        }

        public object Clone()
        {
            // Shallow copy: value-type fields such as the scale matrix are duplicated, while
            // reference-typed members are shared with the original.
            return this.MemberwiseClone();
        }
    }
}
