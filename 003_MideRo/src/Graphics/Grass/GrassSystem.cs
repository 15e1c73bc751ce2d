/*
 * Scatters grass and flower billboards over a level once, at construction, and draws the ones near
 * the player through per-texture instanced batches. PrepareGrass walks every tile and selects
 * tiles that are flat, not standable and not under water, whose texture name marks them as grass
 * or dry grass, and that have no doodad or placed foliage close by. It places a random number of
 * elements on each such tile. Each frame, Update selects elements by an X window and by visible
 * tile indexes, UpdateInstances hands them to the batch whose texture they carry, and Draw renders
 * each active batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.Grass
{
    public class GrassSystem : IDisposable
    {
        /// <summary>
        /// PrepareGrass builds this list in tile order. Update stops at the first element past its
        /// upper X bound, so it depends on this order.
        /// </summary>
        private readonly List<GrassElement> _grassElements;
        private readonly Dictionary<Texture2D, GrassInstanced> _grassInstances;
        private readonly Camera _camera;
        private readonly Random _random;
        private readonly Vector3 _allowedRotation;
        private readonly List<Texture2D> _grassTextures;
        private readonly List<Texture2D> _dryGrassTextures;
        private readonly List<Texture2D> _flowerTextures;
        /// <summary>
        /// Draw uses this level for its fog settings.
        /// </summary>
        private Level _level;

        public GrassSystem(Level level, Camera camera, float windAmount, List<Texture2D> grassTextures, List<Texture2D> dryGrassTextures, List<Texture2D> flowerTextures, Effect bbEffect, GraphicsDevice device)
        {
            _camera = camera;
            _level = level;
            _grassTextures = grassTextures;
            _dryGrassTextures = dryGrassTextures;
            _flowerTextures = flowerTextures;
            // The texture lists and _random must be set before PrepareGrass, which uses both to
            // create the elements and give them textures.
            _random = new Random();
            _grassElements = PrepareGrass(level);
            _allowedRotation = new Vector3(0, 1, 0);

            _grassInstances = new Dictionary<Texture2D, GrassInstanced>();

            // A texture that appears in more than one of the three lists, or twice in one list,
            // makes Add throw.
            foreach (Texture2D grassTex in grassTextures)
            {
                _grassInstances.Add(grassTex, new GrassInstanced(bbEffect, device, grassTex, _random, windAmount));
            }
            foreach (Texture2D grassTex in dryGrassTextures)
            {
                _grassInstances.Add(grassTex, new GrassInstanced(bbEffect, device, grassTex, _random, windAmount));
            }
            foreach (Texture2D grassTex in flowerTextures)
            {
                _grassInstances.Add(grassTex, new GrassInstanced(bbEffect, device, grassTex, _random, windAmount));
            }
        }

        public void Dispose()
        {
            foreach (KeyValuePair<Texture2D, GrassInstanced> grassIns in _grassInstances)
            {
                grassIns.Value.Dispose();
            }
        }

        private List<GrassElement> PrepareGrass(Level level)
        {
            List<GrassElement> retList = new List<GrassElement>();

            // Running tile index that matches the tile's position in level.Tiles. It is stored on
            // each element and used for tile-based culling in Update.
            int i = 0;
            foreach (LevelTile tile in level.Tiles)
            {
                if (!tile.IsUnderWaterTile && !tile.PlayerCanStand)
                {
                    if (IsGrassTexture(tile.TextureSet.Name) || IsDryGrassTexture(tile.TextureSet.Name))
                    {
                        if (NoDoodads(level, tile))
                        {
                            if (IsFlatArea(tile))
                            {
                                int x = tile.X;
                                // World Z is the negated tile Z, the same convention NoDoodads
                                // uses.
                                int z = -tile.Z;

                                // Uses GetDistance's largest per-axis difference with Y taken as
                                // 0. Foliage within 3 units of the tile corner on every axis
                                // blocks grass on the whole tile.
                                if (level.FoliageElements.Any(e => GetDistance(new Vector3(x, 0, z), e.Position) < 3.0f))
                                {
                                    // The index is incremented before continue so that skipped
                                    // tiles still advance it.
                                    i++;
                                    continue;
                                }

                                bool isDryGrass = IsDryGrassTexture(tile.TextureSet.Name);
                                bool grassPreferred = IsGrassPreferred(level, tile);

                                // Random.Next excludes its upper bound. A tile next to standable
                                // ground gets 0 to MaxGrassPerTile − 1 elements, and any other
                                // tile gets 0 to MaxGrassPerTile / 2 − 1. With a setting of 8,
                                // that is 0–7 or 0–3.
                                int maxGrass = grassPreferred ? _random.Next(0, Settings.MaxGrassPerTile) : _random.Next(0, Settings.MaxGrassPerTile / 2);
                                for (int j = 0; j < maxGrass; j++)
                                {
                                    // Each element is offset by 0 to 0.99 in X and by −0.99 to 0
                                    // in Z inside the tile, and placed 0.1 below the tile's
                                    // average height.
                                    GrassElement gEl = new GrassElement(new Vector3(x + _random.Next(0, 100) / 100.0f, tile.AverageY - 0.1f, z - _random.Next(0, 100) / 100.0f), i, _random, grassPreferred, isDryGrass, _grassTextures.Count, _dryGrassTextures.Count, _flowerTextures.Count);
                                    gEl.SetTexture(_dryGrassTextures, _grassTextures, _flowerTextures);
                                    retList.Add(gEl);
                                }
                            }
                        }
                    }
                }

                i++;
            }

            // Each sector receives the full list of grass elements.
            foreach (Sector sec in level.SectorList)
            {
                sec.UpdateGrassData(retList);
            }

            return retList;
        }

        /// <summary>
        /// Returns the largest absolute per-axis difference: (1, 0, −4) against the origin gives 4.
        /// </summary>
        private float GetDistance(Vector3 pos, Vector3 pos2)
        {
            Vector3 dist = pos - pos2;
            return new float[] { Math.Abs(dist.X), Math.Abs(dist.Y), Math.Abs(dist.Z) }.Max();
        }

        private bool IsFlatArea(LevelTile tile)
        {
            float minY = tile.VerticesArray.Min(v => v.Position.Y);
            float maxY = tile.VerticesArray.Max(v => v.Position.Y);
            // A tile whose vertex heights run from 1.0 to 1.4 passes; one running from 1.0 to 1.5
            // does not.
            if (Math.Abs(maxY - minY) < 0.5f)
                return true;

            return false;
        }

        private bool IsGrassTexture(string name)
        {
            if (name.Contains("grass") ||
                name.Contains("y-bassesiles") ||
                name.Contains("feuiles") ||
                name.Contains("y-fondsmarin-256-a") ||
                name.Contains("y-parois-marines-256") ||
                name.Contains("y-mousse_marine"))
                return true;
            return false;
        }

        private bool IsDryGrassTexture(string name)
        {
            if (name.Contains("f-boisbandeliensd") || name.Contains("f-marecage"))
                return true;
            return false;
        }

        /// <summary>
        /// Checks the 3×3 block of tiles around this tile, including the tile itself, for standable
        /// ground. The loop stops at the first tile with X beyond tileX + 1, so level.Tiles must be
        /// ordered by ascending X, or later neighbours are missed.
        /// </summary>
        private bool IsGrassPreferred(Level level, LevelTile tile)
        {
            int tileX = tile.X;
            int tileZ = tile.Z;

            foreach (LevelTile t in level.Tiles)
            {
                if (t.X > tileX + 1)
                    break;

                if (t.X == tileX || t.X == tileX - 1 || t.X == tileX + 1)
                {
                    if (t.Z == tileZ || t.Z == tileZ - 1 || t.Z == tileZ + 1)
                    {
                        if (t.PlayerCanStand)
                            return true;
                    }
                }
            }

            return false;
        }

        private bool NoDoodads(Level level, LevelTile tile)
        {
            // Tile (3, 4) has center (3.5, −4.5), so it rejects doodads whose OrgPosition lies
            // strictly inside X 2.5 to 4.5 and Z −5.5 to −3.5.
            float middleX = tile.X + 0.5f;
            float middleZ = -tile.Z - 0.5f;

            float minX = middleX - 1;
            float maxX = middleX + 1;
            float minZ = middleZ - 1;
            float maxZ = middleZ + 1;

            foreach (Doodad dood in level.Doodads)
            {
                if (dood.OrgPosition.X > minX && dood.OrgPosition.X < maxX && dood.OrgPosition.Z > minZ && dood.OrgPosition.Z < maxZ)
                    return false;
            }

            return true;
        }

        private bool _requiresUpdateOfInstances;

        public List<GrassElement> Update(HashSet<int> tileIndexes, Player.Player player)
        {
            // Runs when the player has no current sector or the current sector has grass.
            // Otherwise it returns an empty list and leaves the update flag as it was, so
            // UpdateInstances acts only if an earlier Update is still pending.
            if (player.CurrentSector != null && player.CurrentSector.HasGrass || player.CurrentSector == null)
            {
                // The window covers X from player X − 5 to player X +
                // Settings.ViewUpwardsFrustumForGrass.
                var minX = player.Position.X + Settings.ViewUpwardsFrustumForGrass;
                var maxX = player.Position.X - 5;

                var alwaysPassOneByTile = new List<int>();
                List<GrassElement> tmpGrassElements = new List<GrassElement>();
                foreach (GrassElement gElem in _grassElements)
                {
                    if (gElem.Position.X > minX)
                        break;

                    if (gElem.Position.X < maxX)
                        continue;

                    // tileIndexes must not be null here.
                    if (!tileIndexes.Contains(gElem.TileIndex))
                        continue;

                    // On phones, only the first element found for each tile passes, so at most one
                    // element per tile is kept.
                    if (Settings.IsPhone)
                    {
                        if (!alwaysPassOneByTile.Contains(gElem.TileIndex))
                        {
                            tmpGrassElements.Add(gElem);
                            alwaysPassOneByTile.Add(gElem.TileIndex);
                        }
                    }
                    else
                    {
                        tmpGrassElements.Add(gElem);
                    }
                }

                _requiresUpdateOfInstances = true;
                return tmpGrassElements;
            }
            return new List<GrassElement>();
        }

        /// <summary>
        /// Pushes only when Update has produced a new list. Batches are matched on texture
        /// reference.
        /// </summary>
        public void UpdateInstances(List<GrassElement> grassElements)
        {
            if (_requiresUpdateOfInstances)
            {
                foreach (KeyValuePair<Texture2D, GrassInstanced> grassInstanced in _grassInstances)
                {
                    grassInstanced.Value.UpdateFromElements(grassElements.Where(s => s.Texture == grassInstanced.Key).ToList());
                }

                _requiresUpdateOfInstances = false;
            }
        }

        /// <summary>
        /// Only the first active batch sets the shared camera, fog and wind values. Later batches
        /// pass done as true and reuse them.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            bool done = false;
            foreach (var grassInstanced in _grassInstances)
            {
                if (grassInstanced.Value.IsActive)
                {
                    grassInstanced.Value.Draw(gameTime, _camera, _allowedRotation, _level, done);
                    done = true;
                }
            }
        }
    }
}
