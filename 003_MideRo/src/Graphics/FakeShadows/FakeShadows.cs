/*
 * Projects simple blob shadows onto the ground beneath items and small enemies.
 * FakeShadowSystem.Update scans the items and enemies chosen for drawing, finds the level tile
 * under each one, and queues a FakeShadowSingle that holds a scale, a transparency and a ground
 * position. PostUpdateNonSync then copies that queue into the array that Draw walks. Each
 * FakeShadowSingle renders the one shared shadow model with its own world matrix, camera matrices
 * and optional clip plane. For a frame's shadows to appear, the calls must run in the order
 * Update, PostUpdateNonSync, Draw, because Draw only sees the last copied array.
 */
namespace MideRo.Graphics.FakeShadows
{
    using global::MideRo.Graphics.ModelBase;
    using global::MideRo.Logics;
    using global::MideRo.Player;
    using global::MideRo.World;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One shadow instance. Update builds new instances every call, so each instance lives only
    /// until the next PostUpdateNonSync replaces the array.
    /// </summary>
    public class FakeShadowSingle
    {
        #region Fields
        private Matrix _scaleMatrix;
        private float _transparency;
        private Vector3 _position;
        /// <summary>
        /// Starts false. It turns true once the first effect has been drawn with textures enabled.
        /// From then on this instance skips the fog, transparency, light direction and texture
        /// settings.
        /// </summary>
        private bool _done;
        #endregion

        #region Constructor
        public FakeShadowSingle(float scale, float transparency, Vector3 position)
        {
            _transparency = transparency;
            _position = position;
            _scaleMatrix = Matrix.CreateScale(scale);
        }
        #endregion

