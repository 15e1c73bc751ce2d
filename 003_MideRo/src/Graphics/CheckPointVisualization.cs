/*
 * Draws a checkpoint marker model at a given position with fixed scale and rotation, and keeps a
 * vertical bounce range of 0.125 above and below the start height. The constructor fills in the
 * transform and, only when isFromGame is true, binds the first shared "other" model and its
 * textures. DrawModel needs that model to be bound. DrawModel builds the world matrix, then sets
 * camera or sun matrices, fog, texture, lights, shadow map and clip plane on each effect of each
 * mesh before drawing that mesh.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.ModelBase;
using MideRo.Others;
using MideRo.Screens.Manager;
using MideRo.Logics;
using MideRo.World;

namespace MideRo.Graphics
{
    public class CheckPointVisualization : ModelPositioned, IDrawableModel
    {
        public Vector3 Position
        {
            get => this.GetPosition();
            set => SetPosition(value);
        }

        public float MovePositionMax { get; set; }
        public float MovePositionMin { get; set; }

        public bool? BounceDown { get; set; }

        public DateTime RemovedTime { get; set; }
        private readonly Matrix _scaleMatrix;
        public int CheckPointId { get; set; }

        public CheckPointVisualization(Vector3 position, int checkPointId, bool isFromGame)
        {
            CheckPointId = checkPointId;
            Scale = 0.75f;
            // 90 degrees about X and 270 about Y turn the model into its upright, facing
            // orientation for this scene.
            Rotation.X = LibraryOthers.DegreesToRadians(90);
            Rotation.Y = LibraryOthers.DegreesToRadians(270);
            OrgPosition = position;
            // Bounce limits are fixed from the start height, so later moves of Position do not
            // shift the range.
            MovePositionMax = position.Y + 0.125f;
            MovePositionMin = position.Y - 0.125f;
            Position = position;
            if(isFromGame)
            SetModelAndTextures((ModelNamed)RenderingGameScreen.ModelsOthers[0]);
            // Built once from Scale, so changing Scale afterwards does not change the drawn size.
            _scaleMatrix = Matrix.CreateScale(Scale, Scale, Scale);
        }

        public void SetPositionY(float value)
        {
            Position = new Vector3(Position.X, value, Position.Z);
        }

        public void DrawModel(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            var localWorld = _scaleMatrix *
                          Matrix.CreateRotationX(Rotation.X) *
                          Matrix.CreateRotationY(Rotation.Y) *
                          Matrix.CreateRotationZ(Rotation.Z) *
                          Matrix.CreateFromQuaternion(Quaternion.Identity) *
                          Matrix.CreateTranslation(Position);
            int textureIndex = 0;
            int effectIndex = 0;
            // effectIndex and textureIndex run across all meshes, so the per-effect parameter
            // lists and textures must be ordered mesh by mesh, effect by effect.
            foreach (ModelMesh mesh in Model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    currentEffect.CurrentTechnique = EffectTechniques[effectIndex][technique];

                    // With shadows on and the level not rendering its shadow map, the marker is
                    // drawn from the sun's view and projection instead of the camera's.
                    var shadowsCondition = Settings.ShadowsQuality <= 0 || lev.RenderShadowMap;
                    ViewParameterList[effectIndex].SetValue(shadowsCondition ? cam.ViewMatrix : lev.SunLight.LightsView);
                    ProjectionParameterList[effectIndex].SetValue(shadowsCondition
                        ? cam.ProjectionMatrix
                        : lev.SunLight.LightsProjection);
                    WorldParameterList[effectIndex].SetValue(ModelTransforms[mesh.ParentBone.Index] * localWorld);
                    FogColorParameterList[effectIndex].SetValue(lev.FogColor.Value);
                    FogNearParameterList[effectIndex].SetValue(lev.FogNear);
                    FogFarParameterList[effectIndex].SetValue(lev.FogFar);
                    if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
                        TransparencyParameterList[effectIndex].SetValue(1f);

                    var currentTexture = textureIndex++;
                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        // With RenderWithNoTextures set, neither the texture nor the
                        // world-view-projection matrix is updated, and the previous values stay on
                        // the effect.
                        TextureParameterList[effectIndex].SetValue(
                            (Texture)Textures[currentTexture].Diffuse);
                        WorldViewProjectionParameterList[effectIndex].SetValue(ModelTransforms[mesh.ParentBone.Index] *
                                                              localWorld * cam.ViewMatrix * cam.ProjectionMatrix);
                    }
                    EyeVectorParameterList[effectIndex].SetValue(cam.CameraPositionVector4);
                    // The sun's view-projection is set only for the shadowed techniques; the
                    // shadow map is also bound only while the level renders it.
                    if (Settings.MainShaderTechUsed == Technique.TexturedShadowed ||
                        Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                    {
                        LightsWorldViewProjectionParameterList[effectIndex].SetValue(
                            lev.SunLight.LightsViewProjection);
                        if (lev.RenderShadowMap)
                            ShadowMapParameterList[effectIndex]
                                .SetValue((Texture)lev.ShadowMapTexture2D);
                    }
                    if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
                        lev.LightManager.SetEffectParameters(currentEffect);
                    LightDirectionParameterList[effectIndex].SetValue(lev.SunLight.Direction);
                    if (plane != null)
                    {
                        // The plane goes in as (normal, -D), and clipping is switched on only when
                        // a plane is given, then switched off again on the next draw without one.
                        ClipPlane0ParameterList[effectIndex]
                            .SetValue(new Vector4(plane.Value.Normal, -plane.Value.D));
                        ClippingParameterList[effectIndex].SetValue(true);
                    }
                    else
                    {
                        ClippingParameterList[effectIndex].SetValue(false);
                    }

                    effectIndex++;
                }
                mesh.Draw();
            }
        }
    }
}
