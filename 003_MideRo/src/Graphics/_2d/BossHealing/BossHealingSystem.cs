/*
 * Runs the boss-healing effect while the boss's CurrentState equals 21. On first entry it creates
 * eleven particle elements for each of three healers and staggers their start times. On each
 * update it steps them and drops those whose healer the boss controller reports inactive. Update
 * steps and uploads to the GPU in one call, while UpdateVertices followed by UpdateBuffers splits
 * the work: the first stores a deferred query over active elements and the second uploads it.
 * Leaving state 21 hides the renderer and reactivates every element once, without resetting
 * positions.
 */
using MideRo.Graphics.Abstract;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MideRo.Graphics._2d.BossHealing
{
    public class BossHealingSystem : IDisposable, IParticles2D
    {
        /// <summary>
        /// With low-quality particles on, this flips every call so elements step only on alternate
        /// calls; the skipped call's elapsed time is not carried over.
        /// </summary>
        bool _lastUpdated;
        /// <summary>
        /// PrepareSystem runs only on the first entry into state 21; later entries reuse the same
        /// elements and start times.
        /// </summary>
        private bool _firstStart = true;
        private readonly System.Collections.Generic.List<BossHealingElement> _bossHealingElements;
        private readonly BossHealingInstanced _bossHealingInstanced;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly GraphicsDevice _device;
        private readonly MideRo.World.Level _level;
        /// <summary>
        /// Makes the reset on leaving state 21 run once per exit.
        /// </summary>
        private bool _resetElements;
        private bool _updateBuffered;

        /// <summary>
        /// Holds the deferred Where query from UpdateVertices. It is evaluated only when
        /// UpdateBuffers uploads it, so it reflects IsActive values at that moment.
        /// </summary>
        private IEnumerable<IParticlesElement> _bossHealingSystemBuffered = new List<IParticlesElement>();

        public BossHealingSystem(Camera camera, Effect effect, GraphicsDevice device, Texture2D healingTexture, MideRo.World.Level level)
        {
            _camera = camera;
            _device = device;
            _random = new Random();
            _level = level;
            _lastUpdated = true;
            _bossHealingElements = new List<BossHealingElement>();
            this._bossHealingInstanced = new BossHealingInstanced(effect, device, healingTexture);
        }

        public string GetName() => this.GetType().Name;

        public void Dispose()
        {
            _bossHealingInstanced.Dispose();
        }

        public void Draw(GameTime gameTime)
        {
            if (_level.Boss.CurrentState == 21 && _bossHealingInstanced.GetPolyCount() > 0)
            {
                _bossHealingInstanced.Draw(gameTime, _camera, _level);
            }
        }

        public void Update(MideRo.Player.Player player, GameTime gameTime, MideRo.Logics.GameLogic gameLogic)
        {
            if (_level.Boss.CurrentState == 21)
            {
                _bossHealingInstanced.IsActive = true;
                if (_firstStart)
                {
                    PrepareSystem();
                    // PrepareSystem adds elements grouped by healer id, so the offset restarts per
                    // healer: each healer's 11 elements start at 0, 500, ..., 5000 ms from now.
                    var timeOffset = 0;
                    var currentHealerId = -1;
                    foreach (var elem in _bossHealingElements)
                    {
                        if (elem.HealerId != currentHealerId)
                        {
                            timeOffset = 0;
                            currentHealerId = elem.HealerId;
                        }
                        elem.StartTime = DateTime.Now.AddMilliseconds(500 * timeOffset);
                        elem.IsActive = true;
                        timeOffset++;
                    }
                    _firstStart = false;
                }

                if (_lastUpdated)
                {
                    var timeDiff = (float)gameTime.ElapsedGameTime.TotalSeconds;
                    foreach (var elem in _bossHealingElements)
                    {
                        if (elem.IsActive)
                        {
                            // An element that has not started yet stays active and is still drawn,
                            // sitting at its start point.
                            if (DateTime.Now.CompareTo(elem.StartTime) > 0)
                            {
                                elem.Update(timeDiff);
                            }
                            // Once the controller reports the healer inactive, the element is
                            // skipped until state 21 is left and the reset reactivates it.
                            elem.IsActive = MideRo.Logics.Boss.BossController.Instance.IsHealerActive(elem.HealerId);
                        }
                    }
                    _bossHealingInstanced.UpdateFromElements(_bossHealingElements.Where(x => x.IsActive));
                }

                if (Settings.AreLowQualityParticlesEnabled)
                {
                    _lastUpdated = !_lastUpdated;
                }
                else
                {
                    _lastUpdated = true;
                }
                _resetElements = true;
            }
            else
            {
                if (_resetElements)
                {
                    _bossHealingInstanced.IsActive = false;
                    foreach (var elem in _bossHealingElements)
                    {
                        elem.IsActive = true;
                    }
                    _resetElements = false;
                }
            }
        }

        /// <summary>
        /// Steps elements the same way as Update but only records what to upload; UpdateBuffers
        /// must follow before the renderer sees the change.
        /// </summary>
        public void UpdateVertices(MideRo.Player.Player player, GameTime gameTime, MideRo.Logics.GameLogic gameLogic)
        {
            if (_level.Boss.CurrentState == 21)
            {
                _bossHealingInstanced.IsActive = true;
                if (_firstStart)
                {
                    PrepareSystem();
                    var timeOffset = 0;
                    var currentHealerId = -1;
                    foreach (var elem in _bossHealingElements)
                    {
                        if (elem.HealerId != currentHealerId)
                        {
                            timeOffset = 0;
                            currentHealerId = elem.HealerId;
                        }
                        elem.StartTime = DateTime.Now.AddMilliseconds(500 * timeOffset);
                        elem.IsActive = true;
                        timeOffset++;
                    }
                    _firstStart = false;
                }

                if (_lastUpdated)
                {
                    var timeDiff = (float)gameTime.ElapsedGameTime.TotalSeconds;
                    foreach (var elem in _bossHealingElements)
                    {
                        if (elem.IsActive)
                        {
                            if (DateTime.Now.CompareTo(elem.StartTime) > 0)
                            {
                                elem.Update(timeDiff);
                            }
                            elem.IsActive = MideRo.Logics.Boss.BossController.Instance.IsHealerActive(elem.HealerId);
                        }
                    }
                    _bossHealingSystemBuffered = _bossHealingElements.Where(x => x.IsActive);
                    _updateBuffered = true;
                }

                if (Settings.AreLowQualityParticlesEnabled)
                {
                    _lastUpdated = !_lastUpdated;
                }
                else
                {
                    _lastUpdated = true;
                }
                _resetElements = true;
            }
            else
            {
                if (_resetElements)
                {
                    _bossHealingInstanced.IsActive = false;
                    foreach (var elem in _bossHealingElements)
                    {
                        elem.IsActive = true;
                    }
                    _resetElements = false;
                }
            }
        }

        public void UpdateBuffers(GameTime gameTime, MideRo.Logics.GameLogic gameLogic)
        {
            // Also requires state 21, so a query stored just before leaving that state is not
            // uploaded.
            if (_updateBuffered && _level.Boss.CurrentState == 21)
            {
                if (_bossHealingSystemBuffered != null)
                {
                    _bossHealingInstanced.UpdateFromElements(_bossHealingSystemBuffered);
                }

                _updateBuffered = false;
            }
        }

        const int elementsPerStream = 10;
        private void PrepareSystem()
        {
            for (int i = 1; i <= 3; i++)
            {
                int summonLightsId = _level.Boss.GetSummonerModelIndex(i);
                int bossId = _level.Boss.GetBossModelIndex();
                // The loop runs from 0 to elementsPerStream inclusive, giving 11 elements per
                // healer and 33 in all, added in healer order 1, 2, 3.
                for (int r = 0; r <= elementsPerStream; r++)
                {
                    _bossHealingElements.Add(new BossHealingElement(summonLightsId, bossId, _level, _random, i));
                }
            }
        }
    }
}