        #region Logic
        public void DrawModel(BasicModel fakeShadowModel, Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            var sinkTranslation = Matrix.CreateTranslation(_position);

            // Scale comes before translation in the product, so the model is scaled around its own
            // origin and then moved. Reversing the order would also scale the ground position.
            var world = _scaleMatrix * sinkTranslation;

            int i;
            int textureIndex = 0;
            int j = 0;

            foreach (ModelMesh mesh in fakeShadowModel.Model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    // j counts effects across all meshes. The per-effect lists on BasicModel
                    // (techniques, parameters, textures) must therefore be ordered mesh by mesh,
                    // then effect by effect.
                    effect.CurrentTechnique = fakeShadowModel.EffectTechniques[j][technique];

                    // Each mesh keeps its bone transform from the model, followed by this shadow's
                    // scale and ground translation.
                    fakeShadowModel.WorldParameterList[j].SetValue(fakeShadowModel.ModelTransforms[mesh.ParentBone.Index] * world);

                    if (!_done)
                    {
                        fakeShadowModel.FogColorParameterList[j].SetValue(lev.FogColor.Value);
                        fakeShadowModel.FogNearParameterList[j].SetValue(lev.FogNear);
                        fakeShadowModel.FogFarParameterList[j].SetValue(lev.FogFar);
                        fakeShadowModel.TransparencyParameterList[j].SetValue(_transparency);
                        fakeShadowModel.LightDirectionParameterList[j].SetValue(lev.SunLight.Direction);
                    }
                    // i takes the same running value as j and picks the texture entry for this
                    // effect.
                    i = textureIndex++;

                    // With texture rendering off, neither the texture nor the
                    // world-view-projection matrix is written here, so the effect keeps the values
                    // it already had.
                    if (!PersistedBetweenLevels.RenderWithNoTextures)
                    {
                        if (!_done)
                        {
                            fakeShadowModel.TextureParameterList[j].SetValue(fakeShadowModel.Textures[i].Diffuse);
                            _done = true;
                        }
                        fakeShadowModel.WorldViewProjectionParameterList[j].SetValue(fakeShadowModel.ModelTransforms[mesh.ParentBone.Index] * world * cam.ViewMatrix * cam.ProjectionMatrix);
                    }

                    fakeShadowModel.EyeVectorParameterList[j].SetValue(cam.CameraPositionVector4);

                    if (plane.HasValue)
                    {
                        // The plane goes to the shader as (normal, -D). With no plane, clipping is
                        // switched off so that an earlier clip plane does not carry over.
                        fakeShadowModel.ClipPlane0ParameterList[j].SetValue(new Vector4(plane.Value.Normal, -plane.Value.D));
                        fakeShadowModel.ClippingParameterList[j].SetValue(true);
                    }
                    else
                    {
                        fakeShadowModel.ClippingParameterList[j].SetValue(false);
                    }
                    j++;
                }

                // The mesh is drawn once, after all of its effects are set.
                mesh.Draw();
            }
        }
        #endregion
    }

    /// <summary>
    /// Rebuilds the shadow list on each update and hands a copied array to drawing.
    /// </summary>
    public class FakeShadowSystem
    {
        #region Fields
        private BasicModel _fakeShadowModel;
        /// <summary>
        /// Array read by Draw. It stays null until the first PostUpdateNonSync, and until then Draw
        /// draws nothing.
        /// </summary>
        private FakeShadowSingle[] _fakeShadows;
        private List<FakeShadowSingle> _fakeShadowListTemp;

        /// <summary>
        /// Base transparencies: item shadows and vertically moving enemies start from 0.3, and
        /// other enemies use 0.13.
        /// </summary>
        private const float DarkerShadows = 0.3f;
        private const float LighterShadows = 0.13f;

        /// <summary>
        /// Only enemies whose real bounding-sphere radius is below this value get a shadow.
        /// </summary>
        private const float SizeThreshold = 5f;
        #endregion

        #region Constructor
        public FakeShadowSystem(BasicModel model)
        {
            _fakeShadowModel = model;
            _fakeShadowListTemp = new List<FakeShadowSingle>();
        }
        #endregion

        #region Logic
        public void Draw(Camera cam, Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            if (_fakeShadows != null)
            {
                foreach (FakeShadowSingle fs in _fakeShadows)
                {
                    fs.DrawModel(_fakeShadowModel, cam, lev, ambientPower, technique, plane);
                }
            }
        }

        internal void Update(GameTime gameTime, Level level, List<int> doodEnemyIndexes, Player player)
        {
            _fakeShadowListTemp.Clear();

            // Item shadows need a shadow level above 1 and a list of crate/item indexes chosen for
            // drawing. The enemy shadows further down are not gated by this level.
            if(Settings.FakeShadowsLevel > 1 && Drawings.ItemsCratesToDraw != null)
            {
                foreach (int i in Drawings.ItemsCratesToDraw)
                {
                    // Indexes beyond level.ItemsCrates are skipped and a console message is
                    // written instead.
                    if (level.ItemsCrates.Count > i)
                    {
                        ICrateItem crateItem = level.ItemsCrates[i];
                        // Only Item entries cast shadows; other ICrateItem kinds are ignored.
                        if ((crateItem as Item) != null)
                        {
                            float scale = 0.5f;


                            // The tile lookup uses whole X units and negated Z. For example, an
                            // item at (3.7, y, -5.2) looks up tile (3, 5).
                            var xIndex = (int)crateItem.Position.X;
                            var zIndex = -(int)crateItem.Position.Z;
                            LevelTile tile = level.FindTile(xIndex, zIndex, null, false);
                            if (tile != null)
                            {
                                // When the tile has floating ground, that height replaces the
                                // tile's average height as the surface the shadow lies on.
                                var shadowPosition = tile.AverageY;
                                if (tile.FloatingGroundY != null)
                                {
                                    shadowPosition = tile.FloatingGroundY.Value;
                                }

                                // Height above the ground drives the size. The base of 0.5 stays
                                // 0.5 below a gap of 0.1; a gap of 2 gives 0.5 × (2 × 0.25 + 1) =
                                // 0.75.
                                var diff = crateItem.Position.Y - shadowPosition;
                                float targetDiff = 0.1f;
                                if (diff < targetDiff)
                                {
                                    ///iF too low for size scaling increase
                                    scale *= 1f;
                                }
                                else
                                {
                                    scale *= diff * 0.25f + 1f;
                                }

                                // A shadow is added only when the ground is at most 0.1 above the
                                // item, so items below the surface get none.
                                if (shadowPosition <= crateItem.Position.Y + 0.1f)
                                {
                                    var shadowPos = new Vector3(crateItem.Position.X, shadowPosition, crateItem.Position.Z);
                                    _fakeShadowListTemp.Add(new FakeShadowSingle(scale, DarkerShadows, shadowPos));
                                }
                            }
                        }
                    }
                    else
                    {
                        /// ##Most probably synchronization issue
                        GameConsole.Instance.WriteLine("Bug quickfix: synchronization issue TODO");
                    }
                }
            }

            /// ##New enemies and crates
            if (doodEnemyIndexes != null)
            {
                foreach (int i in doodEnemyIndexes)
                {
                    var d = level.Doodads[i];
                    // Shadowed doodads must pass MoveAllowed.Any(), be active, and have a real
                    // radius below SizeThreshold.
                    if (d.MoveAllowed.Any() /// It is enemy
                        && d.IsActive
                        && d.BoundingSphereRadiusReal < SizeThreshold)
                    {
                        // Enemy shadows start at 0.7 of the radius and grow once the gap reaches
                        // 0.5. For example, radius 2 at 4 above the ground gives 1.4 × (4 × 0.25 +
                        // 1) = 2.8.
                        float scale = d.BoundingSphereRadiusReal * 0.7f;

                        var xIndex = (int)d.Position.X;
                        var zIndex = -(int)d.Position.Z;
                        LevelTile tile = level.FindTile(xIndex, zIndex, null, false);
                        if (tile != null)
                        {
                            var shadowPosition = tile.AverageY;
                            if (tile.FloatingGroundY != null)
                            {
                                shadowPosition = tile.FloatingGroundY.Value;
                            }

                            var diff = d.Position.Y - shadowPosition;
                            float targetDiff = 0.5f;
                            if (diff < targetDiff)
                            {
                                /// iF too low for size scaling increase
                                scale *= 1f;
                            }
                            else
                            {
                                scale *= diff * 0.25f + 1f;
                            }
                            /// ##If not under water, shoot fake shadow
                            if (!(player.CurrentSector != null && player.CurrentSector.HasWater && level.Water.WaterHeightY > tile.AverageY))
                            {
                                // The check above drops shadows when the player's sector has water
                                // higher than the tile. This check also drops vertically moving
                                // enemies whose top (Y plus radius) is below the ground.
                                if (!(d.MoveAllowed.Y && (d.BoundingSphereRadiusReal + d.Position.Y) < shadowPosition))
                                {
                                    /// Use lighter shadow for flying enemies when no enemy is below.
                                    var shadowPos = new Vector3(d.Position.X, shadowPosition, d.Position.Z);

                                    // Vertically moving enemies fade with height. A gap of 4 gives
                                    // a reducer of (1 - 1/4) × 0.25 = 0.1875 and a transparency of
                                    // 0.3 - 0.1875 = 0.1125. The reducer stays below 0.25, so the
                                    // transparency stays above 0.05.
                                    if (d.MoveAllowed.Y)
                                    {
                                        // Clamping the gap to 1.01 also covers zero and negative
                                        // gaps, keeping 1/diff below 1. The reducer then stays
                                        // small and positive, about 0.0025.
                                        if (diff <= 1)
                                        {
                                            diff = 1.01f;
                                        }
                                        var alphaReducer = (1f - 1f / diff) * 0.25f;
                                        _fakeShadowListTemp.Add(new FakeShadowSingle(scale, DarkerShadows - alphaReducer, shadowPos));
                                    }
                                    else
                                    {
                                        // Enemies without vertical movement use the fixed 0.13
                                        // transparency.
                                        _fakeShadowListTemp.Add(new FakeShadowSingle(scale, LighterShadows, shadowPos));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Publishes the list built by Update as a new array. Draw keeps that array while the next
        /// Update clears and refills the list.
        /// </summary>
        internal void PostUpdateNonSync()
        {
            if (_fakeShadowListTemp != null)
            {
                _fakeShadows = new FakeShadowSingle[_fakeShadowListTemp.Count];
                _fakeShadowListTemp.CopyTo(_fakeShadows);
            }
        }
        #endregion
    }
}
