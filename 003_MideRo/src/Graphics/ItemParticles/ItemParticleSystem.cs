/*
 * Spawns, moves and draws the blue and red particles around diamond and life items on a level.
 * Elements live in one list that only grows, and inactive ones are reused when new items need
 * particles. Update moves, filters and uploads to the buffers in one call. Alternatively,
 * UpdateVertices prepares the filtered list and UpdateBuffers must follow to upload it, with the
 * _waitingForBufferUpdate flag keeping the two in order. Draw renders one instanced buffer per
 * particle kind.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics.Abstract;
using MideRo.Logics;
using MideRo.Player;
using MideRo.World;
using System.Linq;

namespace MideRo.Graphics.ItemParticles {
    public class ItemParticleSystem : IParticles2D {
        private readonly List<ItemParticleElement> _itemParticleElements;
        /// <summary>
        /// One buffer per particle kind, each drawn with its own texture from the same effect.
        /// </summary>
        private readonly Dictionary<ItemParticleKinds, ItemParticleInstanced> _itemParticlesInstanced;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly Effect _billboardEffect;
        private readonly Texture2D _itemParticleTextureRed;
        private readonly Texture2D _itemParticleTextureBlue;
        private readonly Player.Player _player;
        private readonly Level _level;
        /// <summary>
        /// Decides whether the next update call does any work; in low-quality mode it alternates,
        /// so work happens on every other call.
        /// </summary>
        private bool _lastUpdated = true;
        private List<ItemParticleElement> _itemParticleElementsToUpdate;
        /// <summary>
        /// Set when UpdateVertices has prepared a fresh list; while it is set, UpdateVertices does
        /// nothing until UpdateBuffers uploads the list and clears the flag.
        /// </summary>
        private bool _waitingForBufferUpdate;

        public string GetName() {
            return GetType().Name;
        }

        public ItemParticleSystem(Camera camera, Effect effect, GraphicsDevice device, Texture2D textureBlue, Texture2D textureRed, Player.Player player, Level level) {
            _camera = camera;
            _billboardEffect = effect;
            _itemParticleTextureBlue = textureBlue;
            _itemParticleTextureRed = textureRed;
            _random = new Random();
            _player = player;
            _level = level;
            _itemParticleElements = new List<ItemParticleElement>();
            _itemParticlesInstanced = new Dictionary<ItemParticleKinds, ItemParticleInstanced>();
            _itemParticlesInstanced.Add(ItemParticleKinds.DiamondBlueParticle, new ItemParticleInstanced(effect, device, _itemParticleTextureBlue));
            _itemParticlesInstanced.Add(ItemParticleKinds.LifeRedParticle, new ItemParticleInstanced(effect, device, _itemParticleTextureRed));
        }
        
        public void Dispose() {
            foreach (var itemParticleInstanced in _itemParticlesInstanced) {
                itemParticleInstanced.Value.Dispose();
            }
        }

        public void Draw(GameTime gameTime) {
            // A zero or negative per-item limit turns drawing off altogether.
            if (Settings.MaxItemParticlesPerItem > 0) {
                foreach (var itemParticleInstanced in _itemParticlesInstanced) {
                    itemParticleInstanced.Value.Draw(gameTime, _camera, _level);
                }
            }
        }

        public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic) {
            if (_lastUpdated) {
                var amount = (float)gameTime.ElapsedGameTime.TotalSeconds;
                PrepareItemParticles(_level);

                foreach (var element in _itemParticleElements) {
                    // Elements of collected or deactivated items are switched off so their slots
                    // can be reused; calling Update on an inactive element does nothing.
                    if (!element.Item.IsActive) {
                        element.IsActive = false;
                    }

                    if (!element.IsTooFar(_player)) {
                        element.Update(amount);
                    }
                }

                _itemParticleElementsToUpdate = _itemParticleElements.Where(s => s.IsActive && !s.IsTooFar(_player)).ToList();
                // At most 40 particles reach the buffers, taken in list order across both kinds,
                // so earlier list entries win.
                if (_itemParticleElementsToUpdate.Count > 40) {
                    _itemParticleElementsToUpdate = _itemParticleElementsToUpdate.Take(40).ToList();
                }

                foreach (var itemParticleInstanced in _itemParticlesInstanced) {
                    itemParticleInstanced.Value.UpdateFromElements(_itemParticleElementsToUpdate.Where(s =>
                        s.ItemParticleKind == itemParticleInstanced.Key).ToList());
                }
            }

            if (Settings.AreLowQualityParticlesEnabled) {
                // In low-quality mode the flag is flipped so the next call skips all work.
                _lastUpdated = !_lastUpdated;
                return;
            }

            _lastUpdated = true;
        }

        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic) {
            // While a prepared list is waiting for UpdateBuffers, the call returns at once without
            // toggling _lastUpdated.
            if (!_waitingForBufferUpdate) {
                if (_lastUpdated) {
                    var amount = (float)gameTime.ElapsedGameTime.TotalSeconds;
                    PrepareItemParticles(_level);

                    foreach (var element in _itemParticleElements) {
                        if (!element.Item.IsActive) {
                            element.IsActive = false;
                        }

                        if (!element.IsTooFar(_player)) {
                            element.Update(amount);
                        }
                    }

                    _itemParticleElementsToUpdate = _itemParticleElements.Where(s => s.IsActive && !s.IsTooFar(_player))
                        .ToList();
                    if (_itemParticleElementsToUpdate.Count > 40) {
                        _itemParticleElementsToUpdate = _itemParticleElementsToUpdate.Take(40).ToList();
                    }

                    _waitingForBufferUpdate = true;
                }

                if (Settings.AreLowQualityParticlesEnabled) {
                    _lastUpdated = !_lastUpdated;
                    return;
                }

                _lastUpdated = true;
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic) {
            if (_itemParticleElementsToUpdate != null && _waitingForBufferUpdate) {
                foreach (var itemParticleInstanced in _itemParticlesInstanced) {
                    var itemParticlesInstanced = _itemParticleElementsToUpdate.Where(s =>
                        s.ItemParticleKind == itemParticleInstanced.Key);
                    // A kind with no elements this frame gets an empty buffer.
                    if (itemParticlesInstanced != null) {
                        itemParticleInstanced.Value.UpdateFromElements(itemParticlesInstanced.ToList());
                    }
                }

                _waitingForBufferUpdate = false;
            }
        }

        private void PrepareItemParticles(Level level) {
            // Inactive elements are collected up front and handed out in order before any new
            // element is allocated.
            var disabled = _itemParticleElements.Where(d => !d.IsActive).ToArray();
            var disabledCount = disabled.Count();
            // Each item gets at least 5 particles. With a limit above 5, the count is random in
            // [5, limit), so a limit of 8 gives 5, 6 or 7.
            var minimalParticles = 5;
            if (Settings.MaxItemParticlesPerItem > minimalParticles) {
                minimalParticles = _random.Next(minimalParticles, Settings.MaxItemParticlesPerItem);
            }
            
            Item item = null;
            foreach (var i in Drawings.ItemsCratesToDraw) {
                // Indices past the end of ItemsCrates are skipped, and so are crates that are not
                // items.
                if (level.ItemsCrates.Count > i && level.ItemsCrates[i] is Item) {
                    item = level.ItemsCrates[i] as Item;
                    // AreParticlesSpawned makes each item spawn its particles only once; it is set
                    // before the loop and is not cleared in this class.
                    if (item.IsActive && !item.AreParticlesSpawned && CanHaveParticles(item.ItemKind)) {
                        item.AreParticlesSpawned = true;
                        for (int j = 0; j < minimalParticles; j++) {
                            ItemParticleKinds particleKinds;
                            // Any item kind other than diamond gets red life particles.
                            if (item.ItemKind == ItemKind.diamond) {
                                particleKinds = ItemParticleKinds.DiamondBlueParticle;
                            } else {
                                particleKinds = ItemParticleKinds.LifeRedParticle;
                            }

                            if (disabledCount > 0) {
                                // Length - count walks the disabled array from index 0 upwards,
                                // and the count carries across items. With 3 disabled and 5
                                // needed, elements 0, 1 and 2 are reused and 2 new ones are added.
                                disabled[disabled.Length - disabledCount].SetActive(item.Position, item, particleKinds);
                                disabledCount--;
                            } else {
                                _itemParticleElements.Add(new ItemParticleElement(item.Position, _random, particleKinds, item));
                            }
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Special jump and special speed items get no particles; every other kind does.
        /// </summary>
        private bool CanHaveParticles(ItemKind itemKind) {
            switch (itemKind) {
                case ItemKind.special_jump:
                case ItemKind.special_speed:
                    return false;
                default:
                    return true;
            }
        }
    }
}
