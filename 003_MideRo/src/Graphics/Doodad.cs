/*
 * Represents one placed level model and keeps its cached world transform and per-draw shader
 * state. The constructor classifies the model by name and scale, deciding large or small size,
 * wind response and ghost transparency, and then builds `WorldMatrix`. `DrawModel` then pushes
 * parameters into each effect every frame and sends fog and light direction only on its first
 * call. The editor methods round-trip placement and motion data through a flat 21-float array and
 * tint the model to show editor state. Because `DrawModel` reads the cached `WorldMatrix`, changes
 * to `Position`, `Rotation` or `Scale` only show after `UpdateWorldMatrix` or
 * `UpdateScaleWorldMatrix` runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using MideRo.Logics;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.ModelBase;
using MideRo.Logics.Enemies;
using MideRo.World;
using MideRo.Logics.Simplified;
using MideRo.Others;
using MideRo.Audio;
using MideRo.Graphics.SmokeFireParticles;

namespace MideRo.Graphics
{
    public class Doodad : ModelPositioned, IDrawableModel, IEditorGrid
    {
        /// <summary>
        /// Cached scale part of the world matrix; `UpdateWorldMatrix` reuses it, so a new `Scale`
        /// only takes effect through `UpdateScaleWorldMatrix`.
        /// </summary>
        private Matrix _scaleMatrix;
        private bool _isBlinkingRed;
        /// <summary>
        /// Becomes true at the end of the first `DrawModel` call, after which fog colour, fog range
        /// and light direction are no longer written to the effects.
        /// </summary>
        private bool _areGpuConstParamsSet;

        /// <summary>
        /// Composed as scale, then rotation about X, Y and Z in that order, then translation; the
        /// identity quaternion factor leaves the product unchanged.
        /// </summary>
        public Matrix WorldMatrix;
        public bool IsLargeModel { get; private set; }
        public bool IsSmallModel { get; set; }
        public bool IsWindAffected { get; private set; }
        public List<LevelTile> BoundToTiles { get; set; }
        public bool IsMovable { get; set; }
        public bool IsRotable { get; set; }
        public Dictionary<int, SoundElement> Sounds { get; set; }
        public List<SmokeFireParticle> SmokeFireParticles { get; set; }
        private bool? _signalCrushSound;
        /// <summary>
        /// Assigning true marks the sound under key 2 (when present) to play its crush sound and
        /// resets the backing field to null; assigning false stores false; assigning null throws
        /// `InvalidOperationException` because the setter reads `value.Value`.
        /// </summary>
        public bool? SignalCrushSound
        {
            get
            {
                return _signalCrushSound;
            }
            set
            {
                if (value.Value)
                {
                    if (Sounds.Any() && Sounds.ContainsKey(2))
                    {
                        Sounds[2].PlayCrushSound = true;
                    }
                    _signalCrushSound = null;
                }
                else
                {
                    _signalCrushSound = false;
                }
            }
        }
        public bool IsEnemy { get; set; }
        public bool IsActive { get; set; }
        public EnemyDoodad EnemyLogics { get; set; }
        public int Index { get; set; }
        public bool IsMemoryCleaned { get; set; }
        public bool AreParticlesSpawned { get; set; }
        public DateTime TransparencyEndTime { get; set; }
        public float Transparency;
        public bool IsTransparentDueToOcclusion;
        public bool IsPermanentlyTransparent;
        public bool IsMovedInCutScene;
        public bool HasLeaves { get; set; }
        private bool? _isLowDetailModel;
        /// <summary>
        /// Computed once on first read and cached: "Rock_LOD" gives true and sets
        /// `HighDetailModelName` to "Rock". `HighDetailModelName` is only filled in as a side
        /// effect of this first read.
        /// </summary>
        public bool IsLowDetailModel
        {
            get
            {
                if (!_isLowDetailModel.HasValue)
                {
                    _isLowDetailModel = ModelName.EndsWith("_LOD");
                    if (_isLowDetailModel.Value)
                    {
                        HighDetailModelName = ModelName.Substring(0, ModelName.LastIndexOf("_LOD"));
                    }
                }
                return _isLowDetailModel.Value;
            }
        }
        public string HighDetailModelName;
        public bool IsGhost { get; private set; }
        /// <summary>
        /// When true, `DrawModel` skips any mesh named "Frm2"; set when the model name contains
        /// "house1" in any letter case.
        /// </summary>
        private bool _isAndroidHouse1FixEnabled;

        public Doodad(Vector3 position, float scale, Vector3 rotation, string modelName)
        {
            SmokeFireParticles = new List<SmokeFireParticle>();
            RotationAllowed = new BoolVector3(false, false, false);
            MoveAllowed = new BoolVector3(false, false, false);
            Sounds = new Dictionary<int, SoundElement>();

            Position = position;
            OrgPosition = position;
            Scale = scale;
            _scaleMatrix = Matrix.CreateScale(Scale, Scale, Scale);
            Rotation = rotation;
            OrgRotation = rotation;
            ModelName = modelName;
            EditorIsInLevel = true;
            EditorId = -1;
            IsLargeModel = false;
            IsSmallModel = false;
            IsWindAffected = false;
            IsWrongFrustumModel = LibraryOthers.GetWrongFrustumDoodad(modelName);

            // The small-size check below runs only when the model did not qualify as large, so the
            // constructor never sets both flags. With a threshold of 2.0, a scale of exactly 2.0
            // counts as large because the comparison is inclusive.
            var largeSize = LibraryOthers.GetLargeDoodadSize(modelName, PersistedBetweenLevels.Instance.DoodadLargeSizeHelpersRepository);
            if (largeSize != null)
            {
                if (scale >= largeSize.ScaleSmallerOrLargerThan)
                {
                    IsLargeModel = true;
                }
            }

            if (!IsLargeModel)
            {
                var smallSize = LibraryOthers.GetSmallDoodadSize(modelName, PersistedBetweenLevels.Instance.DoodadSmallSizeHelpersRepository);
                if (smallSize != null)
                {
                    // Inclusive as well: a scale equal to the threshold counts as small.
                    if (scale <= smallSize.ScaleSmallerOrLargerThan)
                    {
                        IsSmallModel = true;
                    }
                }
            }

            // With no wind repository loaded, `IsWindAffected` keeps its false default.
            if (PersistedBetweenLevels.Instance.DoodadAffectedByWindRepository != null)
            {
                IsWindAffected = PersistedBetweenLevels.Instance.DoodadAffectedByWindRepository.Contains(ModelName);
            }

            WorldMatrix =
                _scaleMatrix *
                Matrix.CreateRotationX(Rotation.X) *
                Matrix.CreateRotationY(Rotation.Y) *
                Matrix.CreateRotationZ(Rotation.Z) *
                Matrix.CreateFromQuaternion(Quaternion.Identity) *
                Matrix.CreateTranslation(Position);
            EnemyLogics = null;
            IsEnemy = false;
            IsActive = true;
            // A name containing "ghost" in any case renders at half transparency permanently;
            // every other doodad starts fully opaque.
            IsGhost = ModelName.ToLower().Contains("ghost");
            if (IsGhost)
            {
                IsPermanentlyTransparent = true;
                Transparency = 0.5f;
            }
            else
            {
                Transparency = 1.0f;
            }

            _isAndroidHouse1FixEnabled = ModelName.ToLower().Contains("house1");
        }

        public void DrawModel(
            Camera cam, 
            Level lev,
            float ambientPower, Technique technique,
            Plane? plane)
        {
            // Indexed by each mesh's parent bone so every mesh's local bone transform is applied
            // before the doodad's own world matrix.
            var boneTransforms = ModelTransforms;
            var i = 0;
            // Both `meshIndex` and `i` advance once per effect, not per mesh, so the per-effect
            // parameter lists and `Textures` are addressed in effect order.
            var meshIndex = 0;
            foreach (var mesh in Model.Meshes)
            {
                if (_isAndroidHouse1FixEnabled && mesh.Name == "Frm2")
                {
                    continue;
                }

                foreach (var effect in mesh.Effects)
                {
                    effect.CurrentTechnique = EffectTechniques[meshIndex][technique];

                    // With shadows on, the camera matrices are used while `RenderShadowMap` is
                    // true and the sun's light matrices otherwise; with shadows off, the camera
                    // matrices are always used.
                    if (Settings.ShadowsQuality > 0)
                    {
                        if (lev.RenderShadowMap)
                        {
                            ViewParameterList[meshIndex].SetValue(cam.ViewMatrix);
                            ProjectionParameterList[meshIndex].SetValue(cam.ProjectionMatrix);
                        }
                        else
                        {
                            ViewParameterList[meshIndex].SetValue(lev.SunLight.LightsView);
                            ProjectionParameterList[meshIndex].SetValue(lev.SunLight.LightsProjection);
                        }
                    }
                    else
                    {
                        ViewParameterList[meshIndex].SetValue(cam.ViewMatrix);
                        ProjectionParameterList[meshIndex].SetValue(cam.ProjectionMatrix);
                    }
                    WorldParameterList[meshIndex].SetValue(boneTransforms[mesh.ParentBone.Index] * WorldMatrix);
                    if (IsEnemy)
                    {
                        // Only enemies write the red flag, and its value comes from the latest
                        // `UpdateBlinkRed` call.
                        ForceRedParameterList[meshIndex].SetValue(_isBlinkingRed);
                    }

                    if (!_areGpuConstParamsSet)
                    {
                        FogColorParameterList[meshIndex].SetValue(lev.FogColor.Value);
                        FogNearParameterList[meshIndex].SetValue(lev.FogNear);
                        FogFarParameterList[meshIndex].SetValue(lev.FogFar);
                        LightDirectionParameterList[meshIndex].SetValue(lev.SunLight.Direction);
                    }

                    TransparencyParameterList[meshIndex].SetValue(Transparency);

                    var currenTextureSetIndex = i++;
                    // When textures are disabled, both the texture and the world-view-projection
                    // parameters keep whatever values they held from an earlier draw.
                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        TextureParameterList[meshIndex].SetValue((Texture)Textures[currenTextureSetIndex].Diffuse);

                        WorldViewProjectionParameterList[meshIndex].SetValue(boneTransforms[mesh.ParentBone.Index]*
                                                                    WorldMatrix*cam.ViewMatrix*cam.ProjectionMatrix);
                    }

                    EyeVectorParameterList[meshIndex].SetValue(cam.CameraPositionVector4);

                    // The light's view-projection and the shadow map are only needed by the two
                    // shadowed techniques; the shadow map is bound only while `RenderShadowMap` is
                    // true.
                    if (Settings.MainShaderTechUsed == Technique.TexturedShadowed || 
                        Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                    {
                        LightsWorldViewProjectionParameterList[meshIndex].SetValue(lev.SunLight.LightsViewProjection);
                        if (lev.RenderShadowMap)
                        {
                            ShadowMapParameterList[meshIndex].SetValue((Texture)lev.ShadowMapTexture2D);
                        }
                    }
                    // Dynamic lights are sent everywhere except on phones with phone lights turned
                    // off.
                    if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
                    {
                        lev.LightManager.SetEffectParameters(effect);
                    }

                    if (plane != null)
                    {
                        // The plane is passed as (normal, -D); for a normal of (0,1,0) and D of
                        // -2, the shader receives (0,1,0,2).
                        ClipPlane0ParameterList[meshIndex].SetValue(new Vector4(plane.Value.Normal, -plane.Value.D));
                        ClippingParameterList[meshIndex].SetValue(true);
                    }
                    else
                    {
                        ClippingParameterList[meshIndex].SetValue(false);
                    }

                    meshIndex++;
                }
                mesh.Draw();
            }

            // From here on the fog and light-direction parameters are treated as already set for
            // this doodad's effects.
            _areGpuConstParamsSet = true;
        }

        /// <summary>
        /// Editor-only draw that looks parameters up by name and colours the model through
        /// `diffuseLightColor`. Blue marks a doodad not in the level, red marks the one whose
        /// `EditorId` matches the selection, and zero is used otherwise. A selection id of -1 means
        /// nothing is selected.
        /// </summary>
        public void DrawModelColoredEditor(
            Camera cam,
            Level lev, 
            float ambientPower, 
            string technique, 
            int dataGridViewEditorIdSelectedModel)
        {
            var boneTransforms = ModelTransforms;
            // Rebuilt from the current `Scale` on every call instead of reading `WorldMatrix`, so
            // editor edits show even before the cached matrix is refreshed.
            var worldMatrix = Matrix.CreateScale(Scale, Scale, Scale) *
                Matrix.CreateRotationX(Rotation.X) *
                Matrix.CreateRotationY(Rotation.Y) *
                Matrix.CreateRotationZ(Rotation.Z) *
                Matrix.CreateFromQuaternion(Quaternion.Identity) *
                Matrix.CreateTranslation(Position);
            var i = 0;
            foreach (var mesh in Model.Meshes)
            {
                foreach (var effect in mesh.Effects)
                {
                    effect.CurrentTechnique = effect.Techniques[technique];

                    effect.Parameters["FogColor"].SetValue(lev.FogColor.Value);
                    effect.Parameters["FogNear"].SetValue(lev.FogNear);
                    effect.Parameters["FogFar"].SetValue(lev.FogFar);

                    effect.Parameters["xWorld"].SetValue(boneTransforms[mesh.ParentBone.Index]*worldMatrix);
                    effect.Parameters["xView"].SetValue(cam.ViewMatrix);
                    effect.Parameters["xProjection"].SetValue(cam.ProjectionMatrix);
                    effect.Parameters["vecEye"].SetValue(cam.CameraPositionVector4);
                    int currenTextureSetIndex = i++;
                    effect.Parameters["xTexture"].SetValue((Texture)Textures[currenTextureSetIndex].Diffuse);
                    effect.Parameters["NormalMap"].SetValue((Texture)Textures[currenTextureSetIndex].NormalMap);
                    effect.Parameters["specularPower"].SetValue(Textures[currenTextureSetIndex].SpecularPower);
                    effect.Parameters["reflectionPower"].SetValue(Textures[currenTextureSetIndex].ReflectionPower);
                    effect.Parameters["xLightDirection"].SetValue(lev.SunLight.Direction);
                    // Ambient is fixed at 0.5 here regardless of the level.
                    effect.Parameters["xAmbient"].SetValue(0.5f);
                    if (!EditorIsInLevel)
                    {
                        effect.Parameters["diffuseLightColor"].SetValue(Color.Blue.ToVector4());
                    }
                    else if (dataGridViewEditorIdSelectedModel != -1 && EditorId == dataGridViewEditorIdSelectedModel)
                    {
                        effect.Parameters["diffuseLightColor"].SetValue(Color.Red.ToVector4());
                    }
                    else
                    {
                        effect.Parameters["diffuseLightColor"].SetValue(Vector4.Zero);
                    }
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Layout, 21 entries: [0] is always -1, [1..3] original position, [4] scale, [5..7]
        /// original rotation, [8..13] move speed and original move distance interleaved per axis
        /// (X, Y, Z), [14..19] rotation speed and rotation max interleaved per axis, [20] is 1 for
        /// an enemy and 0 otherwise.
        /// </summary>
        public float[] EditorReturnAsArray()
        {
            var list = new List<float>();
            list.Add(-1);
            list.Add(OrgPosition.X);
            list.Add(OrgPosition.Y);
            list.Add(OrgPosition.Z);

            list.Add(Scale);

            list.Add(OrgRotation.X);
            list.Add(OrgRotation.Y);
            list.Add(OrgRotation.Z);

            list.Add(MoveSpeed.X);
            list.Add(OrgMoveDistance.X);

            list.Add(MoveSpeed.Y);
            list.Add(OrgMoveDistance.Y);

            list.Add(MoveSpeed.Z);
            list.Add(OrgMoveDistance.Z);

            list.Add(RotationSpeed.X);
            list.Add(RotationMax.X);

            list.Add(RotationSpeed.Y);
            list.Add(RotationMax.Y);

            list.Add(RotationSpeed.Z);
            list.Add(RotationMax.Z);

            float isCharacter = 0;
            if (IsEnemy)
            {
                isCharacter = 1;
            }
            list.Add(isCharacter);
            return list.ToArray();
        }

        /// <summary>
        /// Reads the layout written by `EditorReturnAsArray` and ignores entry 0; an array shorter
        /// than 21 entries throws `ArgumentOutOfRangeException`. `Rotation` and `WorldMatrix` are
        /// not changed here, only `OrgRotation`.
        /// </summary>
        public void EditorSetValuesFromArray(float[] arr)
        {
            List<float> retL = arr.ToList();
            var pos = new Vector3(retL[1], retL[2], retL[3]);
            Position = pos;
            OrgPosition = pos;

            Scale = retL[4];

            var rotation = new Vector3(retL[5], retL[6], retL[7]);
            OrgRotation = rotation;

            var moveSpeed = new Vector3(retL[8], retL[10], retL[12]);
            var moveDistance = new Vector3(retL[9], retL[11], retL[13]);
            MoveSpeed = moveSpeed;
            MoveDistance = moveDistance;
            OrgMoveDistance = moveDistance;

            var rotationSpeed = new Vector3(retL[14], retL[16], retL[18]);
            var rotationMax = new Vector3(retL[15], retL[17], retL[19]);
            RotationSpeed = rotationSpeed;
            RotationMax = rotationMax;

            // Any positive flag makes the doodad an enemy, and an existing `EnemyLogics` is reused
            // rather than recreated. Clearing the flag leaves the existing `EnemyLogics` object in
            // place.
            if (retL[20] > 0)
            {
                if (EnemyLogics == null)
                {
                    EnemyLogics = new EnemyDoodad(this);
                }
                IsEnemy = true;
            }
            else
            {
                IsEnemy = false;
            }
        }

        /// <summary>
        /// The short-circuit means non-enemies never touch `EnemyLogics`, while enemies require it
        /// to be non-null.
        /// </summary>
        internal void UpdateBlinkRed()
        {
            _isBlinkingRed = IsEnemy && EnemyLogics.BlinkAttacked;
        }

        /// <summary>
        /// Loads normal maps only for textures that have a name and a diffuse map and do not
        /// already have a normal map loaded, so repeated calls do no repeated loading.
        /// </summary>
        public void FillNormalMapsEditor()
        {
            foreach (var tst in Textures)
            {
                if (tst.Name != null && tst.Diffuse != null && !tst.IsNormalMapLoaded)
                {
                    tst.FillNormalMapForDoodad(ModelName);
                }
            }
        }

        /// <summary>
        /// Call this after changing `Scale`; `UpdateWorldMatrix` alone keeps the old scale.
        /// </summary>
        public void UpdateScaleWorldMatrix()
        {
            _scaleMatrix = Matrix.CreateScale(Scale, Scale, Scale);
            UpdateWorldMatrix();
        }

        /// <summary>
        /// Uses the cached `_scaleMatrix` together with the current `Rotation` and `Position`.
        /// </summary>
        public void UpdateWorldMatrix()
        {
            WorldMatrix =
                _scaleMatrix *
                Matrix.CreateRotationX(Rotation.X) *
                Matrix.CreateRotationY(Rotation.Y) *
                Matrix.CreateRotationZ(Rotation.Z) *
                Matrix.CreateFromQuaternion(Quaternion.Identity) *
                Matrix.CreateTranslation(Position);
        }

        /// <summary>
        /// Resets an enemy for reuse: it returns to `OrgPosition`, takes its scale from
        /// `EnemyLogics` and its rotation from the snapshot, then rebuilds both matrices. It also
        /// clears the attack time to the default `DateTime` and refills health to the maximum, and
        /// it requires `EnemyLogics` to be non-null.
        /// </summary>
        public void RestoreEnemyFromSimplified(EnemySimplified enemy)
        {
            Position = OrgPosition;
            Scale = EnemyLogics.Scale;
            Rotation = enemy.Rotation;

            UpdateScaleWorldMatrix();

            IsActive = true;
            EnemyLogics.AttackedTime = new DateTime();
            EnemyLogics.CurrentHealthPoints = EnemyLogics.MaxHealthPoints;
        }
    }
}
