/*
 * Spawns, animates and uploads crystal particles for a level's crystal doodads, with separate blue
 * and red instanced renderers. The constructor scans the level once; if no doodad is a crystal,
 * all three update methods do nothing. Particles are spawned when the visible-doodad collection
 * changes, kept in one list, and returned to the pool by being marked inactive. Callers either use
 * Update, which simulates and uploads in one step, or pair UpdateVertices with UpdateBuffers,
 * where the first prepares a list and the second pushes it to the renderers.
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

namespace MideRo.Graphics.CrystalParticles
{
    public class CrystalParticleSystem : IDisposable, IParticles2D
    {
        /// <summary>
        /// Whether the next call simulates; in low-quality mode it alternates, so particles move
        /// and spawn on every other call only.
        /// </summary>
        private bool _lastUpdated;
        private readonly List<CrystalParticleElement> _crystalParticleElements;
        private readonly Dictionary<CrystalParticleKinds, CrystalParticleInstanced> _crystalParticlesInstanced;
        /// <summary>
        /// Hand-off list filled by UpdateVertices and consumed by UpdateBuffers.
        /// </summary>
        private List<CrystalParticleElement> _crystalParticleElementBuffer = new List<CrystalParticleElement>();
        /// <summary>
        /// The visible-doodad collection seen on the last simulated call; a different instance
        /// triggers a spawn pass.
        /// </summary>
        private List<int> _lastDoodadsToDraw;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly GraphicsDevice _device;
        private readonly Player.Player _player;
        private readonly Level _level;
        private readonly bool _levHasCrystals;
        /// <summary>
        /// Set by UpdateVertices and cleared by UpdateBuffers; while it is set, UpdateVertices does
        /// nothing, so a prepared list is not replaced before it is uploaded.
        /// </summary>
        private bool _waitingForBufferUpdate;
        public string GetName()
        {
            return this.GetType().Name;
        }

        public CrystalParticleSystem(Camera camera, Effect effect, GraphicsDevice device, Texture2D textureBlue, Texture2D textureRed, Player.Player player, Level level)
        {
            this._camera = camera;
            this._device = device;
            this._random = new Random();
            this._player = player;
            this._level = level;
            this._lastUpdated = true;
            this._levHasCrystals = false;
            // Only the existence of a crystal matters here, so the scan stops at the first one and
            // the colour result is ignored.
            foreach (Doodad d in this._level.Doodads)
            {
                bool isBlue = false;
                if (IsCrystal(d, out isBlue))
                {
                    this._levHasCrystals = true;
                    break;
                }
            }
            _crystalParticleElements = new List<CrystalParticleElement>();
            _crystalParticlesInstanced = new Dictionary<CrystalParticleKinds, CrystalParticleInstanced>();
            _crystalParticlesInstanced.Add(CrystalParticleKinds.CrystalBlue, new CrystalParticleInstanced(effect, device, textureBlue));
            _crystalParticlesInstanced.Add(CrystalParticleKinds.CrystalRed, new CrystalParticleInstanced(effect, device, textureRed));
        }

        public void Dispose()
        {
            foreach (var item in _crystalParticlesInstanced)
            {
                item.Value.Dispose();
            }
        }

        public void Draw(GameTime gameTime)
        {
            // A per-crystal maximum of zero or less turns crystal particles off at draw time.
            if (Settings.MaxCrystalParticlesPerCrystal > 0)
            {
                foreach (var item in _crystalParticlesInstanced)
                {
                    item.Value.Draw(gameTime, this._camera, this._level);
                }
            }
        }

        public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (this._levHasCrystals)
            {
                List<CrystalParticleElement> effectiveElements;
                if (_lastUpdated)
                {
                    float amount = (float)gameTime.ElapsedGameTime.TotalSeconds;
                    // Reference comparison: the spawn pass runs only when Drawings holds a
                    // different collection instance than last time; the field starts null.
                    if (this._lastDoodadsToDraw != Drawings.DoodadsToDrawAll)
                    {
                        PrepareCrystalParticles(this._level);
                    }
                    foreach (var element in _crystalParticleElements)
                    {
                        // Particles whose doodad is no longer in DoodIndexes are switched off and
                        // become reusable by the next spawn pass; Update on an inactive element
                        // does nothing.
                        if (!gameLogic.DoodIndexes.Contains(element.DoodadId))
                        {
                            element.IsActive = false;
                        }
                        // Particles beyond the IsTooFar distance keep their position until they
                        // come back in range.
                        if (!element.IsTooFar(_player))
                        {
                            element.Update(amount);
                        }
                    }
                    this._lastDoodadsToDraw = Drawings.DoodadsToDrawAll;
                }
                // At most 40 particles are uploaded across both colours, taken in list order; for
                // example, with 55 eligible, the last 15 list entries are not drawn this call.
                effectiveElements = this._crystalParticleElements.Where(s => s.IsActive && !s.IsTooFar(_player)).ToList();
                if (effectiveElements.Count > 40)
                {
                    effectiveElements = effectiveElements.Take(40).ToList();
                }
                foreach (var crystalParticleInstanced in this._crystalParticlesInstanced)
                {
                    // Each renderer receives only the particles of its own colour.
                    crystalParticleInstanced.Value.UpdateFromElements(effectiveElements.Where(s => s.CrystalParticleKind == crystalParticleInstanced.Key).ToList());
                }
                // Without low quality every call simulates; with it, the flag flips so the next
                // call skips movement and spawning but still selects and uploads.
                if (MideRo.Settings.AreLowQualityParticlesEnabled)
                {
                    _lastUpdated = !_lastUpdated;
                }
                else
                {
                    _lastUpdated = true;
                }
            }
        }

        /// <summary>
        /// First half of the split path: the same simulation and 40-particle selection as Update,
        /// but the result is stored for UpdateBuffers instead of uploaded.
        /// </summary>
        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            if (this._levHasCrystals)
            {
                if (!_waitingForBufferUpdate)
                {
                    List<CrystalParticleElement> effectiveElements;
                    if (_lastUpdated)
                    {
                        float amount = (float)gameTime.ElapsedGameTime.TotalSeconds;
                        if (this._lastDoodadsToDraw != Drawings.DoodadsToDrawAll)
                        {
                            PrepareCrystalParticles(this._level);
                        }
                        foreach (var element in _crystalParticleElements)
                        {
                            if (!gameLogic.DoodIndexes.Contains(element.DoodadId))
                            {
                                element.IsActive = false;
                            }
                            if (!element.IsTooFar(_player))
                            {
                                element.Update(amount);
                            }
                        }
                        this._lastDoodadsToDraw = Drawings.DoodadsToDrawAll;
                    }
                    effectiveElements = this._crystalParticleElements.Where(s => s.IsActive && !s.IsTooFar(_player)).ToList();
                    if (effectiveElements.Count > 40)
                    {
                        effectiveElements = effectiveElements.Take(40).ToList();
                    }
                    _crystalParticleElementBuffer = effectiveElements;

                    if (MideRo.Settings.AreLowQualityParticlesEnabled)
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
        /// Second half of the split path; uploads the list prepared by UpdateVertices and clears
        /// the flag so UpdateVertices runs again.
        /// </summary>
        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            if (this._levHasCrystals && _waitingForBufferUpdate)
            {
                foreach (var crystalParticleInstanced in this._crystalParticlesInstanced)
                {
                    crystalParticleInstanced.Value.UpdateFromElements(_crystalParticleElementBuffer.Where(s => s.CrystalParticleKind == crystalParticleInstanced.Key).ToList());
                }
                _waitingForBufferUpdate = false;
            }
        }

        /// <summary>
        /// Gives each visible crystal doodad that has no particles yet a batch, reusing inactive
        /// elements before allocating new ones.
        /// </summary>
        private void PrepareCrystalParticles(Level level)
        {
            // Snapshot of inactive elements taken before spawning; count is how many are still
            // unused, and Length - count walks the array from index 0 upward.
            var pooledElements = _crystalParticleElements.Where(d => !d.IsActive).ToArray();
            int count = pooledElements.Count();

            int noParticles = 5;
            if (Settings.MaxCrystalParticlesPerCrystal > 5)
            {
                // Random.Next excludes its upper bound, so with a maximum of 8 the batch size is
                // 5, 6 or 7, drawn once per pass and shared by every doodad spawned in it; at a
                // maximum of 5 or less it stays 5.
                noParticles = this._random.Next(noParticles, Settings.MaxCrystalParticlesPerCrystal);
            }
            Doodad currentDoodad = null;
            foreach (int index in Drawings.DoodadsToDrawAll)
            {
                bool isBlue = false;
                if (IsCrystal(level.Doodads[index], out isBlue))
                {
                    currentDoodad = level.Doodads[index];
                    // The flag on the doodad prevents a second spawn for the same crystal on later
                    // passes while it stays set.
                    if (!currentDoodad.AreParticlesSpawned)
                    {
                        currentDoodad.AreParticlesSpawned = true;
                        for (int i = 0; i < noParticles; i++)
                        {
                            CrystalParticleKinds kind = isBlue ? CrystalParticleKinds.CrystalBlue : CrystalParticleKinds.CrystalRed;
                            if (count > 0)
                            {
                                pooledElements[pooledElements.Length - count].SetActive(currentDoodad.Position, currentDoodad, kind, currentDoodad.Index);
                                count--;
                            }
                            else
                            {
                                _crystalParticleElements.Add(new CrystalParticleElement(currentDoodad.Position, _device, _random, kind, currentDoodad.Index));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classifies a doodad by exact model name: two blue names and four red names; any other
        /// name returns false with isBlueCrystal false.
        /// </summary>
        private bool IsCrystal(Doodad doodad, out bool isBlueCrystal)
        {
            if (doodad.ModelName == "crystal1" ||
                doodad.ModelName == "crystal2")
            {
                isBlueCrystal = true;
                return true;
            }
            else if (doodad.ModelName == "crystalRed1" ||
                doodad.ModelName == "crystalRed2" ||
                doodad.ModelName == "crystalRed3" ||
                doodad.ModelName == "crystalRed4")
            {
                isBlueCrystal = false;
                return true;
            }
            isBlueCrystal = false;
            return false;
        }
    }
}
