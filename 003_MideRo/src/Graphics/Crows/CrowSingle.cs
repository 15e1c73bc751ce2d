/*
 * Flies one bird model along a smooth 3D path in cycles of waking and sleeping, and renders it
 * with the level's shader parameters. Spawn builds the path from offsets around a centre point and
 * schedules the first wake-up. Update wakes the bird once that moment passes, moves it by feeding
 * elapsed milliseconds into the curve, and sends it back to sleep only after its active window has
 * ended and it is high on the path. DrawModel reads the model's current position and rotation and
 * fills every effect's parameters before each mesh draws.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using MideRo.Graphics.ModelBase;
using MideRo.World;
using MideRo.Graphics;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Logics;

namespace MideRo.Graphics.Crows
{
	public class CrowSingle
	{
        /// <summary>
        /// Shared with the other birds of the system; it supplies the sleep delays and the active
        /// window lengths.
        /// </summary>
        private Random _random;

        /// <summary>
        /// Snapshot of this bird's own scale, taken at construction. The model object can be shared
        /// by several birds, so later writes to its Scale do not change this bird's size.
        /// </summary>
        private Matrix _scaleMatrix;

        private BasicModel _crowModel;

        private Matrix _worldMatrix;

        private bool _isActive;

        /// <summary>
        /// Keyed in milliseconds: Spawn places point n at n times timeAdded, and Update advances
        /// time by elapsed milliseconds, so both use the same unit.
        /// </summary>
        private Logics.Curve3D curvePosition = new Logics.Curve3D();

        /// <summary>
        /// Wall-clock moment before which an inactive bird stays asleep; Spawn sets it, and so does
        /// each deactivation.
        /// </summary>
        private DateTime delayedOrSleepingUpTo;

        /// <summary>
        /// Milliseconds of flight accumulated by Update. It only grows while the bird is active, so
        /// the path pauses during sleep.
        /// </summary>
        private double time;

        public CrowSingle(BasicModel crowModel, Random random, int id)
        {
            this._id = id;
            this._random = random;
            this._crowModel = crowModel;
            this._crowModel.AmbientLightPower = 1f;
            // Scale falls in [0.2, 0.533): NextDouble gives [0, 1) and is divided by 3, so a draw
            // of 0.6 gives 0.2 + 0.2 = 0.4.
            this._crowModel.Scale = 0.2f + ((float)this._random.NextDouble() / 3f);
            this._crowModel.Rotation.Y = 3.2f;
            this._scaleMatrix = Matrix.CreateScale(_crowModel.Scale, _crowModel.Scale, _crowModel.Scale);
            this._isActive = true;
        }

        /// <summary>
        /// Set to 85 percent of the highest Y on the path. For a highest point at Y = 20, the bird
        /// can only go to sleep while it is above 17.
        /// </summary>
        private float _disappearThreshold;

        private int _id;

        /// <summary>
        /// Starts the bird inactive on a new path. Each offset in list is added to value, and each
        /// key time grows by timeAdded per point, so with timeAdded 6000 and three offsets the keys
        /// are 0, 6000 and 12000 ms.
        /// </summary>
        internal void Spawn(Vector3 value, List<Vector3> list, int timeAdded)
        {
            this._isActive = false;
            float timeAddedCumulative = 0f;

            this.curvePosition.Clear();
            float max = float.MinValue;
            foreach (var point in list)
            {
                var realPoint = value + point;
                this.curvePosition.AddPoint(realPoint, timeAddedCumulative);

                if (realPoint.Y > max)
                {
                    max = realPoint.Y;
                }

                timeAddedCumulative += (float)timeAdded;
            }

            this._disappearThreshold = 0.85f * max;
            curvePosition.SetTangents();

            // Birds with id 0 and 1 wake at once; the others wait 0 to 9 whole seconds, since
            // Random.Next excludes its upper bound.
            if (this._id > 1)
            {
                this.delayedOrSleepingUpTo = DateTime.Now.AddSeconds(this._random.Next(0, 10));
            }
            else
            {
                this.delayedOrSleepingUpTo = DateTime.Now;
            }
        }

        /// <summary>
        /// Null until the first wake-up; afterwards it holds the end of the current active window,
        /// which is checked before the bird may sleep.
        /// </summary>
        private DateTime? _activeUpTo;

        public void DrawModel(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            // Built from the model's current rotation and position at draw time: scale first, then
            // rotations about X, Y and Z, then translation.
            Matrix worldMatrix = _scaleMatrix * Matrix.CreateRotationX(_crowModel.Rotation.X) *
                 Matrix.CreateRotationY(_crowModel.Rotation.Y) * Matrix.CreateRotationZ(_crowModel.Rotation.Z) *
                 Matrix.CreateFromQuaternion(Quaternion.Identity) * Matrix.CreateTranslation(_crowModel.Position);

            // j indexes the per-effect parameter lists across all meshes and k indexes the texture
            // list. Both advance once per effect, so effect n of the model uses parameter set n
            // and texture n.
            int k = 0, j = 0;
            foreach (ModelMesh mesh in _crowModel.Model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    effect.CurrentTechnique =
                        _crowModel.EffectTechniques[j][technique];

                    // With shadows on, the view and projection come from the camera when the
                    // level's RenderShadowMap flag is set and from the sun light otherwise; with
                    // shadows off the camera is always used.
                    if (Settings.ShadowsQuality > 0)
                    {
                        if (lev.RenderShadowMap)
                        {
                            _crowModel.ViewParameterList[j].SetValue(cam.ViewMatrix);
                            _crowModel.ProjectionParameterList[j].SetValue(
                                cam.ProjectionMatrix);
                        }
                        else
                        {
                            _crowModel.ViewParameterList[j].SetValue(lev.SunLight.LightsView);
                            _crowModel.ProjectionParameterList[j].SetValue(
                                lev.SunLight.LightsProjection);
                        }
                    }
                    else
                    {
                        _crowModel.ViewParameterList[j].SetValue(cam.ViewMatrix);
                        _crowModel.ProjectionParameterList[j].SetValue(
                           cam.ProjectionMatrix);
                    }

                    // Each mesh's bone transform is applied before the bird's world matrix, so
                    // every part keeps its place inside the model.
                    _crowModel.WorldParameterList[j].SetValue(
                       _crowModel.ModelTransforms[mesh.ParentBone.Index] * worldMatrix);

                    _crowModel.FogColorParameterList[j].SetValue(
                        lev.FogColor.Value);
                    _crowModel.FogNearParameterList[j].SetValue(
                        lev.FogNear);
                    _crowModel.FogFarParameterList[j].SetValue(
                        lev.FogFar);

                    int t = k++;
                    // The texture and the combined world-view-projection are only set when
                    // textured rendering is enabled.
                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        _crowModel.TextureParameterList[j].SetValue(_crowModel.Textures[t].Diffuse);
                        _crowModel.WorldViewProjectionParameterList[j].SetValue(
                          _crowModel.ModelTransforms[mesh.ParentBone.Index] * worldMatrix * cam.ViewMatrix * cam.ProjectionMatrix);
                    }

                    _crowModel.EyeVectorParameterList[j].
                        SetValue(cam.CameraPositionVector4);
                    // Only the shadowed techniques receive the light matrix, and they receive the
                    // shadow map only when the level's RenderShadowMap flag is set.
                    if (Settings.MainShaderTechUsed == Technique.TexturedShadowed
                        || Settings.MainShaderTechUsed == Technique.TexturedShadowedBM_30)
                    {
                        _crowModel.LightsWorldViewProjectionParameterList[j].
                            SetValue(lev.SunLight.LightsViewProjection);

                        if (lev.RenderShadowMap)
                        {
                            _crowModel.ShadowMapParameterList[j].
                                SetValue(lev.ShadowMapTexture2D);
                        }
                    }

                    if (Settings.ArePhoneLightsEnabled || !Settings.IsPhone)
                    {
                        lev.LightManager.SetEffectParameters(effect);
                    }
                    _crowModel.LightDirectionParameterList[j].
                        SetValue(lev.SunLight.Direction);

                    // The clip plane is packed as its normal with D negated. Clipping is switched
                    // off explicitly otherwise, because an effect parameter keeps the last value
                    // set on it.
                    if (plane.HasValue)
                    {
                        _crowModel.ClipPlane0ParameterList[j].SetValue(
                            new Vector4(plane.Value.Normal, -plane.Value.D));
                        _crowModel.ClippingParameterList[j].SetValue(true);
                    }
                    else
                    {
                        _crowModel.ClippingParameterList[j].SetValue(false);
                    }
                    j++;
                }
                mesh.Draw();
            }
        }

        /// <summary>
        /// Rotates a 2D vector counter-clockwise about the origin by whole degrees; 90 degrees
        /// turns (1, 0) into about (0, 1).
        /// </summary>
        public Vector2 Rotate(Vector2 v, int degrees)
        {
            return Vector2.Transform(v,
             Matrix.CreateRotationZ(MathHelper.ToRadians(degrees)));
        }

        public void Update(GameTime gameTime)
        {
            // Wakes a sleeping bird once its delay has passed and gives it an active window of 20
            // to 39 seconds.
            if (!this._isActive && DateTime.Now > this.delayedOrSleepingUpTo)
            {
                this._isActive = true;
                this._activeUpTo = DateTime.Now.AddSeconds(this._random.Next(20, 40));
                GameConsole.Instance.WriteLine("crow #" + this._id + " ACTIVATED");
            }

            if (this._isActive)
            {
                // Position is sampled before time advances, so each frame shows the point for the
                // time reached at the end of the previous frame.
                this._crowModel.Position = curvePosition.GetPointOnCurve((float)time);
                this._worldMatrix = _scaleMatrix * Matrix.CreateRotationX(_crowModel.Rotation.X) *
                     Matrix.CreateRotationY(_crowModel.Rotation.Y) * Matrix.CreateRotationZ(_crowModel.Rotation.Z) *
                     Matrix.CreateFromQuaternion(Quaternion.Identity) * Matrix.CreateTranslation(_crowModel.Position);

                this.time += gameTime.ElapsedGameTime.TotalMilliseconds;

                // A bird goes to sleep only when its window has ended and it is above the
                // threshold; it then waits 0 to 19 seconds before waking again.
                if (this._activeUpTo.HasValue
                    && DateTime.Now > this._activeUpTo.Value
                    && this._crowModel.Position.Y > this._disappearThreshold)
                {
                    this._isActive = false;
                    this.delayedOrSleepingUpTo = DateTime.Now.AddSeconds(this._random.Next(0, 20));
                    GameConsole.Instance.WriteLine("crow #" + this._id + " DEACTIVATED");
                }
            }
        }
    }
}
