/*
 * Collects the level content that lies inside a sector's rectangles. SetSectorData checks the
 * level's tiles, dust aggregations, doodads and item crates against VisibleRectangles. It records
 * tile indexes (plus a second list without sample or transparent textures), doodad indexes and
 * crate editor ids, and sets flags for end-level particles and positioned dust. It then writes its
 * Id on every tile inside SectorActivationRectangles. UpdateGrassData reads the visible tile list,
 * so it gives a result only after SetSectorData.
 */
using MideRo.Graphics;
using MideRo.Graphics.DustPositioned;
using MideRo.Graphics.Grass;
using MideRo.Logics;
using MideRo.World;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MideRo.World
{
    public class Sector
    {
        private readonly Level _level;
        public int Id { get; set; }
        public List<int> VisibleTilesIndexes { get; private set; }
        public List<int> VisibleTilesIndexesPhone { get; private set; }
        public List<int> DoodadsContained { get; private set; }
        public List<int> ItemCratesContained { get; private set; }
        public List<LogicalRectangle> VisibleRectangles { get; set; }
        public List<LogicalRectangle> SectorActivationRectangles { get; set; }
        public bool HasWater { get; set; }
        public bool HasSkybox { get; set; }
        public bool HasAggresiveBillBoardingEnabled { get; set; }
        public Vector3? CrowCenterMovementPosition { get; private set; }

        public bool HasEndLevelParticles { get; set; }
        public bool HasDustPositioned { get; set; }
        public bool HasGrass { get; set; }

        /// <summary>
        /// Leaves both rectangle lists null, and SetSectorData loops over them, so they must be
        /// assigned before that call. Water and skybox default to on.
        /// </summary>
        public Sector(Level level)
        {
            _level = level;
            VisibleTilesIndexes = new List<int>();
            VisibleTilesIndexesPhone = new List<int>();
            DoodadsContained = new List<int>();
            ItemCratesContained = new List<int>();

            HasWater = true;
            HasSkybox = true;

            HasAggresiveBillBoardingEnabled = false;
        }

        public Sector(Level level,
            List<LogicalRectangle> visRecsList,
            List<LogicalRectangle> actiRecsList,
            bool hasWater,
            bool hasSkyBox,
            bool hasAggresiveBillBoardingEnabled,
            Vector3? crowCenterPosition,
            int id)
        {
            CrowCenterMovementPosition = crowCenterPosition;
            _level = level;
            VisibleRectangles = visRecsList;
            SectorActivationRectangles = actiRecsList;
            Id = id;
            HasWater = hasWater;
            HasSkybox = hasSkyBox;
            HasAggresiveBillBoardingEnabled = hasAggresiveBillBoardingEnabled;

            VisibleTilesIndexes = new List<int>();
            VisibleTilesIndexesPhone = new List<int>();
            DoodadsContained = new List<int>();
            ItemCratesContained = new List<int>();
        }

        /// <summary>
        /// A tile inside several visible rectangles is added once for each of them, while doodads
        /// and crates are added only once.
        /// </summary>
        public void SetSectorData()
        {
            // fill tiles indexes
            foreach (var logicalRectangle in VisibleRectangles)
            {
                foreach (var tile in _level.Tiles)
                {
                    // Tiles are matched by grid X and Z. The other objects below are matched by
                    // position X and negated position Z, so world Z runs opposite to grid Z.
                    if (logicalRectangle.Contains(tile.X, tile.Z))
                    {
                        VisibleTilesIndexes.Add(tile.Index);

                        if (tile.IsSampleTexture == false && tile.IsTransparentTexture == false)
                            VisibleTilesIndexesPhone.Add(tile.Index);

                        // Once a finish tile is found the flag stays true, and the check is
                        // skipped for later tiles.
                        if (HasEndLevelParticles == false && _level.FinishTiles.Contains(tile))
                            HasEndLevelParticles = true;
                    }
                }

                foreach (DustPositionedAggregation dustPositionedAggregation in _level.DustPositionedAggregations)
                {
                    // Both coordinates are truncated to int before the test, so a dust position at
                    // X 4.9 is tested as 4.
                    if (logicalRectangle.Contains((int)dustPositionedAggregation.Position.X, -(int)dustPositionedAggregation.Position.Z))
                    {
                        HasDustPositioned = true;
                    }
                }

                foreach (var doodad in _level.Doodads)
                {
                    if (logicalRectangle.Contains(doodad.Position.X, -doodad.Position.Z))
                    {
                        if (DoodadsContained.Contains(doodad.Index) == false)
                            DoodadsContained.Add(doodad.Index);
                    }
                }

                foreach (var crate in _level.ItemsCrates)
                {
                    if (logicalRectangle.Contains(crate.Position.X, -crate.Position.Z))
                    {
                        if (ItemCratesContained.Contains(crate.EditorId) == false)
                            ItemCratesContained.Add(crate.EditorId);
                    }
                }
            }

            foreach (var logicalRectangle in SectorActivationRectangles)
            {
                // The tiles of one rectangle are handled in parallel, but each rectangle finishes
                // before the next starts. A tile already tagged by another sector is overwritten
                // by whichever sector runs SetSectorData last.
                Parallel.ForEach(_level.Tiles, (tile) =>
                {
                    if (logicalRectangle.Contains(tile.X, tile.Z))
                        tile.SectorId = Id;
                });
            }
        }

        /// <summary>
        /// A null list is ignored. HasGrass is only ever set to true, never cleared, when a grass
        /// element's tile is among the visible tiles.
        /// </summary>
        public void UpdateGrassData(List<GrassElement> grassElements)
        {
            if (grassElements != null)
            {
                foreach (var ge in grassElements)
                {
                    if (VisibleTilesIndexes.Contains(ge.TileIndex))
                        HasGrass = true;
                }
            }
        }
    }
}
