/*
 * Keeps one billboard life bar for each enemy doodad listed in GameLogic.DoodIndexes that has more
 * than one maximum health point, and draws these bars with the effect's cylindrical billboard
 * technique. The bars live in a pool that only grows. Each update pass deactivates bars whose
 * doodad has left DoodIndexes or has zero health, then binds inactive or new elements to enemies
 * that have no bar yet. Update moves and uploads in one step. The split path runs UpdateVertices,
 * then PostUpdateNonSync to snapshot the bars it collected, and then UpdateBuffers and Draw on
 * that snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.EnemyLifeBar
{
    public class EnemyLifeBarSystem : IParticles2D, IDisposable
    {
        #region Fields

        private EffectParameter _worldParameter;
        private EffectParameter _viewParameter;
        private EffectParameter _projectionParameter;
        private EffectParameter _cameraPositionParameter;
        private EffectParameter _allowedRotationDirectionParameter;
        private EffectParameter _scaleParameter;
        private EffectParameter _billboardTextureParameter;
        private EffectParameter _fogColorParameter;
        private EffectParameter _fogNearParameter;
        private EffectParameter _fogFarParameter;
        private EffectTechnique _billboardTechnique;
        /// <summary>
        /// This is the snapshot array that Draw and UpdateBuffers iterate. It is replaced as a
        /// whole by PostUpdateNonSync, so clearing the temp list afterwards does not change what is
        /// drawn.
        /// </summary>
        private EnemyLifeBarElement[] _enemyLifebarElementBuffered;
        private List<EnemyLifeBarElement> _enemyLifebarElementBufferedTemp = new List<EnemyLifeBarElement>();
        private readonly List<EnemyLifeBarElement> _enemyLifeBarElements;
        private readonly List<int> _enemyLifeBarParticlesIndexesToDraw;
        private readonly Camera _camera;
        private readonly Effect _billboardEffect;
        private readonly GraphicsDevice _device;
        private readonly Dictionary<EnemyLifeBarKind, Texture2D> _particleTexturesDictionary;
        private readonly Level _level;
        /// <summary>
        /// Each of UpdateVertices and UpdateBuffers does nothing while the other's flag is set.
        /// </summary>
        bool _isUpdatingVertices;
        bool _isUpdatingBuffers;
        /// <summary>
        /// Two triangles cover the four-vertex quad through the shared index buffer.
        /// </summary>
        private const int NoTriangles = 2;
        private const float Scale = 0.2f;

        #endregion

        #region Constructors

        public EnemyLifeBarSystem(Camera camera, Effect effect, GraphicsDevice device, Dictionary<EnemyLifeBarKind, Texture2D> dic, Level level)
        {
            _camera = camera;
            _billboardEffect = effect;
            _particleTexturesDictionary = dic;
            _device = device;
            _level = level;
            _enemyLifeBarElements = new List<EnemyLifeBarElement>();
            InitEffectParameters();
            _enemyLifeBarParticlesIndexesToDraw = new List<int>();
        }

        #endregion

        #region Public

        public void Dispose()
        {
            if (_enemyLifeBarElements != null)
                foreach (var enemyLifeBarElement in _enemyLifeBarElements)
                {
                    enemyLifeBarElement.VertexBuffer.Dispose();
                }
            
            if(_enemyLifebarElementBufferedTemp!=null)
                foreach (var enemyLifeBarElementBuffered in _enemyLifebarElementBufferedTemp)
                {
                    enemyLifeBarElementBuffered.VertexBuffer.Dispose();
                }
        }

        private void InitEffectParameters()
        {
            _worldParameter = _billboardEffect.Parameters["xWorld"];
            _viewParameter = _billboardEffect.Parameters["xView"];
            _projectionParameter = _billboardEffect.Parameters["xProjection"];
            _cameraPositionParameter = _billboardEffect.Parameters["xCamPos"];
            _allowedRotationDirectionParameter = _billboardEffect.Parameters["xAllowedRotDir"];
            _scaleParameter = _billboardEffect.Parameters["scale"];
            _billboardTextureParameter = _billboardEffect.Parameters["xBillboardTexture"];
            _fogColorParameter = _billboardEffect.Parameters["FogColor"];
            _fogNearParameter = _billboardEffect.Parameters["FogNear"];
            _fogFarParameter = _billboardEffect.Parameters["FogFar"];
            _billboardTechnique = _billboardEffect.Techniques["CylBillboard"];
        }

        public void Draw(GameTime gameTime)
        {
            bool barDrawn = false;
            _billboardEffect.CurrentTechnique = _billboardTechnique;
            if (_enemyLifebarElementBuffered != null)
            {
                foreach (EnemyLifeBarElement particle in _enemyLifebarElementBuffered)
                {
                    // Device states and the per-frame shader parameters are set only before the
                    // first bar; later bars change just the texture.
                    if (!barDrawn)
                    {
                        _device.BlendState = BlendState.AlphaBlend;
                        _device.DepthStencilState = DepthStencilState.Default;
                        _device.RasterizerState = RasterizerState.CullNone;
                        _device.SamplerStates[0] = SamplerState.LinearClamp;
                        _worldParameter.SetValue(Matrix.Identity);
                        _viewParameter.SetValue(_camera.ViewMatrix);
                        _projectionParameter.SetValue(_camera.ProjectionMatrix);
                        _cameraPositionParameter.SetValue(_camera.CameraPosition);
                        _allowedRotationDirectionParameter.SetValue(Vector3.Backward);
                        _scaleParameter.SetValue(Scale);
                        _fogColorParameter.SetValue(_level.FogColor.Value);
                        _fogNearParameter.SetValue(_level.FogNear);
                        _fogFarParameter.SetValue(_level.FogFar);
                    }


                    // The texture is chosen from the bar's health bucket; a kind missing from the
                    // dictionary throws KeyNotFoundException.
                    _billboardTextureParameter.SetValue(_particleTexturesDictionary[particle.LifeBarKind]);

                    foreach (EffectPass pass in _billboardEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        _device.SetVertexBuffer(particle.VertexBuffer);
                        _device.Indices = Settings.Instance.IndexBuffer; 
                        _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, NoTriangles);
                    }

                    barDrawn = true;
                }

                // Blend state is set back to opaque once the last bar has been drawn.
                if (barDrawn)
                {
                    _device.BlendState = BlendState.Opaque;
                }
            }
        }


        public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            // The list of draw indexes is rebuilt from scratch on every pass and ends up holding
            // the pool positions of active bars.
            _enemyLifeBarParticlesIndexesToDraw.Clear();


            foreach (EnemyLifeBarElement enemyLifeBarElement in _enemyLifeBarElements)
            {
                // A bar whose enemy has left DoodIndexes is marked inactive, which frees it for
                // reuse by PrepareEnemyLifeBars later in this same pass.
                if (!gameLogic.DoodIndexes.Contains(enemyLifeBarElement.DoodadIndexReference))
                {
                    enemyLifeBarElement.IsActive = false;
                    continue;
                }

                Doodad doodad = _level.Doodads[enemyLifeBarElement.DoodadIndexReference];
                if (doodad.EnemyLogics.CurrentHealthPoints == 0)
                {
                    enemyLifeBarElement.IsActive = false;
                    continue;
                }

                EnemyLifeBarKind kind = SetProperLifeBar(doodad.EnemyLogics.CurrentHealthPoints,
                    doodad.EnemyLogics.MaxHealthPoints);
                enemyLifeBarElement.LifeBarKind = kind;
                // This moves the quad onto the enemy and uploads it at once, so this path needs no
                // separate buffer step.
                enemyLifeBarElement.UpdatePosition(doodad.Position, _level.Doodads[enemyLifeBarElement.DoodadIndexReference]);
                enemyLifeBarElement.IsActive = true;
            }

            // Reuse runs after the deactivation loop, so a bar freed this pass can be handed to a
            // newly seen enemy right away. A reused bar keeps its old vertices until the next pass
            // moves it.
            PrepareEnemyLifeBars(gameLogic);

            int index = 0;
            foreach (EnemyLifeBarElement enemyLifeBarElement in _enemyLifeBarElements)
            {
                if (enemyLifeBarElement.IsActive)
                {
                    _enemyLifeBarParticlesIndexesToDraw.Add(index);
                }

                index++;
            }
        }

        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            // Only bars that pass both checks go into the temp list, which PostUpdateNonSync later
            // turns into the drawn snapshot. Bars created by PrepareEnemyLifeBars in this call
            // join the snapshot only on a later call.
            if (!_isUpdatingBuffers)
            {
                _enemyLifebarElementBufferedTemp.Clear();
                _isUpdatingVertices = true;
                _enemyLifeBarParticlesIndexesToDraw.Clear();

                foreach (EnemyLifeBarElement enemyLifeBarElement in _enemyLifeBarElements)
                {
                    if (!gameLogic.DoodIndexes.Contains(enemyLifeBarElement.DoodadIndexReference))
                    {
                        enemyLifeBarElement.IsActive = false;
                        continue;
                    }

                    Doodad doodad = _level.Doodads[enemyLifeBarElement.DoodadIndexReference];
                    if (doodad.EnemyLogics.CurrentHealthPoints == 0)
                    {
                        enemyLifeBarElement.IsActive = false;
                        continue;
                    }

                    EnemyLifeBarKind kind = SetProperLifeBar(doodad.EnemyLogics.CurrentHealthPoints,
                        doodad.EnemyLogics.MaxHealthPoints);
                    enemyLifeBarElement.LifeBarKind = kind;
                    // This writes only the vertex array; the upload happens in UpdateBuffers.
                    enemyLifeBarElement.UpdateVertices(doodad.Position);
                    enemyLifeBarElement.IsActive = true;
                    _enemyLifebarElementBufferedTemp.Add(enemyLifeBarElement);
                }

                PrepareEnemyLifeBars(gameLogic);

                int index = 0;
                foreach (EnemyLifeBarElement enemyLifeBarElement in _enemyLifeBarElements)
                {
                    if (enemyLifeBarElement.IsActive)
                    {
                        _enemyLifeBarParticlesIndexesToDraw.Add(index);
                    }

                    index++;
                }

                _isUpdatingVertices = false;
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            if (!_isUpdatingVertices)
            {
                _isUpdatingBuffers = true;

                // This uploads each snapshot bar's array as last written by UpdateVertices.
                if (_enemyLifebarElementBuffered != null)
                    foreach (EnemyLifeBarElement particleBuffer in _enemyLifebarElementBuffered)
                    {
                        if (particleBuffer != null)
                        {
                            particleBuffer.UpdateBuffer();
                        }
                    }

                _isUpdatingBuffers = false;
            }
        }

        /// <summary>
        /// The inactive elements are collected once, before any binding, so each one is handed out
        /// at most once per call.
        /// </summary>
        private void PrepareEnemyLifeBars(GameLogic gameLogic)
        {
            EnemyLifeBarElement[] unusedEnemyLifeBarElements =
                _enemyLifeBarElements.Where(d => !d.IsActive).ToArray();
            int unusedEnemyLifeBarElementsCount = unusedEnemyLifeBarElements.Count();

            Doodad doodad = null;
            foreach (int doodIndex in gameLogic.DoodIndexes)
            {
                if (_level.Doodads[doodIndex].IsEnemy && _level.Doodads[doodIndex].EnemyLogics.MaxHealthPoints > 1)
                {
                    doodad = _level.Doodads[doodIndex];
                    // The spawned flag keeps an enemy from getting a second bar on later passes
                    // while it stays true.
                    if (!doodad.EnemyLogics.IsLifeBarSpawned)
                    {
                        doodad.EnemyLogics.IsLifeBarSpawned = true;
                        EnemyLifeBarKind kind = SetProperLifeBar(doodad.EnemyLogics.CurrentHealthPoints,
                            doodad.EnemyLogics.MaxHealthPoints);
                        if (unusedEnemyLifeBarElementsCount > 0)
                        {
                            // The pool is consumed from the front: with 3 unused elements the
                            // indexes used are 3-3=0, then 1, then 2.
                            unusedEnemyLifeBarElements[unusedEnemyLifeBarElements.Length - unusedEnemyLifeBarElementsCount].SetActive(kind, doodIndex, doodad);
                            unusedEnemyLifeBarElementsCount--;
                        }
                        else
                        {
                            Vector3 position =
                                doodad.Position;
                    
                            // A new element starts at the enemy's position, and SetActive then
                            // stores the enemy's index, which the constructor does not set.
                            _enemyLifeBarElements.Add(new EnemyLifeBarElement(position, _device, kind, doodad));
                            _enemyLifeBarElements.Last().SetActive(kind, doodIndex, doodad);
                        }
                    }
                }
            }
        }

        private EnemyLifeBarKind SetProperLifeBar(int currentHealthPoints, int maxHealthPoints)
        {
            // The health ratio picks a fifth-sized bucket with upper bounds included: 3/10 = 0.3
            // gives Percentage40 and 2/10 = 0.2 gives Percentage20. A ratio of zero or below, and
            // NaN from 0/0, match no range and fall through to Percentage100.
            double percentageLife = (double)currentHealthPoints / (double)maxHealthPoints;

            if (percentageLife > 0 && percentageLife <= 0.2)
            {
                return EnemyLifeBarKind.Percentage20;
            }

            if (percentageLife > 0.2 && percentageLife <= 0.4)
            {
                return EnemyLifeBarKind.Percentage40;
            }

            if (percentageLife > 0.4 && percentageLife <= 0.6)
            {
                return EnemyLifeBarKind.Percentage60;
            }

            if (percentageLife > 0.6 && percentageLife <= 0.8)
            {
                return EnemyLifeBarKind.Percentage80;
            }

            if (percentageLife > 0.8)
            {
                return EnemyLifeBarKind.Percentage100;
            }

            return EnemyLifeBarKind.Percentage100;
        }


        /// <summary>
        /// This disposes every pooled buffer and empties the pool, so bars are built again from
        /// scratch by the next preparation pass.
        /// </summary>
        public void ResetAfterPlayerRespawn()
        {
            foreach (var enemyLifeBarElement in _enemyLifeBarElements)
            {
                enemyLifeBarElement.VertexBuffer.Dispose();
            }
            _enemyLifeBarElements.Clear();
        }

        #endregion Public

        internal void PostUpdateNonSync()
        {
            if (_enemyLifebarElementBufferedTemp != null)
            {
                // The copy is a fresh array sized to the temp list, e.g. 4 collected bars give a
                // 4-element snapshot.
                _enemyLifebarElementBuffered = new EnemyLifeBarElement[_enemyLifebarElementBufferedTemp.Count()];
                _enemyLifebarElementBufferedTemp.CopyTo(_enemyLifebarElementBuffered);
            }
        }

        public string GetName()
        {
            // This returns the runtime type's name, so a derived type reports its own name.
            return GetType().Name;
        }
    }
}
