/*
 * Represents a collectible item placed in a level: the constructor fixes its start position, a
 * vertical range of 0.125 either side of it, and a per-kind scale that is baked once into
 * _scaleMatrix. DrawModel renders it in game through index-based effect parameter lists, uploading
 * fog and light direction only on its first call. DrawModelColoredEditor renders it for the editor
 * through named effect parameters, with a colour that marks selection or absence from the level.
 * EditorReturnAsArray and EditorSetValuesFromArray round-trip the original position as three
 * floats, and SetFromCheckPoint reactivates the item.
 */
namespace MideRo.Logics
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MideRo.Graphics;
    using MideRo.Graphics.ModelBase;
    using MideRo.Logics.Simplified;
    using MideRo.World;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using FennoLia.Phone;

    public class Item : ModelPositioned, ICrateItem, IEditorGrid, IDrawableModel
    {
        public BoundingSphere BoundingSphereVisibility;

        /// <summary>
        /// Built once from the constructor-time Scale; a later UpdateScaleRotation call changes
        /// Scale but not this matrix, so DrawModel keeps the old scale while DrawModelColoredEditor
        /// rebuilds from the current one.
        /// </summary>
        private readonly Matrix _scaleMatrix;

        /// <summary>
        /// Flipped after the first DrawModel pass, so later changes to the level's fog or sun
        /// direction do not reach these effects.
        /// </summary>
        private bool _areGpuConstParamsSet;

        public Vector3 Position
        {
            get => GetPosition();
            set => SetPosition(value);
        }

        public bool IsActive { get; set; }

        public ItemKind ItemKind { get; set; }

        public float MovePositionMax { get; set; }

        public float MovePositionMin { get; set; }

        public bool? BounceDown { get; set; }

        public DateTime RemovedTime { get; set; }

        public bool IsSpawned { get; set; }

        public bool AreParticlesSpawned { get; set; }

        public Item(Vector3 position, ItemKind selectedItemKind)
        {
            EditorId = -1;
            OrgPosition = position;
            // The range is fixed here: an item at Y=2 gets Min=1.875 and Max=2.125, and it is not
            // recomputed when the editor moves the item.
            MovePositionMax = position.Y + 0.125f;
            MovePositionMin = position.Y - 0.125f;
            Position = position;
            ItemKind = selectedItemKind;
            // Must run before _scaleMatrix is built, since it is what sets Scale.
            UpdateScaleRotation(selectedItemKind);
            _scaleMatrix = Matrix.CreateScale(Scale, Scale, Scale);
            IsActive = true;
        }

        /// <summary>
        /// Sets Scale per kind and zeroes the X rotation; a kind not listed leaves both untouched,
        /// and the resulting Rotation is then stored as OrgRotation.
        /// </summary>
        public void UpdateScaleRotation(ItemKind itemKind)
        {
            switch (itemKind)
            {
                case ItemKind.diamond:
                    {
                        Scale = 1;
                        Rotation.X = 0;
                        break;
                    }

                case ItemKind.life:
                    {
                        Scale = 0.2f;
                        Rotation.X = 0;
                        break;
                    }

                case ItemKind.special_speed:
                case ItemKind.special_jump:
                    {
                        Scale = 0.75f;
                        Rotation.X = 0;
                        break;
                    }
            }

            OrgRotation = Rotation;
        }

        /// <summary>
        /// Keeps the current X and Z and replaces only the height.
        /// </summary>
        public void SetPositionY(float value)
        {
            SetPosition(new Vector3(Position.X, value, Position.Z));
        }

        public void DrawModel(
            Camera cam,
            Level lev,
            float ambientPower,
            Technique technique,
            Plane? plane)
        {
            // XNA multiplies row vectors, so this applies scale, then X, Y and Z rotations, then
            // translation; the identity quaternion adds nothing.
            var itemMatrix = _scaleMatrix *
                             Matrix.CreateRotationX(Rotation.X) * Matrix.CreateRotationY(Rotation.Y) *
                             Matrix.CreateRotationZ(Rotation.Z) *
                             Matrix.CreateFromQuaternion(Quaternion.Identity) *
                             Matrix.CreateTranslation(Position);
            // itemCounterAll indexes Textures and itemCounter indexes the parameter lists; both
            // advance once per effect across all meshes, so they stay equal.
            var itemCounterAll = 0;
            var itemCounter = 0;
            foreach (var mesh in Model.Meshes)
            {
                foreach (var graphicsEffect in mesh.Effects)
                {
                    graphicsEffect.CurrentTechnique = EffectTechniques[itemCounter][technique];
                    // With shadows enabled the camera matrices are used only while the level
                    // renders its shadow map, and the sun light's view and projection otherwise;
                    // with shadows off the camera is always used.
                    if (Settings.ShadowsQuality > 0)
                    {
                        if (lev.RenderShadowMap)
                        {
                            ViewParameterList[itemCounter].SetValue(cam.ViewMatrix);
                            ProjectionParameterList[itemCounter].SetValue(cam.ProjectionMatrix);
                        }
                        else
                        {
                            ViewParameterList[itemCounter].SetValue(lev.SunLight.LightsView);
                            ProjectionParameterList[itemCounter].SetValue(lev.SunLight.LightsProjection);
                        }
                    }
                    else
                    {
                        ViewParameterList[itemCounter].SetValue(cam.ViewMatrix);
                        ProjectionParameterList[itemCounter].SetValue(cam.ProjectionMatrix);
                    }

                    // The bone's absolute transform places the mesh within the model before the
                    // item matrix places the model in the world.
                    WorldParameterList[itemCounter]
                        .SetValue(ModelTransforms[mesh.ParentBone.Index] * itemMatrix);

                    if (!_areGpuConstParamsSet)
                    {
                        FogColorParameterList[itemCounter].SetValue(lev.FogColor.Value);
                        FogNearParameterList[itemCounter].SetValue(lev.FogNear);
                        FogFarParameterList[itemCounter].SetValue(lev.FogFar);
                        LightDirectionParameterList[itemCounter].SetValue(lev.SunLight.Direction);
                    }

                    // On Android the transparency is reset to fully opaque on every draw.
                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        TransparencyParameterList[itemCounter].SetValue(1f);
                    }

                    var tc = itemCounterAll++;
                    // When RenderWithNoTextures is set, neither the texture nor the combined
                    // world-view-projection is refreshed, so the effect keeps whatever was last
                    // uploaded.
                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        TextureParameterList[itemCounter].SetValue(Textures[tc].Diffuse);
                        WorldViewProjectionParameterList[itemCounter].SetValue(ModelTransforms[mesh.ParentBone.Index] * itemMatrix * cam.ViewMatrix * cam.ProjectionMatrix);
                    }

                    EyeVectorParameterList[itemCounter].SetValue(cam.CameraPositionVector4);

                    // Light-space matrices are sent only for the two shadowed techniques, and the
                    // shadow texture only while a shadow map is being rendered.
                    if (Settings.MainShaderTechUsed == Technique.TexturedShadowed
                        || Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                    {
                        LightsWorldViewProjectionParameterList[itemCounter].SetValue(lev.SunLight.LightsViewProjection);
                        if (lev.RenderShadowMap)
                        {
                            ShadowMapParameterList[itemCounter].SetValue(lev.ShadowMapTexture2D);
                        }
                    }

                    // Scene lights are applied everywhere except on phones where phone lights are
                    // disabled.
                    if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
                    {
                        lev.LightManager.SetEffectParameters(graphicsEffect);
                    }

                    if (plane.HasValue)
                    {
                        // The clip plane is passed as (normal, -D) together with a flag turning
                        // clipping on; without a plane the flag is cleared so a previous plane
                        // does not linger.
                        ClipPlane0ParameterList[itemCounter].SetValue(new Vector4(plane.Value.Normal, -plane.Value.D));
                        ClippingParameterList[itemCounter].SetValue(true);
                    }
                    else
                    {
                        ClippingParameterList[itemCounter].SetValue(false);
                    }

                    itemCounter++;
                }

                // Drawn only after every effect of this mesh has been configured.
                mesh.Draw();
            }

            _areGpuConstParamsSet = true;
        }

        public void DrawModelColoredEditor(
            Camera cam,
            Level lev,
            float ambientPower,
            string technique,
            int dataGridViewEditorIdSelectedItemCrate)
        {
            // Absolute bone transforms are filled in on the first editor draw if nothing has
            // provided them yet.
            if (ModelTransforms == null)
            {
                ModelTransforms = new Matrix[Model.Bones.Count];
                Model.CopyAbsoluteBoneTransformsTo(ModelTransforms);
            }

            var itemCounterAll = 0;
            // Rebuilt from the current Scale on every call rather than taken from _scaleMatrix.
            var itemMatrix = Matrix.CreateScale(Scale, Scale, Scale) * Matrix.CreateRotationX(Rotation.X)
                                                                     * Matrix.CreateRotationY(Rotation.Y)
                                                                     * Matrix.CreateRotationZ(Rotation.Z)
                                                                     * Matrix.CreateFromQuaternion(Quaternion.Identity)
                                                                     * Matrix.CreateTranslation(Position);
            foreach (var mesh in Model.Meshes)
            {
                foreach (var graphicsEffect in mesh.Effects)
                {
                    graphicsEffect.CurrentTechnique = graphicsEffect.Techniques[technique];
                    graphicsEffect.Parameters["xWorld"].SetValue(ModelTransforms[mesh.ParentBone.Index] * itemMatrix);
                    graphicsEffect.Parameters["xView"].SetValue(cam.ViewMatrix);
                    graphicsEffect.Parameters["xProjection"].SetValue(cam.ProjectionMatrix);
                    var tc = itemCounterAll++;

                    graphicsEffect.Parameters["FogColor"].SetValue(lev.FogColor.Value);
                    graphicsEffect.Parameters["FogNear"].SetValue(lev.FogNear);
                    graphicsEffect.Parameters["FogFar"].SetValue(lev.FogFar);
                    graphicsEffect.Parameters["vecEye"].SetValue(cam.CameraPositionVector4);
                    graphicsEffect.Parameters["xTexture"].SetValue(Textures[tc].Diffuse);
                    graphicsEffect.Parameters["NormalMap"].SetValue(Textures[tc].NormalMap);
                    graphicsEffect.Parameters["specularPower"].SetValue(Textures[tc].SpecularPower);
                    graphicsEffect.Parameters["reflectionPower"].SetValue(Textures[tc].ReflectionPower);
                    graphicsEffect.Parameters["xLightDirection"].SetValue(lev.SunLight.Direction);
                    // Ambient is fixed at 0.5 in the editor regardless of the ambientPower
                    // argument.
                    graphicsEffect.Parameters["xAmbient"].SetValue(0.5f);

                    // Items not in the level are tinted blue; in the level, the one whose EditorId
                    // matches the selected id is red and the rest get a zero colour. The -1 check
                    // keeps an item that still has the constructor's EditorId of -1 from being
                    // highlighted when nothing is selected.
                    if (!EditorIsInLevel)
                    {
                        graphicsEffect.Parameters["diffuseLightColor"].SetValue(Color.Blue.ToVector4());
                    }
                    else
                    {
                        if (dataGridViewEditorIdSelectedItemCrate != -1 && EditorId == dataGridViewEditorIdSelectedItemCrate)
                        {
                            graphicsEffect.Parameters["diffuseLightColor"].SetValue(Color.Red.ToVector4());
                        }
                        else
                        {
                            graphicsEffect.Parameters["diffuseLightColor"].SetValue(Vector4.Zero);
                        }
                    }
                }

                mesh.Draw();
            }
        }

        /// <summary>
        /// Exports OrgPosition rather than the current Position, so vertical movement never ends up
        /// in saved editor data.
        /// </summary>
        public float[] EditorReturnAsArray()
        {
            var list = new List<float>();
            list.Add(OrgPosition.X);
            list.Add(OrgPosition.Y);
            list.Add(OrgPosition.Z);
            return list.ToArray();
        }

        /// <summary>
        /// Needs at least three values, read as X, Y, Z; both current and original positions are
        /// set, but the vertical movement range keeps its constructor values.
        /// </summary>
        public void EditorSetValuesFromArray(float[] arr)
        {
            var list = arr.ToList();
            var pos = new Vector3(list[0], list[1], list[2]);
            Position = pos;
            OrgPosition = pos;
        }

        /// <summary>
        /// The argument is not read; only the active and particle-spawned flags are reset.
        /// </summary>
        public void SetFromCheckPoint(CrateItemSimplified itemsCrateSimplified)
        {
            IsActive = true;
            AreParticlesSpawned = false;
        }

        /// <summary>
        /// MemberwiseClone is shallow: value fields such as the scale matrix are copied, while
        /// referenced objects are shared with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Only the Y of the sphere centre follows Position; X and Z keep their previous values.
        /// </summary>
        public void UpdateBoundingSphere()
        {
            var oldCenter = BoundingSphere.Center;
            BoundingSphere.Center = new Vector3(oldCenter.X, Position.Y, oldCenter.Z);
        }
    }
}
