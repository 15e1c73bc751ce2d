/*
 * Runs the burst of eight particles shown around the boss. The constructor builds one element per
 * fixed offset and registers the system on the boss controller, and Respawn restarts every element
 * from the boss's position. Each update steps the active elements, and the whole system stops as
 * soon as any one element reaches its target. Update uploads in place, while UpdateVertices stores
 * a deferred query that UpdateBuffers uploads later.
 */
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MideRo.Graphics._2d.BossTeleport
{
    class BossTeleportSystem : IDisposable, IParticles2D
    {
        bool _lastUpdated;
        private readonly System.Collections.Generic.List<BossTeleportElement> _bossElements;
        private readonly BossTeleportInstanced _bossElementsInstanced;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly GraphicsDevice _device;
        private readonly MideRo.World.Level _level;
        private bool _isActive;
        private bool _updateBuffer;
        private IEnumerable<IParticlesElement> _bossTeleportElementsBuffer = new List<IParticlesElement>();

        public string GetName() => this.GetType().Name;

        public BossTeleportSystem(Camera camera, Effect effect, GraphicsDevice device, Texture2D tex, MideRo.World.Level level)
        {
            _camera = camera;
            _device = device;
            _random = new Random();
            _level = level;
            _lastUpdated = true;
            _bossElements = new List<BossTeleportElement>();
            this._bossElementsInstanced = new BossTeleportInstanced(effect, device, tex);
            // The renderer's visibility is later overwritten by UpdateFromElements, based on
            // whether any element is active.
            this._bossElementsInstanced.IsActive = true;
            PrepareSystem();
            // Publishes this instance through the controller singleton's BossTeleportSystem
            // property.
            MideRo.Logics.Boss.BossController.Instance.BossTeleportSystem = this;
        }

        public void Respawn(Vector3 bossPosition)
        {
            _isActive = true;
            foreach(var elem in _bossElements)
            {
                elem.Respawn(bossPosition);
            }
        }

        public void Dispose()
        {
            _bossElementsInstanced.Dispose();
        }

        public void Draw(GameTime gameTime)
        {
            if (_isActive && _bossElementsInstanced.GetPolyCount() > 0)
            {
                _bossElementsInstanced.Draw(gameTime, _camera, _level);
            }
        }

        public void Update(MideRo.Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (_isActive && _lastUpdated)
            {
                // Uploaded before stepping, so the drawn frame shows positions from the previous
                // step.
                _bossElementsInstanced.UpdateFromElements(_bossElements.Where(x => x.IsActive));
                var timeDiff = (float)gameTime.ElapsedGameTime.TotalSeconds;
                foreach (var elem in _bossElements)
                {
                    if (elem.IsActive)
                    {
                        elem.Update(timeDiff);
                    }
                }
                // All rather than Any: the system stops once a single element has deactivated, and
                // Draw stops with it.
                _isActive = _bossElements.All(x => x.IsActive);
            }

            if (Settings.AreLowQualityParticlesEnabled)
            {
                _lastUpdated = !_lastUpdated;
            }
            else
            {
                _lastUpdated = true;
            }
        }

        public void UpdateVertices(MideRo.Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (_isActive && _lastUpdated)
            {
                // The deferred query is read only in UpdateBuffers, after the steps below, so this
                // path uploads post-step positions and activity.
                _bossTeleportElementsBuffer = _bossElements.Where(x => x.IsActive);
                _updateBuffer = true;
                var timeDiff = (float)gameTime.ElapsedGameTime.TotalSeconds;
                foreach (var elem in _bossElements)
                {
                    if (elem.IsActive)
                    {
                        elem.Update(timeDiff);
                    }
                }
                _isActive = _bossElements.All(x => x.IsActive);
            }

            if (Settings.AreLowQualityParticlesEnabled)
            {
                _lastUpdated = !_lastUpdated;
            }
            else
            {
                _lastUpdated = true;
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            // Does not check _isActive, so the batch recorded on the stopping frame is still
            // uploaded.
            if (_updateBuffer)
            {
                if (_bossTeleportElementsBuffer != null)
                {
                    _bossElementsInstanced.UpdateFromElements(_bossTeleportElementsBuffer);
                }
                _updateBuffer = false;
            }
        }


        private void PrepareSystem()
        {
            // Doodad index handed to each element as its boss id.
            int BossTeleportrFinalTow = _level.Boss.GetBossModelIndex();
            List<Vector3> drawIndices = new List<Vector3>();
            // Each vector is an XZ offset around the boss; the elements ignore its Y.
            drawIndices.Add(new Vector3(0.05f, 0, -0.66f));
            drawIndices.Add(new Vector3(-0.65f, 0, -0.16f)); 
            drawIndices.Add(new Vector3(0.05f, 0, 0.66f));
            drawIndices.Add(new Vector3(0.55f, 0, -0.16f));
            drawIndices.Add(new Vector3(-0.35f, 0f, -0.46f));
            drawIndices.Add(new Vector3(-0.35f, 0, 0.44f));
            drawIndices.Add(new Vector3(0.35f, 0, 0.44f));
            drawIndices.Add(new Vector3(0.35f, 0, -0.46f));

            foreach(var drawIndice in drawIndices)
            {
                _bossElements.Add(new BossTeleportElement(BossTeleportrFinalTow, _level, drawIndice, _random));
            }
        }
    }
}
