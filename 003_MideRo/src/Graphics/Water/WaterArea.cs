using System.Collections.Generic;
using System.Linq;
using MideRo.World;
using Microsoft.Xna.Framework;

namespace MideRo.Graphics.Water
{
    /// <summary>
    /// One stretch of tiles under the water surface, with the tiles above the surface that it
    /// mirrors. Both lists are sorted by X.
    /// </summary>
    public class WaterArea
    {
        public BoundingBox BBox;

        // Tiles are kept rather than indexes, because SortTiles renumbers the tiles after
        // PrepareWater has run; the indexes are read from the tiles when asked for.
        private readonly List<LevelTile> _reflectionTiles;
        private readonly List<LevelTile> _refractionTiles;

        public WaterArea(List<LevelTile> refractionTiles, List<LevelTile> reflectionTiles, float waterHeightY)
        {
            _refractionTiles = refractionTiles;
            _reflectionTiles = reflectionTiles;
            // Reaches up to the surface, so the area counts as visible while only its water is.
            BBox = refractionTiles.Select(t => t.BoundingBox).Aggregate(BoundingBox.CreateMerged);
            BBox.Max.Y = MathHelper.Max(BBox.Max.Y, waterHeightY);
        }

        public IEnumerable<int> LevelTilesIndexesWaterReflection
        {
            get { return _reflectionTiles.Select(t => t.Index); }
        }

        public IEnumerable<int> LevelTilesIndexesWaterRefraction
        {
            get { return _refractionTiles.Select(t => t.Index); }
        }
    }
}
