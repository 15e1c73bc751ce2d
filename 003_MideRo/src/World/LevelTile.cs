/*
 * Holds the gameplay state of one floor tile: which of its four sides crates block, the crates
 * stacked on it, floating-ground height, elevator motion, and a checkpoint value for the editor.
 * Crate changes go through UpdateCrates, which moves the remaining crates down, marks the tile as
 * a jumping place (one gravity crate), blocked (several) or floating ground, and clears the
 * neighbours' flags that face this tile. ComputeCrateBlocked works the other way and sets this
 * tile's side flags from its neighbours' crate state. Neighbours are looked up at X±1 and Z±1
 * through Level.FindTile, and a lookup that throws is skipped. UpdateTileSimplified and
 * RestoreTileFromSimplified save and restore the crate-driven fields.
 */
using MideRo.Graphics;
using MideRo.Logics;
using MideRo.Logics.Simplified;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MideRo.World
{
    public class LevelTile : Floor, IEditorGrid
    {
        /// <summary>
        /// Letter string such as "NW" given to SetCrateBlocked(string); only that method writes it,
        /// so ComputeCrateBlocked never changes it.
        /// </summary>
        private string _blocked;
        public bool IsBlockedFromNorth;
        public bool IsBlockedFromSouth;
        public bool IsBlockedFromWest;
        public bool IsBlockedFromEast;

        /// <summary>
        /// Reflects only the stored letter string, not the four bool flags, so after
        /// ComputeCrateBlocked the two can differ.
        /// </summary>
        public bool IsBlockedFromAnySide { get { return !string.IsNullOrEmpty(_blocked); } }

        public int Index;

        public bool IsBlockedByCrate { get; set; }

        /// <summary>
        /// Clears, on each of the four neighbours, the flag that faces back toward this tile, the
        /// mirror of what ComputeCrateBlocked sets. Each lookup has its own try block so that a
        /// missing neighbour at the map edge does not stop the other three.
        /// </summary>
        private void UpdateNeighboringTileBlocks(Level level)
        {
            try
            {
                var northTile = level.FindTile(X + 1, Z);
                northTile.IsBlockedFromSouth = false;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }


            try
            {
                var southTile = level.FindTile(X - 1, Z);
                southTile.IsBlockedFromNorth = false;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }


            try
            {
                var eastTile = level.FindTile(X, Z + 1);
                eastTile.IsBlockedFromEast = false;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }


            try
            {
                var westTile = level.FindTile(X, Z - 1);
                westTile.IsBlockedFromWest = false;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }
        }

        /// <summary>
        /// Applies the stored letter string to the four flags again, for example after
        /// ComputeCrateBlocked has overwritten them.
        /// </summary>
        public void SetCrateBlocked()
        {
            SetCrateBlocked(_blocked);
        }

        /// <summary>
        /// A null or empty string changes nothing, so the earlier flags and string stay. Otherwise
        /// each flag is true if its letter appears anywhere in the string: "SN" sets north and
        /// south.
        /// </summary>
        internal void SetCrateBlocked(string blocked)
        {
            if (!string.IsNullOrEmpty(blocked))
            {
                _blocked = blocked;
                IsBlockedFromNorth = blocked.Contains("N");
                IsBlockedFromSouth = blocked.Contains("S");
                IsBlockedFromWest = blocked.Contains("W");
                IsBlockedFromEast = blocked.Contains("E");
            }
        }

        /// <summary>
        /// Builds the letters in fixed E, N, S, W order, so north plus west gives "NW" and east
        /// plus south gives "ES". The result can be passed back to SetCrateBlocked; no flags gives
        /// an empty string, which SetCrateBlocked ignores.
        /// </summary>
        internal string GetCrateBlocked()
        {
            string retVal = string.Empty;
            if (IsBlockedFromEast)
                retVal += "E";
            if (IsBlockedFromNorth)
                retVal += "N";
            if (IsBlockedFromSouth)
                retVal += "S";
            if (IsBlockedFromWest)
                retVal += "W";

            return retVal;
        }

        /// <summary>
        /// All four flags are reset first, so a side stays blocked only while its neighbour still
        /// holds several crates or a single crate as a jumping place.
        /// </summary>
        internal void ComputeCrateBlocked(Level level)
        {
            IsBlockedFromNorth = false;
            IsBlockedFromSouth = false;
            IsBlockedFromWest = false;
            IsBlockedFromEast = false;

            try
            {
                var northTile = level.FindTile(X + 1, Z);
                if (northTile.IsBlockedByCrate || northTile.IsJumpingPlaceDueToCrate)
                    IsBlockedFromNorth = true;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }


            try
            {
                var southTile = level.FindTile(X - 1, Z);
                if (southTile.IsBlockedByCrate || southTile.IsJumpingPlaceDueToCrate)
                    IsBlockedFromSouth = true;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }


            try
            {
                // The neighbour at Z+1 sets IsBlockedFromWest and the one at Z-1 sets
                // IsBlockedFromEast, which is the mapping UpdateNeighboringTileBlocks mirrors.
                var eastTile = level.FindTile(X, Z + 1);
                if (eastTile.IsBlockedByCrate || eastTile.IsJumpingPlaceDueToCrate)
                    IsBlockedFromWest = true;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }


            try
            {
                var westTile = level.FindTile(X, Z - 1);
                if (westTile.IsBlockedByCrate || westTile.IsJumpingPlaceDueToCrate)
                    IsBlockedFromEast = true;
            }
            catch (Exception e)
            {
                // ignore not existing tiles
            }
        }

        public int? CheckPoint { get; set; }

        public List<BonusCrate> CratesBoundToTile { get; set; }

        public bool PlayerCanStand { get; set; }

        public bool IsJumpingPlace { get; set; }

        public bool IsFloatingGround { get; set; }

        public float? UnblockLevel { get; set; }

        public TileSimplified LevelTileSimplified { get; set; }

        public List<int> CachedDoodadsEditorIds { get; set; }

        // for every floorTile cache info about indexes of other floor tiles that have same Y value

        public HashSet<int> CachedTileIndexes { get; set; }

        // for every floorTile cache info about indexes of other floor tiles that have same Y value. 
        // use matrix vector so adjustment can be done when lite detail is configured
        public List<List<int>> CachedConsecutiveTileIndexes { get; set; }

        /// <summary>
        /// Starts at 0, not null, so the getter returns 0 until something sets a value or sets
        /// null.
        /// </summary>
        private float? _floatingGroundY = 0.0f;

        /// <summary>
        /// A null, NaN or infinite stored value reads back as OrgPositionY, so callers always get a
        /// finite height.
        /// </summary>
        public float? FloatingGroundY
        {
            get
            {
                if (_floatingGroundY == null || float.IsNaN(_floatingGroundY.Value) || float.IsInfinity(_floatingGroundY.Value))
                    return OrgPositionY;
                else
                    return _floatingGroundY;
            }
            set { _floatingGroundY = value; }
        }

        public float? FloatingGroundElevatorDistance { get; set; }

        public float? FloatingGroundElevatorSpeed { get; set; }

        public float OrgPositionY { get; set; }

        private bool _isMovingUp;

        /// <summary>
        /// An elevator needs no doodad binding, and both distance and speed must be set, greater
        /// than zero and not float.MaxValue.
        /// </summary>
        public bool IsElevator { 
            get 
            {
                return BoundToDoodad == null &&
                    FloatingGroundElevatorDistance != null
                    && FloatingGroundElevatorDistance > 0 && FloatingGroundElevatorDistance != float.MaxValue &&
                    FloatingGroundElevatorSpeed != null && FloatingGroundElevatorSpeed > 0 && FloatingGroundElevatorSpeed != float.MaxValue; 
            } 
        }

        public int? BoundToDoodad { get; set; }

        private float _boundToDoodadFixY;
        /// <summary>
        /// Values outside -20..20 are stored as 0 rather than clamped: 25 becomes 0, while -20 is
        /// kept.
        /// </summary>
        public float BoundToDoodadFixY
        {
            get { return _boundToDoodadFixY; }
            set
            {
                if(value > 20 || value < -20)
                {
                    _boundToDoodadFixY = 0;
                    return;
                }

                _boundToDoodadFixY = value; 
            }
        }

        private bool _isJumpingPlaceDueToCrate;

        /// <summary>
        /// Always reads false while no crates are bound, whatever was last assigned.
        /// </summary>
        public bool IsJumpingPlaceDueToCrate {
            get
            {
                if (CratesBoundToTile.Count == 0)
                    return false;
                return _isJumpingPlaceDueToCrate;
            }
            set
            {
                _isJumpingPlaceDueToCrate = value;
            }
        }

        public int? SectorId { get; set; }

        public int? ReflectiveArea { get; set; }

        public bool IsDeathPlace { get; internal set; }

        public bool IsUnderWaterTile;

        // HACK: we have multiple crates on single level tile that push into opposite directions:
        // if two tiles are neighbor- floating ground patterns intertwine
        // to fix this just mark tiles with additional crate origin flag to drop when all crates are removed
        private bool _floatingGroundDueToCrates;

        /// <summary>
        /// This overload builds the floor vertex buffer at once with SetFloorBuffer; the overload
        /// without a texture set does not.
        /// </summary>
        public LevelTile(int x, int z, TextureSet texture, Effect effect, GraphicsDevice device, string textureName)
            : base(texture, effect, device, textureName)
        {
            X = x;
            Z = z;
            SetFloorBuffer();

            PlayerCanStand = false;

            CratesBoundToTile = new List<BonusCrate>();
            IsJumpingPlaceDueToCrate = false;
        }

        public LevelTile(int x, int z, Effect effect, GraphicsDevice device, string textureName)
            : base(effect, device, textureName)
        {
            X = x;
            Z = z;

            PlayerCanStand = false;

            CratesBoundToTile = new List<BonusCrate>();
            IsJumpingPlaceDueToCrate = false;
        }

        /// <summary>
        /// Sets the height of every vertex whose X and Z exactly equal the given position, keeping
        /// its normal and texture coordinate, then pushes the changed vertices to the buffer.
        /// Corners shared by several vertices all move together.
        /// </summary>
        public void UpdateYPosition(Vector3 position, float yValue)
        {
            for (int i = 0; i < this.VerticesArray.Length; i++)
            {
                if (this.VerticesArray[i].Position.X == position.X && this.VerticesArray[i].Position.Z == position.Z)
                {
                    VerticesArray[i] = new VertexPositionNormalTexture(
                        new Vector3(position.X, yValue, position.Z)
                        , VerticesArray[i].Normal, VerticesArray[i].TextureCoordinate);
                }
            }

            UpdateFloorBuffer();
        }

        /// <summary>
        /// Moves the floating-ground height back and forth between OrgPositionY and OrgPositionY +
        /// distance. Since _isMovingUp starts false, the first frames move down until the height is
        /// at or below OrgPositionY, and then the direction turns.
        /// </summary>
        public void ProcessElevator(GameTime gameTime)
        {
            if (IsElevator == false)
                return;

            if (_isMovingUp == true)
            {
                // The step is speed × elapsed milliseconds × 0.01: speed 2 over a 16 ms frame
                // gives 0.32. The height is not clamped, so it can pass either limit by up to one
                // step before the direction turns.
                this.FloatingGroundY = this.FloatingGroundY + (this.FloatingGroundElevatorSpeed * (float)(gameTime.ElapsedGameTime.TotalMilliseconds) * 0.01f);

                if (this.FloatingGroundY >= this.OrgPositionY + FloatingGroundElevatorDistance)
                {
                    _isMovingUp = false;
                }
            }
            else
            {
                this.FloatingGroundY = this.FloatingGroundY - (this.FloatingGroundElevatorSpeed * (float)(gameTime.ElapsedGameTime.TotalMilliseconds) * 0.01f);

                if (this.FloatingGroundY <= this.OrgPositionY)
                {
                    _isMovingUp = true;
                }
            }
        }

        /// <summary>
        /// Called when a crate leaves this tile. It moves the crates above the removed one down,
        /// works out the tile's new role from the crates that remain, and updates the floating
        /// ground and the neighbours' flags to match.
        /// </summary>
        public void UpdateCrates(BonusCrate crateCollisionCandidate, Level level)
        {
            CratesBoundToTile.Remove(crateCollisionCandidate);

            if (CratesBoundToTile.Count > 0)
            {
                // Going from the lowest crate up, crates below the removed one are skipped, and
                // the first crate not affected by gravity stops the cascade.
                var ordered = CratesBoundToTile.OrderBy(c => c.Position.Y);
                BonusCrate previousCrate = null;

                foreach (var o in ordered)
                {
                    if (o.Position.Y < crateCollisionCandidate.Position.Y)
                        continue;

                    if (o.IsAffectedByGravity == false)
                        break;

                    o.AdjustY = true;
                    // Each falling crate targets the slot under it. With the removed crate at Y 1
                    // and crates at 2 and 3, the crate at 2 gets ExpectedY 1 and the one at 3 gets
                    // ExpectedY 2.
                    o.ExpectedY = previousCrate == null ? crateCollisionCandidate.Position.Y : previousCrate.Position.Y;
                    previousCrate = o;

                }
            }

            IsJumpingPlace = false;
            IsBlockedByCrate = false;

            // Only gravity crates count: one makes a jumping place, two or more block the tile,
            // and none leaves both flags false.
            if (CratesBoundToTile.Count(c => c.IsAffectedByGravity) == 1)
                IsJumpingPlace = true;
            else if (CratesBoundToTile.Count(c => c.IsAffectedByGravity) > 1)
                IsBlockedByCrate = true;


            // The ground is raised one unit above the highest ExpectedY, and it unblocks half a
            // unit lower: a highest ExpectedY of 2 gives FloatingGroundY 3 and UnblockLevel 2.5.
            // Ground raised by crates is reset to 0 only if the crate flag says crates caused it.
            if (IsJumpingPlace == false && CratesBoundToTile.Count > 0)
            {
                var max = CratesBoundToTile.Max(c => c.ExpectedY) + 1;
                FloatingGroundY = max;
                IsFloatingGround = true;
                UnblockLevel = max - 0.5f;
                _floatingGroundDueToCrates = true;
            }
            else if(_floatingGroundDueToCrates == true)
            {
                UnblockLevel = 0.0f;
                IsFloatingGround = false;
                FloatingGroundY = 0.0f;
            }

            // Taken together, the two tests pass only when the tile ends neither blocked nor a
            // jumping place; then the neighbours stop treating this tile as blocked.
            if (CratesBoundToTile.Count == 0 || IsBlockedByCrate == false)
            {
                if (IsJumpingPlace == false || IsBlockedByCrate == true)
                    UpdateNeighboringTileBlocks(level);
            }
        }

        /// <summary>
        /// Reclassifies a tile that holds crates and is not yet a jumping place. Unlike the
        /// overload above, it uses the crates' current Position.Y rather than ExpectedY, and it
        /// leaves the neighbours unchanged.
        /// </summary>
        public void UpdateCrates()
        {
            if (IsJumpingPlace == false && CratesBoundToTile.Count > 0)
            {
                IsJumpingPlace = false;
                IsBlockedByCrate = false;

                if (CratesBoundToTile.Count(c => c.IsAffectedByGravity) == 1)
                    IsJumpingPlace = true;
                else if (CratesBoundToTile.Count(c => c.IsAffectedByGravity) > 1)
                    IsBlockedByCrate = true;

                if (IsJumpingPlace == false && CratesBoundToTile.Count > 0)
                {
                    var max = CratesBoundToTile.Max(c => c.Position.Y) + 1;
                    FloatingGroundY = max;
                    IsFloatingGround = true;
                    UnblockLevel = max - 0.5f;
                    _floatingGroundDueToCrates = true;
                }
                else if (_floatingGroundDueToCrates == true)
                {
                    UnblockLevel = 0.0f;
                    IsFloatingGround = false;
                    FloatingGroundY = 0.0f;
                }
            }
        }

        /// <summary>
        /// Editor round trip of CheckPoint as a one-element array; a null CheckPoint makes the
        /// nullable-to-float cast throw InvalidOperationException.
        /// </summary>
        public float[] EditorReturnAsArray()
        {
            List<float> floats = new List<float>();
            floats.Add((float)this.CheckPoint);
            return floats.ToArray();
        }

        /// <summary>
        /// Only the first element is read, and it is truncated toward zero, so 3.7 becomes
        /// checkpoint 3.
        /// </summary>
        public void EditorSetValuesFromArray(float[] arr)
        {
            var list = arr.ToList();
            CheckPoint = (int)list[0];
        }


        /// Valid floating ground - happens when crate jumps off the tile
        /// Negative floating ground we need to prevent
        public bool IsValidFloatingGround(LevelTile tile)
        {
            // Compares this tile's OrgPositionY with the lowest vertex height of the given tile.
            float tileY = tile.VerticesArray.Min(m => m.Position.Y);

            if (OrgPositionY < tileY)
                return false;

            return true;
        }

        /// <summary>
        /// The snapshot stores the FloatingGroundY getter's value, so a missing height is saved as
        /// OrgPositionY. Crate editor ids are saved but not read back by RestoreTileFromSimplified.
        /// </summary>
        internal void UpdateTileSimplified()
        {
            LevelTileSimplified = new TileSimplified()
            {
                CrateBoundEditorId = CratesBoundToTile.Select(x => x.EditorId).ToList(),
                FloatingGroundY = FloatingGroundY,
                IsBlockedByCrate = IsBlockedByCrate,
                IsFloatingGround = IsFloatingGround,
                IsFloatingGroundDueToCrates = _floatingGroundDueToCrates,
                IsJumpingPlace = IsJumpingPlace,
                UnblockLevel = UnblockLevel
            };
        }

        /// <summary>
        /// Does nothing until UpdateTileSimplified has run once. The bound crate list and the
        /// side-block flags are left unchanged.
        /// </summary>
        internal void RestoreTileFromSimplified()
        {
            if (LevelTileSimplified != null)
            {
                FloatingGroundY = LevelTileSimplified.FloatingGroundY;
                IsBlockedByCrate = LevelTileSimplified.IsBlockedByCrate;
                IsFloatingGround = LevelTileSimplified.IsFloatingGround;
                _floatingGroundDueToCrates = LevelTileSimplified.IsFloatingGroundDueToCrates;
                IsJumpingPlace = LevelTileSimplified.IsJumpingPlace;
                UnblockLevel = LevelTileSimplified.UnblockLevel;
            }
        }
    }
}
