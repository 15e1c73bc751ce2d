/*
 * Draws a positioned model as a see-through shaft. For each effect of each mesh, it picks the
 * requested technique and sets view and projection according to the shadow settings. On the first
 * draw only, it also fills in fog, a fixed 0.3 transparency and a cached world matrix. The
 * base-class per-effect lists and textures share one running counter, so their order must follow
 * Model.Meshes and then each mesh's Effects. The scale matrix is fixed in the constructor, so
 * later changes to Scale do not reach the draw.
 */
using MideRo.Others;
using MideRo.Logics;
using MideRo.Graphics.ModelBase;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics
{
    public class FakeLightShaft : ModelPositioned, IDrawableModel
    {
        private readonly Matrix _scaleMatrix;
        private Matrix _preCalculatedWorldMatrix;
        private bool _areGpuConstParamsSet;
        /// <summary>
        /// Hides the base Position so that reads and writes go through GetPosition and SetPosition;
        /// the constructor also assigns through it.
        /// </summary>
        public new Vector3 Position
        {
            get { return GetPosition(); }
            set { SetPosition(value); }
        }

        /// <summary>
        /// Sets EditorId to -1 and stores Org copies of position and rotation beside the live
        /// values. Scale must be assigned before the scale matrix is built from it.
        /// </summary>
        public FakeLightShaft(Vector3 position, Vector3 rotation, float scale)
        {
            EditorId = -1;
            OrgPosition = position;
            Position = position;
            OrgRotation = rotation;
            Rotation = rotation;
            Scale = scale;

            _scaleMatrix = Matrix.CreateScale(Scale, Scale, Scale);
        }

        public void DrawModel(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            int textureCount = 0;
            int effectCount = 0;
            foreach (ModelMesh mesh in Model.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    // EffectTechniques holds one technique map per effect, indexed by the same
                    // counter as every per-effect parameter list below.
                    currentEffect.CurrentTechnique = EffectTechniques[effectCount][technique];

                    #region Shadow/ No shadow
                    if (Settings.ShadowsQuality > 0)
                    {
                        if (lev.RenderShadowMap)
                        {
                            // shadow map
                            ViewParameterList[effectCount].SetValue(cam.ViewMatrix);
                            ProjectionParameterList[effectCount].SetValue(cam.ProjectionMatrix);
                        }
                        else
                        {
                            // no shadow map, just normal perspective
                            ViewParameterList[effectCount].SetValue(lev.SunLight.LightsView);
                            ProjectionParameterList[effectCount].SetValue(lev.SunLight.LightsProjection);
                        }
                    }
                    else
                    {
                        ViewParameterList[effectCount].SetValue(cam.ViewMatrix);
                        ProjectionParameterList[effectCount].SetValue(cam.ProjectionMatrix);
                    }
                    #endregion

                    // The flag is raised once the whole model has drawn, so every effect of every
                    // mesh gets these values on the first draw.
                    if(!_areGpuConstParamsSet)
                    {
                        FogColorParameterList[effectCount].SetValue(lev.FogColor.Value);
                        FogNearParameterList[effectCount].SetValue(lev.FogNear);
                        FogFarParameterList[effectCount].SetValue(lev.FogFar);
                        TransparencyParameterList[effectCount].SetValue(.3f);

                        // The world matrix is built as scale, then rotations about X, Y and Z in
                        // turn, then translation; the identity quaternion adds nothing. This runs
                        // only while the flag is down, so later changes to Position or Rotation do
                        // not move the drawn shaft.
                        _preCalculatedWorldMatrix = _scaleMatrix *
                                                           Matrix.CreateRotationX(Rotation.X) *
                                                           Matrix.CreateRotationY(Rotation.Y) *
                                                           Matrix.CreateRotationZ(Rotation.Z) *
                                                           Matrix.CreateFromQuaternion(Quaternion.Identity) *
                                                           Matrix.CreateTranslation(Position);
                    }

                    // Each mesh's bone transform is applied before the shaft's world matrix, so
                    // the parts keep their places inside the model.
                    WorldParameterList[effectCount].SetValue(ModelTransforms[mesh.ParentBone.Index] * _preCalculatedWorldMatrix);

                    // The texture slot advances once per effect, so Textures needs one entry per
                    // effect, in the same order as the effects.
                    int currentTexture = textureCount++;

                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        TextureParameterList[effectCount].SetValue((Texture) Textures[currentTexture].Diffuse);

                        // The combined matrix is only refreshed when textures are rendered; with
                        // RenderWithNoTextures set, it keeps whatever value it last had.
                        WorldViewProjectionParameterList[effectCount].SetValue(ModelTransforms[mesh.ParentBone.Index] * _preCalculatedWorldMatrix * cam.ViewMatrix * cam.ProjectionMatrix);
                    }

                    if (plane != null)
                    {
                        // The clip plane is packed as its normal followed by D negated.
                        ClipPlane0ParameterList[effectCount].SetValue(new Vector4(plane.Value.Normal, -plane.Value.D));
                        ClippingParameterList[effectCount].SetValue(true);
                    }
                    else
                    {
                        ClippingParameterList[effectCount].SetValue(false);
                    }

                    effectCount++;
                }
                // Each mesh draws after all of its effects are filled, so every value set above
                // applies to that mesh.
                mesh.Draw();
            }

            _areGpuConstParamsSet = true;
        }
    }
}
