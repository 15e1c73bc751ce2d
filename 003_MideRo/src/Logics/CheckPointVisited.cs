/*
 * Captures the game state at the moment the player stands on a tile. It records the tile's
 * check-point id (or -1 if the tile has none), the tile index and the player's diamond count. It
 * also takes snapshots of not-yet-spawned items and active enemies, and starts a death counter at
 * zero.
 */
using System.Collections.Generic;
using MideRo.Graphics;
using MideRo.Logics.Simplified;
using MideRo.Player;
using MideRo.World;

namespace MideRo.Logics
{
    public class CheckPointVisited
    {

        #region PROPERTIES

        public int Identifier { get; set; }

        public int TileIndex { get; set; }

        public int DiamondCount { get; set; }

        public List<CrateItemSimplified> ItemsCratesSimplifieds { get; private set; }

        public List<EnemySimplified> EnemiesSimplifieds { get; private set; }

        public int TimesDied { get; set; }

        #endregion

        public CheckPointVisited(LevelTile tileStandingOn, Level level, Player.Player player)
        {
            this.TimesDied = 0;
            if (tileStandingOn.CheckPoint != null)
            {
                this.Identifier = tileStandingOn.CheckPoint.Value;
            }
            else
            {
                this.Identifier = -1;
            }
            this.TileIndex = tileStandingOn.Index;
            this.DiamondCount = player.DiamondCount;

            this.ItemsCratesSimplifieds = new List<CrateItemSimplified>();
            foreach (var s in level.ItemsCrates)
            {

                // Only entries that are Item and not yet spawned are saved. Anything else in
                // ItemsCrates is left out.
                if (s is Item && !((Item)s).IsSpawned)
                {
                    ItemsCratesSimplifieds.Add(new CrateItemSimplified(s));
                }
            }

            EnemiesSimplifieds = new List<EnemySimplified>();
            foreach (var d in level.Doodads)
            {
                // Inactive enemies and non-enemy doodads are skipped.
                if (d.IsEnemy && d.IsActive)
                {
                    EnemiesSimplifieds.Add(new EnemySimplified(d));
                }
            }
        }
    }
}
