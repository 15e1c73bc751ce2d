/*
 * Manages a level's placed foliage. It keeps the full list of elements, picks the ones near the
 * player on each update, and pushes them into per-texture instanced batches for normal drawing,
 * plus a second set of batches for water reflections. A frame calls Update, then UpdateInstances
 * with the result of Update, then Draw. UpdateFoliageElements must run before this so that each
 * element has its Texture resolved, because normal batches are matched by texture reference.
 * Reflection batches are filled separately through UpdateFoliageReflection: elements are chosen by
 * tile index and matched to batches by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.FoliagePositioned
{
    public class FoliageSystem : IDisposable
    {
        /// <summary>
        /// Both dictionaries map each texture to its own batch and are built from the same textures
        /// dictionary. If one texture object appears under two names, the constructor's Add throws.
        /// </summary>
        private readonly Dictionary<Texture2D, FoliageInstanced> _foliageInstanced;
        private readonly Dictionary<Texture2D, FoliageInstanced> _foliageWaterReflectionInstanced;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly Vector3 _allowedRotation;

        /// <summary>
        /// GetTexName, GetTexNamePair and GetTexIndex all use indexes based on this dictionary's
        /// enumeration order.
        /// </summary>
        public Dictionary<string, Texture2D> Textures;
        public List<FoliageElement> FoliageElements;

        public FoliageSystem(Level level, Camera camera, float windAmount, Dictionary<string, Texture2D> textures, Effect bbEffect, GraphicsDevice device)
        {
            _camera = camera;
            Textures = textures;
            _random = new Random();
            _allowedRotation = new Vector3(0, 1, 0);


            FoliageElements = new List<FoliageElement>();
            _foliageInstanced = new Dictionary<Texture2D, FoliageInstanced>();
            _foliageWaterReflectionInstanced = new Dictionary<Texture2D, FoliageInstanced>();

            foreach (KeyValuePair<string, Texture2D> tex in textures)
            {
                _foliageInstanced.Add(tex.Value, new FoliageInstanced(bbEffect, device, tex.Value, _random, windAmount, tex.Key));
                _foliageWaterReflectionInstanced.Add(tex.Value, new FoliageInstanced(bbEffect, device, tex.Value, _random, windAmount, tex.Key));
            }
        }

        public void Dispose()
        {
            foreach (var foliageIns in _foliageInstanced)
            {
                foliageIns.Value.Dispose();
            }

            foreach (var foliageIns in _foliageWaterReflectionInstanced)
            {
                foliageIns.Value.Dispose();
            }
        }

        /// <summary>
        /// Only the first active batch receives done as false and sets the shared camera, fog and
        /// wind parameters. Later batches reuse those values.
        /// </summary>
        public void Draw(GameTime gameTime, Level lev)
        {
            bool done = false;
            foreach (var foliageInstanced in _foliageInstanced)
            {
                if (foliageInstanced.Value.IsActive)
                {
                    foliageInstanced.Value.Draw(gameTime, _camera, _allowedRotation, lev, done);
                    done = true;
                }
            }
        }

        public void DrawReflections(GameTime gameTime, Level lev)
        {
            bool done = false;
            foreach (var foliageInstanced in _foliageWaterReflectionInstanced)
            {
                if (foliageInstanced.Value.IsActive)
                {
                    foliageInstanced.Value.Draw(gameTime, _camera, _allowedRotation, lev, done);
                    done = true;
                }
            }
        }

        private bool _requiresUpdateOfInstances;
        /// <summary>
        /// Keeps elements whose X lies from player X − 5 up to player X +
        /// Settings.ViewUpwardsFrustumForGrass, both bounds inclusive. For a player at X 10 with
        /// that setting at 20, the window is 5 to 30. A null tileIndexes applies only the X window.
        /// Each call marks the instances for the next UpdateInstances.
        /// </summary>
        public List<FoliageElement> Update(GameTime gameTime, Player.Player player, HashSet<int> tileIndexes)
        {
            var minX = player.Position.X + Settings.ViewUpwardsFrustumForGrass;
            var maxX = player.Position.X - 5;

            List<FoliageElement> tmpGrassElements = new List<FoliageElement>();
            if (tileIndexes == null)
            {
                foreach (FoliageElement fElem in FoliageElements)
                {
                    if (fElem.Position.X >= maxX && fElem.Position.X <= minX)
                    {
                        tmpGrassElements.Add(fElem);
                    }
                }
            }
            else
            {
                foreach (FoliageElement fElem in FoliageElements)
                {
                    if (tileIndexes.Contains(fElem.TileIndex) && fElem.Position.X >= maxX && fElem.Position.X <= minX)
                    {
                        tmpGrassElements.Add(fElem);
                    }
                }
            }

            _requiresUpdateOfInstances = true;
            return tmpGrassElements;
        }

        /// <summary>
        /// Does nothing unless Update has run since the last push. Each batch gets the elements
        /// whose Texture is the same object as its key, so an element with no resolved texture goes
        /// into no batch.
        /// </summary>
        public void UpdateInstances(List<FoliageElement> foliageElements)
        {
            if (_requiresUpdateOfInstances)
            {
                foreach (KeyValuePair<Texture2D, FoliageInstanced> foliageInstanced in _foliageInstanced)
                {
                    foliageInstanced.Value.UpdateFromElements(foliageElements.Where(s => s.Texture == foliageInstanced.Key).ToList());
                }

                _requiresUpdateOfInstances = false;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside the dictionary.
        /// </summary>
        public string GetTexName(int selectedModelIndex)
        {
            return Textures.ElementAt(selectedModelIndex).Key;
        }

        public KeyValuePair<string, Texture2D> GetTexNamePair(int selectedModelIndexBackup)
        {
            return Textures.ElementAt(selectedModelIndexBackup);
        }

        /// <summary>
        /// Returns the name's position in enumeration order, which matches the indexes used by
        /// GetTexName, or -1 if the name is absent.
        /// </summary>
        public int GetTexIndex(string text)
        {
            int i = 0;
            foreach (KeyValuePair<string, Texture2D> tex in Textures)
            {
                if (tex.Key == text)
                    return i;
                i++;
            }
            return -1;
        }

        public void UpdateFoliageElements(Level level)
        {
            // Takes the level's list itself, not a copy, so a later change through either
            // reference is seen by both.
            FoliageElements = level.FoliageElements;
            foreach (FoliageElement fe in FoliageElements)
            {
                // Throws KeyNotFoundException if an element names a texture that is not in
                // Textures.
                fe.Texture = Textures[fe.FoliageName];
            }
        }

        public void UpdateFoliageReflection(Dictionary<string, List<int>> texTilesReflection)
        {
            // Flattens the tile indexes of every key into one sequence. The Contains call below
            // enumerates it again for each element.
            IEnumerable<int> tilesRefl = texTilesReflection.SelectMany(t => t.Value);
            List<FoliageElement> tmpFoliage = FoliageElements.Where(t => tilesRefl.Contains(t.TileIndex)).ToList();

            // When no foliage matches, the reflection batches keep whatever they held before.
            if (tmpFoliage.Count > 0)
            {
                foreach (var foliageInstanced in _foliageWaterReflectionInstanced)
                {
                    foliageInstanced.Value.UpdateFromElements(tmpFoliage.Where(t => t.FoliageName == foliageInstanced.Value.TextureName));
                }
            }
        }
    }
}
