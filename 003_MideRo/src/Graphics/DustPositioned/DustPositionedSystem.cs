/*
 * Manages dust particles belonging to the dust aggregations placed in a level, with one instanced
 * renderer per dust kind taken from the texture dictionary. Each simulated call gives five
 * particles to every visible aggregation not yet active, then moves only the particles whose
 * parent aggregation is visible. Like the crystal system, it offers a one-step Update and a split
 * UpdateVertices/UpdateBuffers pair linked by a waiting flag. Only UpdateBuffers pushes particles
 * to the renderers.
 */
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics.Abstract;
using MideRo.Logics;

namespace MideRo.Graphics.DustPositioned
{
    public class DustPositionedSystem : IDisposable, IParticles2D
    {
        /// <summary>
        /// Whether the next call simulates; it alternates in low-quality mode.
        /// </summary>
        private bool _lastUpdated;
        private readonly List<DustPositionedElement> _dustPositionedElements;
        /// <summary>
        /// Filled by UpdateVertices with the particles moved on that call.
        /// </summary>
        private readonly List<DustPositionedElement> _dustPositionedElementsToUpdate;
        private Dictionary<DustPositionedKind, DustPositionedInstanced> _dustPositionedParticlesInstanced;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly Effect _billboardEffect;
        private readonly GraphicsDevice _device;
        private readonly Level _level;
        private Dictionary<DustPositionedKind, Texture2D> _dustTextures;
        /// <summary>
        /// Set by UpdateVertices and cleared by UpdateBuffers; it blocks UpdateVertices in between.
        /// </summary>
        private bool _waitingForBufferUpdate;
        private const int NoTriangles = 2;
        public string GetName()
        {
            return this.GetType().Name;
        }

        public DustPositionedSystem(Camera camera, Effect effect, GraphicsDevice device, Dictionary<DustPositionedKind, Texture2D> dustTextures, Player.Player player, Level level)
        {
            this._camera = camera;
            this._billboardEffect = effect;
            this._device = device;
            this._random = new Random();
            this._dustTextures = dustTextures;
            this._level = level;
            _dustPositionedElements = new List<DustPositionedElement>();
            _dustPositionedElementsToUpdate = new List<DustPositionedElement>();
            _dustPositionedParticlesInstanced = new Dictionary<DustPositionedKind, DustPositionedInstanced>();
            // One renderer per texture entry, keyed by the same kind, so a kind is drawn only if
            // the dictionary holds a texture for it.
            foreach (var item in _dustTextures)
            {
                _dustPositionedParticlesInstanced.Add(item.Key, new DustPositionedInstanced(effect, device, item.Value));
            }
        }

        public void Dispose()
        {
            // Each element owns a vertex buffer, which is released here before the renderers.
            foreach (var dustPositionedElement in _dustPositionedElements)
            {
                dustPositionedElement.VertexBuffer.Dispose();
            }
            foreach (var item in _dustPositionedParticlesInstanced)
            {
                item.Value.Dispose();
            }
        }

        public void Draw(GameTime gameTime)
        {
            foreach (var item in _dustPositionedParticlesInstanced)
            {
                item.Value.Draw(gameTime, this._camera, this._level);
            }
        }

        public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            // && binds before ||, so this runs when the player is in a sector with positioned
            // dust, or in no sector at all.
            if (player.CurrentSector != null && player.CurrentSector.HasDustPositioned || player.CurrentSector == null)
            {
                if (_lastUpdated)
                {
                    float amount = (float)gameTime.ElapsedGameTime.TotalSeconds;
                    // Runs on every simulated call, not only when visibility changes; aggregations
                    // already marked active are skipped.
                    PrepareItemParticles(_level);
                    foreach (var element in _dustPositionedElements)
                    {
                        // Particles of aggregations not in the draw list stay where they are.
                        if (Drawings.DustPositionedAggregationToDraw.Contains(element.ParentAggregationId))
                        {
                            element.Update(amount);
                        }
                    }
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
        }

        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (player.CurrentSector != null && player.CurrentSector.HasDustPositioned || player.CurrentSector == null)
            {
                if (!_waitingForBufferUpdate)
                {
                    if (_lastUpdated)
                    {
                        float amount = (float)gameTime.ElapsedGameTime.TotalSeconds;
                        PrepareItemParticles(_level);
                        _dustPositionedElementsToUpdate.Clear();
                        foreach (var element in _dustPositionedElements)
                        {
                            if (Drawings.DustPositionedAggregationToDraw.Contains(element.ParentAggregationId))
                            {
                                element.Update(amount);
                                _dustPositionedElementsToUpdate.Add(element);
                            }
                        }
                    }
                    if (Settings.AreLowQualityParticlesEnabled)
                    {
                        _lastUpdated = !_lastUpdated;
                    }
                    else
                    {
                        _lastUpdated = true;
                    }
                    _waitingForBufferUpdate = true;
                }
            }
        }

        /// <summary>
        /// Gives each visible aggregation five particles the first time it is seen, reusing
        /// inactive elements before allocating new ones.
        /// </summary>
        public void PrepareItemParticles(Level level)
        {
            var pooledElements = _dustPositionedElements.Where(d => !d.IsActive).ToArray();
            // Length - count walks the snapshot from index 0 upward as pooled elements are handed
            // out.
            int count = pooledElements.Count();

            int maxNoParticles = 5;

            DustPositionedAggregation dustPositionedAggregation = null;
            foreach (int itemIndex in Drawings.DustPositionedAggregationToDraw)
            {
                // Find returns null when no aggregation has this id, so every id in the draw list
                // must exist in the level's list.
                dustPositionedAggregation = level.DustPositionedAggregations.Find(p => p.Id == itemIndex);
                if (!dustPositionedAggregation.IsActive)
                {
                    for (int i = 0; i < maxNoParticles; i++)
                    {
                        if (count > 0)
                        {
                            var pooledElement = pooledElements[pooledElements.Length - count];
                            pooledElement.SetActive(dustPositionedAggregation.Position, dustPositionedAggregation.Kind);
                            // SetActive does not take the parent id, so it is assigned separately
                            // to tie the reused element to its new aggregation.
                            pooledElement.ParentAggregationId = itemIndex;
                            count--;
                        }
                        else
                        {
                            _dustPositionedElements.Add(new DustPositionedElement(dustPositionedAggregation.Position, _device, _random, dustPositionedAggregation.Kind, itemIndex));
                        }
                    }
                    // Marked after spawning so the aggregation is not given particles again on
                    // later calls.
                    dustPositionedAggregation.IsActive = true;
                }
            }
        }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            if (_waitingForBufferUpdate)
            {
                // Every element is uploaded, grouped by kind, not only those moved on the last
                // call.
                var elements = _dustPositionedElements.ToArray();
                foreach (var foliageInstanced in _dustPositionedParticlesInstanced)
                {
                    foliageInstanced.Value.UpdateFromElements(elements.Where(s => s.DustPositionedKind == foliageInstanced.Key).ToList());
                }

                _waitingForBufferUpdate = false;
            }
        }
    }
}
