/*
 * Runs the per-frame game logic for one level. That covers deciding which tiles, doodads and items
 * are visible, animating items, checkpoints, crates, enemies and wind, tracking achievements,
 * driving particle systems, moving the camera smoothly and playing the player's death sequence. It
 * can run as one call, UpdateGameLogic, or split into UpdateGameLogicSync, UpdateGameLogicNotSync
 * and PostUpdateGameLogicNotSync, which hand work to each other through fields such as
 * _tileIndexes, the grass and foliage element lists, the water tile lists and
 * _needForUpdateTilesDoodadsVisible. When a visibility refresh is needed, successive refreshes
 * alternate between a tile pass and a doodad pass through _prepareTilesDoodadsFlag, and the very
 * first refresh does both. New doodad index lists go into a pending field through the DoodIndexes
 * setter and become the published list only at a swap near the end of each update.
 */
using MideRo.Audio;
using MideRo.Audio.AudioLevel;
using MideRo.Graphics;
using MideRo.Graphics.Abstract;
using MideRo.Graphics.Grass;
using MideRo.Graphics.Leaf;
using MideRo.Graphics.FoliagePositioned;
using MideRo.Graphics.Lights;
using MideRo.Graphics.ModelBase;
using MideRo.Graphics.ModelBillBoards;
using MideRo.Graphics.Particles;
using MideRo.Graphics.Reflections;
using MideRo.Graphics.SmokeFireParticles;
using MideRo.Graphics.Water;
using MideRo.Graphics.Crows;
using MideRo.Graphics.VolumetricClouds;
using MideRo.Graphics.ResurrectionParticles;
using MideRo.Graphics.FakeShadows;
using MideRo.Graphics.EnemyLifeBar;
using MideRo.Others.Milkshape;
using MideRo.Logics.Boss;
using MideRo.Logics.CutScene;
using MideRo.Logics.Simplified;
using MideRo.Logics.WarpRoom;
using MideRo.Phone;
using MideRo.Player;
using MideRo.Screens;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using FennoLia.Phone;

namespace MideRo.Logics
{
    /// <summary>
    /// Holds references to the level, camera, player and rendering subsystems given to the
    /// constructor, plus the per-frame state that carries visibility results from one update pass
    /// to the next.
    /// </summary>
    public class GameLogic
    {
        private readonly Camera _cam;
        private readonly Level _level;
        private readonly Player.Player _player;
        private readonly LightManager _lightManager;
        private readonly ParticlesManager _particlesManager;
        private readonly GrassSystem _grassSystem;
        private FoliageSystem _foliageSystem;
        private readonly SmokeFireParticleManager _smokeFireParticleManager;
        private readonly CloudManager _cloudManager;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first CleanOldDoodadsMemory call always runs; after
        /// that it limits that cleanup to once every five seconds.
        /// </summary>
        private DateTime _lastMemoryCleanupTime;
        /// <summary>
        /// The full list of 2D particle systems. The constructor also scans it to find the leaf,
        /// resurrection and enemy life bar systems, and every particle update pass iterates it.
        /// </summary>
        private readonly List<IParticles2D> _particleSystems;
        private readonly ResParticleSystem _resParticleSystem;
        private readonly LeafSystem _leafSystem;
        private readonly ModelBillBoardSystem _modelBillBoardSystem;
        private readonly WaterThreadedDrawCalls _waterThreadedDrawCalls;
        private readonly CrowSystem _crowSystem;
        private readonly FakeShadowSystem _fakeShadowSystem;
        private readonly EnemyLifeBarSystem _enemyLifebarSystem;
        /// <summary>
        /// Has a value only while the fallback explosion animation is playing.
        /// ProcessAttackedCrates sets it 1500 ms ahead, and UpdateFakeExplosion clears it once that
        /// moment has passed.
        /// </summary>
        private DateTime? _fakeExplosionEndTime;
        private readonly AudioManager _audioManager;
        /// <summary>
        /// One shared generator for item bounce offsets, initial wind offsets, ghost death sounds
        /// and scrap creation.
        /// </summary>
        private readonly Random _random;
        /// <summary>
        /// Last camera state seen by IsNeedForUpdateTilesDoodadsVisible. Vector3.Zero here means no
        /// camera position has been recorded yet.
        /// </summary>
        private Vector3 _lastCameraPosition = Vector3.Zero;
        private float _lastCameraLeftRight;
        private float _lastCameraUpDown;
        /// <summary>
        /// Times a whole sync or combined update. It is reset at the start of each, and its result
        /// goes into GameLogicMiliseconds.
        /// </summary>
        private readonly Stopwatch _sw;
        /// <summary>
        /// True means the next visibility refresh does the tile pass, false means it does the
        /// doodad pass. Every refresh flips it, so the two passes alternate.
        /// </summary>
        private bool _prepareTilesDoodadsFlag = true;
        /// <summary>
        /// Makes the first refresh run both the tile pass and the doodad pass. It is cleared at the
        /// end of that refresh.
        /// </summary>
        private bool _firstRun = true;
        /// <summary>
        /// Duration of the last UpdateGameLogicNotSync call in Stopwatch ticks, not milliseconds.
        /// </summary>
        private long _nonSyncThreadTime;
        /// <summary>
        /// The sync half's answer to whether tiles and doodads need a refresh, which the non-sync
        /// half reads instead of asking the camera a second time.
        /// </summary>
        private bool _needForUpdateTilesDoodadsVisible;
        /// <summary>
        /// Built by the sync tile pass and read by the non-sync doodad pass to update grass and
        /// foliage. It stays null until the first tile pass has run.
        /// </summary>
        private HashSet<int> _tileIndexes;
        /// <summary>
        /// These two lists are filled by the non-sync doodad pass when water quality is 4 or
        /// higher. The sync doodad pass then post-processes them.
        /// </summary>
        private List<int> _tileReflectionIndexes = new List<int>();
        private List<int> _tileRefractionIndexes = new List<int>();
        /// <summary>
        /// Grass and foliage elements are computed in the non-sync half. The sync tile pass turns
        /// them into instances, so instances always come from the previously computed elements.
        /// </summary>
        private List<GrassElement> _grassElements = new List<GrassElement>();
        private List<FoliageElement> _foliageElements = new List<FoliageElement>();
        /// <summary>
        /// Cleared when the player respawns at a checkpoint in ManagePlayerDeath.
        /// </summary>
        public bool AndroidFirstRunLogic;
        /// <summary>
        /// Re-entry guard for UpdateGameLogic. While it is true, further calls return without doing
        /// anything.
        /// </summary>
        public bool IsProcessing;
        /// <summary>
        /// Both eligibility flags start true and are only ever set to false within this instance.
        /// Once lost, these achievements cannot be earned until a new GameLogic is built.
        /// </summary>
        private bool _canEarnThePursuitAchievement = true;
        private bool _canEarnMageDimensionAchievement = true;
        /// <summary>
        /// Each track holds distinct editor ids collected toward one achievement. A list is
        /// allocated only when the level id matches its achievement, so on other levels it stays
        /// null.
        /// </summary>
        private List<int> _mageDimensionChessboardAchievementTrack;
        private List<int> _mageDimensionMazeAchievementTrack;
        private List<int> _mesosoicParkAchievementTrack;
        private List<int> _rockyPassageAchievementTrack;
        private List<int> _desertAchievementTrack;
        /// <summary>
        /// Double buffer for the visible doodad indexes. _doodIndexes is the published list that
        /// readers see; _tmpDoodIndexes holds the next list until the swap at the end of an update.
        /// </summary>
        private List<int> _doodIndexes = new List<int>();
        private List<int> _tmpDoodIndexes = new List<int>();

        /// <summary>
        /// Stopwatch ticks measured by UpdateGameLogicNotSync.
        /// </summary>
        public long NonSyncThreadTime
        {
            get { return _nonSyncThreadTime; }
        }

        /// <summary>
        /// The getter returns the published list, but the setter only writes the pending list. A
        /// read right after an assignment therefore still returns the previous list, until an
        /// update copies _tmpDoodIndexes into _doodIndexes.
        /// </summary>
        public List<int> DoodIndexes
        {
            get { return _doodIndexes; }
            set { _tmpDoodIndexes = value; }
        }

        /// <summary>
        /// The subset of visible doodad indexes whose doodad is an enemy. The fake shadow update
        /// reads it.
        /// </summary>
        public List<int> DoodEnemyIndexes = new List<int>();

        /// <summary>
        /// Set when a jump should cause a water splash. It is consumed the next time splashes are
        /// processed for a player in a water sector.
        /// </summary>
        public bool PlayerJumpSplash { get; set; }
        /// <summary>
        /// Forces a visibility refresh. Enemy and crate removal set it, and only a doodad pass
        /// clears it, so the forced refresh lasts until both passes have run.
        /// </summary>
        public bool ForceTilesObjectsUpdate { get; set; }
        public int TilesDrewNumber { get; private set; }
        public int DoodadsDrewNumber { get; private set; }
        public int ItemsCratesDrewNumber { get; private set; }
        public long GameLogicMiliseconds { get; private set; }
        /// <summary>
        /// True exactly while _fakeExplosionEndTime has a value.
        /// </summary>
        public bool IsFakeExplosionEnabled
        {
            get
            {
                return _fakeExplosionEndTime.HasValue;
            }
        }
        public LeafSystem LeafSystem
        {
            get { return _leafSystem; }
        }
        public ScreenManager ScreenManager { get; private set; }
        public Reflections Reflections { get; set; }

        /// <summary>
        /// Stores the dependencies, gives the player a back-reference to this instance, allocates
        /// the achievement tracks for the current level id, and picks the specialised systems out
        /// of the particle list.
        /// </summary>
        public GameLogic(Camera cam, Level level, Player.Player player, LightManager lightManager, ParticlesManager particlesManager, GrassSystem grassSystem, FoliageSystem foliageSystem,
            SmokeFireParticleManager smokeFireParticleManager, CloudManager cloudManager, ScreenManager screen, List<IParticles2D> particleSystems, ModelBillBoardSystem modelBillBoardSystem, WaterThreadedDrawCalls waterThreadedDrawCalls, CrowSystem crowSystem, FakeShadowSystem fakeShadowSystem, AudioManager audioManager)
        {
            _random = new Random();
            _cam = cam;
            _level = level;
            _player = player;
            _lightManager = lightManager;
            _particlesManager = particlesManager;
            _grassSystem = grassSystem;
            _foliageSystem = foliageSystem;
            _smokeFireParticleManager = smokeFireParticleManager;
            _cloudManager = cloudManager;
            _modelBillBoardSystem = modelBillBoardSystem;
            ForceTilesObjectsUpdate = false;
            player.GameLogic = this;
            ScreenManager = screen;
            _particleSystems = particleSystems;
            _waterThreadedDrawCalls = waterThreadedDrawCalls;
            _crowSystem = crowSystem;
            _fakeShadowSystem = fakeShadowSystem;
            _audioManager = audioManager;

            // Only level ids 3, 4, 5 and 7 get track lists, and each only gets the lists its
            // achievement uses. Code that touches a track first checks the same level id, or is
            // called only from that level's logic.
            if (_level.Metadata.LevelId == 3)
            {
                _mageDimensionChessboardAchievementTrack = new List<int>();
                _mageDimensionMazeAchievementTrack = new List<int>();
            }
            else if (_level.Metadata.LevelId == 4)
            {
                _mesosoicParkAchievementTrack = new List<int>();
            }
            else if (_level.Metadata.LevelId == 5)
            {
                _rockyPassageAchievementTrack = new List<int>();
            }
            else if (_level.Metadata.LevelId == 7)
            {
                _desertAchievementTrack = new List<int>();
            }

            // If the list holds no system of a kind, its field stays null, and users of that field
            // check for null. If it holds several, the last one wins.
            foreach (IParticles2D system in particleSystems)
            {
                if (system is LeafSystem)
                {
                    _leafSystem = system as LeafSystem;
                }
                else if (system is ResParticleSystem)
                {
                    _resParticleSystem = system as ResParticleSystem;
                }
                else if (system is EnemyLifeBarSystem)
                {
                    _enemyLifebarSystem = system as EnemyLifeBarSystem;
                }
            }

            _sw = new Stopwatch();
        }

        /// <summary>
        /// Permanently rules out the level 3 mage dimension achievement for this instance.
        /// </summary>
        public void DisableMageDimensionAchievement()
        {
            _canEarnMageDimensionAchievement = false;
        }

        /// <summary>
        /// Runs every frame and checks the current level's achievement conditions. An unlock call
        /// is repeated on every frame its condition still holds; nothing here remembers that it has
        /// already been sent.
        /// </summary>
        private void ProcessAchievementsInGame()
        {
            if (_level.Metadata.LevelId == 1)
            {
                // Entering the box 160 < X < 163.5, -17 < Z < -16 forfeits the pursuit
                // achievement. A player at X 162, Z -16.5 loses it, and one who reaches X > 164
                // without ever touching that box earns it.
                if (_player.Position.X > 160 && _player.Position.X < 163.5 && _player.Position.Z > -17 && _player.Position.Z < -16)
                {
                    _canEarnThePursuitAchievement = false;
                }
                if (_canEarnThePursuitAchievement && _player.Position.X > 164)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_THE_PURSUIT");
                }
            }

            if (_level.Metadata.LevelId == 2)
            {
                // Unlocks on reaching 60 diamonds.
                if (_player.DiamondCount >= 60)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_DIAMONDS");
                }
            }

            if (_level.Metadata.LevelId == 3)
            {
                if (_canEarnMageDimensionAchievement && _player.Position.X > 222)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_MAGE_DIMENSION");
                }
                // Tracks hold distinct ids only. A count of 2 therefore means both chessboard ids,
                // 1 and 20, were collected, and a count of 5 means all five maze ids listed in
                // ProcessMageDimensionAchievement.
                if (_mageDimensionChessboardAchievementTrack.Count == 2)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_MAGE_DIMENSION_CHESSBOARD");
                }
                if (_mageDimensionMazeAchievementTrack.Count == 5)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_MAGE_DIMENSION_MAZE");
                }
            }

            if (_level.Metadata.LevelId == 4)
            {
                // ProcessMesosoicParkAchievement accepts ids 21–23 and 59–65, ten in all, so a
                // count of 10 means every one was collected.
                if (_mesosoicParkAchievementTrack.Count == 10)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_MESOSOIC_PARK");
                }
            }

            if (_level.Metadata.LevelId == 5)
            {
                // ProcessRockyPassageAchievement accepts ids 7–10 and 30–33, eight ids, matching
                // this count of 8.
                if (_rockyPassageAchievementTrack.Count == 8)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_ROCKY_PASSAGE");
                }
            }

            if (_level.Metadata.LevelId == 7)
            {
                // Unlocks once six distinct qualifying ids from ProcessDesertAchievement are in
                // the track.
                if (_desertAchievementTrack.Count == 6)
                {
                    PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_DESERT");
                }
            }
        }

        /// <summary>
        /// The non-sync half. On a doodad pass it works out the visible doodads, either from the
        /// standing tile's cache or with a full query. It updates grass and foliage from the last
        /// tile pass's _tileIndexes, sets enemy occlusion transparency, water doodads and
        /// smoke-fire particles, and builds the water tile lists for the sync half. It then runs
        /// the per-frame animations and collision updates, publishes the new doodad list and
        /// records its own duration.
        /// </summary>
        public void UpdateGameLogicNotSync(GameTime gameTime, bool isGame)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // These stay null on frames without a doodad pass. The publishing step below then
            // keeps the previous lists.
            List<int> doodIndexes = null;
            List<int> doodEnemyIndexes = null;

            // The condition is taken as UpdateGameLogicSync last computed it, so both halves agree
            // on whether this frame is a refresh: asking the camera again here would find the
            // change already consumed. Only the sync side flips the shared flag.
            bool needForUpdateTilesDoodadsVisible = _needForUpdateTilesDoodadsVisible;
            // A boss level can force a refresh through the boss controller, in addition to
            // whatever the sync half decided.
            if (_level.Boss != null)
            {
                needForUpdateTilesDoodadsVisible = needForUpdateTilesDoodadsVisible || BossController.Instance.ForceUpdateTilesDoodads;
            }

            // Refreshes happen only when one is forced or the camera is still moving toward its
            // desired position. Once the camera has settled with no flag set, the previous
            // visibility results stay in use.
            if (ForceTilesObjectsUpdate || PersistedBetweenLevels.UpdateCameraPosition || PersistedBetweenLevels.ForceUpdateCamera || _cam.CameraPosition != _cam.CameraPositionDesired)
            {
                if (needForUpdateTilesDoodadsVisible)
                {
                    // This is the doodad half of the alternation. It reads _prepareTilesDoodadsFlag
                    // as the last sync refresh left it: false after a tile pass.
                    if (!_prepareTilesDoodadsFlag || _firstRun)
                    {
                        // The tile the player stands on can cache the editor ids of the doodads
                        // visible from it. Reusing them turns the frustum query into one lookup
                        // per cached id.
                        if (_player.TileStandingOn != null && _player.TileStandingOn.CachedDoodadsEditorIds != null)
                        {
                            doodIndexes = GetDoodIndexesFromCache(_player.TileStandingOn.CachedDoodadsEditorIds);
                        }
                        else
                        {
                            // Full visibility query. On Regular and Autorun levels it also fills
                            // the standing tile's cache, so later frames on the same tile take the
                            // cached branch.
                            doodIndexes = Drawings.PrepareDoodadsToDrawGeneral(_player, _level, _cam, ScreenManager.CurrentScreen);

                            if (_player.TileStandingOn != null)
                            {
                                // Caching is limited to Regular and Autorun levels. Other kinds
                                // always run the full query.
                                if (_level.Metadata.LevelKind == LevelKind.Regular || _level.Metadata.LevelKind == LevelKind.Autorun)
                                {
                                    // The cache stores editor ids rather than list indexes.
                                    // GetDoodIndexesFromCache maps them back to current positions
                                    // in _level.Doodads.
                                    _player.TileStandingOn.CachedDoodadsEditorIds = SetCachedDoodads(doodIndexes);
                                }
                            }
                        }

                        // Grass and foliage need the tile set from a tile pass, so they are
                        // skipped until the sync half has produced one.
                        if (_tileIndexes != null)
                        {
                            if (_grassSystem != null)
                            {
                                _grassElements = _grassSystem.Update(_tileIndexes, _player);
                            }

                            if (_foliageSystem != null)
                            {
                                _foliageElements = _foliageSystem.Update(gameTime, _player, _tileIndexes);
                            }
                        }

                        // Enemy filtering and occlusion transparency are gameplay-only. Outside
                        // the game or during cutscenes, DoodEnemyIndexes keeps its last value.
                        if (isGame && _level.LevelKind != LevelKind.CutScene)
                        {
                            doodEnemyIndexes = doodIndexes.Where(i => _level.Doodads[i].IsEnemy).ToList();
                            MakeOccludingModelsTransparent(doodIndexes);
                        }

                        if (Settings.WaterQuality > 1 && _player.DrawWaterSector)
                        {
                            // Keeps only the water-related doodads that are also visible this
                            // pass, so water rendering draws nothing off-screen.
                            _level.Water.LevelDoodadsIndexesWaterToDraw = PrepareDoodadsToDrawForWater(_level.Water.LevelDoodadsIndexesWater, doodIndexes);
                        }

                        if (Settings.IsSmokeFireParticleSystemEnabled)
                        {
                            ManageDoodadsSmokeFireParticles(doodIndexes, _level, _player, _cam);
                        }

                        // Reports the size of this pass's doodad list, which may have come from
                        // the cache.
                        DoodadsDrewNumber = doodIndexes.Count;

                        Drawings.PrepareDustPositionedToDraw(_player, _level);

                        // At water quality 4 and above, the reflection and refraction tile lists
                        // are built here. They are left in fields for the sync doodad pass to
                        // post-process.
                        if (Settings.WaterQuality >= 4)
                        {
                            _tileReflectionIndexes = Drawings.PrepareTilesToDrawForWaterReflection(_player, _level, _cam);
                            _tileRefractionIndexes = Drawings.PrepareTilesToDrawForWaterRefraction(_player, _level, _cam);
                        }
                    }
                }
            }

            // SimulateWind walks the published DoodIndexes list, not the list computed above, so
            // newly visible doodads start swaying one swap later.
            SimulateWind(gameTime);
            // Receives this frame's local list, which is null when no doodad pass ran.
            _level.UpdateDoodadsWorldMatrices(doodIndexes);

            if (isGame && _level.LevelKind != LevelKind.CutScene)
            {
                BounceCheckPoints(gameTime);
                ProcessRemovedCheckPoints(gameTime);
                UpdateModelsTransparency();
                UpdateFakeExplosion(gameTime);
                UpdatePlayerShield(gameTime);

                _player.UpdateBoundingBox();
                _player.CheckForCollistionsWithDeathPlaces(_level);

                // UpdateEnemiesBoundingBoxes iterates the published list, so it is guarded against
                // null here.
                if (DoodIndexes != null)
                {
                    UpdateEnemiesBoundingBoxes();
                }
            }

            // Goes through the DoodIndexes setter into the pending field. The enemy list is
            // assigned directly and is visible at once.
            if (doodIndexes != null)
            {
                DoodIndexes = doodIndexes;
                if (doodEnemyIndexes != null)
                {
                    DoodEnemyIndexes = doodEnemyIndexes;
                }
            }

            if (isGame && _level.LevelKind != LevelKind.CutScene && _fakeShadowSystem != null)
            {
                _fakeShadowSystem.Update(gameTime, _level, DoodEnemyIndexes, _player);
            }

            // Publishes the pending list. From here on, DoodIndexes returns whatever was last
            // assigned through the setter, including the list just stored above.
            _doodIndexes = _tmpDoodIndexes;

            if (Settings.AreCrowsEnabled)
            {
                _crowSystem.Update(gameTime, _player);
            }

            ProcessAchievementsInGame();

            // Refreshes vertices for every particle system except the model billboard one, which
            // UpdateParticlesFromDictionary handles.
            UpdateParticlesVerticesFromDictionary(gameTime);

            if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
                Settings.BatteryLevel = PhoneHelpersLibrary.Instance.GetBatteryLevel();

            sw.Stop();
            // Stored in ticks. Converting to milliseconds needs Stopwatch.Frequency.
            _nonSyncThreadTime = sw.ElapsedTicks;
        }

        /// <summary>
        /// The sync half. It handles the game-over screen, enemy hit and removal, and camera
        /// updates, then decides whether a visibility refresh is needed. A tile pass computes
        /// _tileIndexes and instances the grass and foliage prepared by the non-sync half. A doodad
        /// pass prepares items and crates, post-processes the water tile lists, clears the one-shot
        /// refresh flags and frees old doodads. Item, crate, light, doodad, water, particle, cloud,
        /// boost and boss updates follow.
        /// </summary>
        public void UpdateGameLogicSync(GameTime gameTime, bool isGame)
        {
            _sw.Reset();
            _sw.Start();
            GameLogicStatistics stats = new GameLogicStatistics();
            Stopwatch subTimer = new Stopwatch();
            // The game-over screen is scheduled by time. The first frame after that moment adds
            // the screen and clears the time, so it is added only once.
            if (_player.ShowGameOverScreenTime != null)
            {
                if (DateTime.Compare(DateTime.Now, _player.ShowGameOverScreenTime.Value) > 0)
                {
                    ScreenManager.CurrentScreen = Screens.Screens.GameOverScreen;
                    ScreenManager.AddScreen(new GameOverScreen(), null);
                    _player.ShowGameOverScreenTime = null;
                }
            }
            if (isGame && _level.LevelKind != LevelKind.CutScene)
            {
                ProcessAttackedEnemies(_level, _player);
                ProcessRemovedEnemies(gameTime);
            }


            subTimer.Start();
            // A forced camera update is run here, but its flag is cleared only by a doodad pass,
            // so the camera keeps being recomputed each frame until then.
            if (PersistedBetweenLevels.ForceUpdateCamera)
            {
                _cam.UpdateCamera();
            }

            if (isGame && _level.HasFloatingGrounds)
            {
                _player.FixPositionOnFloatingGround(_cam, _level);
            }
            // A one-shot camera reposition, skipped during cutscenes and while the warp room
            // diamond check is initialised.
            if (PersistedBetweenLevels.UpdateCameraPosition && _level.LevelKind != LevelKind.CutScene && !WarpRoomController.Instance.IsCheckForDiamondsInitialized)
            {
                _cam.UpdateCameraPosition(_player, _level);
                PersistedBetweenLevels.UpdateCameraPosition = false;
            }
            subTimer.Stop();
            stats.UpdateCamera = subTimer.ElapsedTicks;
            subTimer.Reset();

            // IsNeedForUpdateTilesDoodadsVisible records the camera state it compares against, so
            // it must be asked once per frame. Because || short-circuits, it is not called at all
            // while ForceTilesObjectsUpdate is set, and its stored camera state stays stale until
            // then.
            bool needForUpdateTilesDoodadsVisible = (ForceTilesObjectsUpdate || IsNeedForUpdateTilesDoodadsVisible(_cam) || CutSceneController.Instance.ForceUpdateTilesDoodads);
            if (_level.Boss != null)
            {
                needForUpdateTilesDoodadsVisible = needForUpdateTilesDoodadsVisible || BossController.Instance.ForceUpdateTilesDoodads;
            }

            if (ForceTilesObjectsUpdate || PersistedBetweenLevels.UpdateCameraPosition || PersistedBetweenLevels.ForceUpdateCamera ||
                _cam.CameraPosition != _cam.CameraPositionDesired)
            {          
                if (needForUpdateTilesDoodadsVisible)
                {
                    subTimer.Start();
                    // Tile pass. It runs when the flag is true, and on the first refresh together
                    // with the doodad pass.
                    if (_prepareTilesDoodadsFlag || _firstRun)
                    {
                        // Stored in a field because the non-sync half reads it for its grass and
                        // foliage update.
                        _tileIndexes = Drawings.PrepareTilesToDrawGeneral(_player, _level, _cam);
                        Drawings.CalculateFloorInstancingInvoke(_tileIndexes, _level);
                        TilesDrewNumber = _tileIndexes.Count;

                        // Uploads instances from the elements the non-sync half last computed.
                        // Those came from the _tileIndexes of an earlier tile pass, not the set
                        // just built.
                        if (_grassSystem != null)
                        {
                            _grassSystem.UpdateInstances(_grassElements);
                        }

                        if (_foliageSystem != null)
                        {
                            _foliageSystem.UpdateInstances(_foliageElements);
                        }
                    }

                    // Doodad pass of the sync half. It runs when the flag is false, and on the
                    // first refresh.
                    if (!_prepareTilesDoodadsFlag || _firstRun)
                    {
                        List<int> itemsCratesToDraw = Drawings.PrepareItemsCratesToDrawGeneral(_player, _level, _cam);
                        ItemsCratesDrewNumber = itemsCratesToDraw.Count;

                        if (Settings.WaterQuality >= 4)
                        {
                            // Post-processes the reflection and refraction tile lists last built
                            // by the non-sync half. The foliage system is passed by ref, so the
                            // call may replace _foliageSystem.
                            Drawings.PostPrepareTilesToDrawForWaterReflection(_tileReflectionIndexes, _player, _level, _cam, ref _foliageSystem);
                            Drawings.PostPrepareTilesToDrawForWaterRefraction(_tileRefractionIndexes, _player, _level, _cam);
                        }

                        // The one-shot refresh requests are cleared only in the doodad pass. For
                        // example, a ForceTilesObjectsUpdate raised while the flag is true gets a
                        // tile pass first, the flag flips to false, and the next refresh runs the
                        // doodad pass and clears the request.
                        if (PersistedBetweenLevels.ForceUpdateCamera)
                        {
                            PersistedBetweenLevels.ForceUpdateCamera = false;
                        }

                        if (ForceTilesObjectsUpdate)
                        {
                            ForceTilesObjectsUpdate = false;
                        }

                        if (PersistedBetweenLevels.UpdateCameraPosition)
                        {
                            PersistedBetweenLevels.UpdateCameraPosition = false;
                        }

                        if (CutSceneController.Instance.ForceUpdateTilesDoodads)
                        {
                            CutSceneController.Instance.ForceUpdateTilesDoodads = false;
                        }

                        // Throttled internally to once every five seconds. Doodads in the
                        // published DoodIndexes list are never freed.
                        CleanOldDoodadsMemory(_level, DoodIndexes);
                    }

                    // Any refresh asks the water renderer to redraw everything.
                    _waterThreadedDrawCalls.ForceRenderAll = true;
                    // Alternates the passes. With _firstRun false, the refreshes go tile, doodad,
                    // tile, doodad, and so on.
                    _prepareTilesDoodadsFlag = !_prepareTilesDoodadsFlag;
                    _firstRun = false;
                    subTimer.Stop();
                    stats.PrepareTilesDoodads = subTimer.ElapsedTicks;
                    subTimer.Reset();
                }
                // Particle systems update whenever the refresh gate is open, even on frames when
                // no pass ran.
                UpdateParticlesFromDictionary(gameTime, ref stats);
            }
            // Handed to UpdateGameLogicNotSync only after this refresh has flipped
            // _prepareTilesDoodadsFlag, so that half reads the two together.
            _needForUpdateTilesDoodadsVisible = needForUpdateTilesDoodadsVisible;

            // Runs every frame and works on a copy of the published doodad list.
            UpdateReflections();

            subTimer.Reset();

            if (isGame && Settings.IsPhone)
            {
                _player.Model.UpdateVerticesPhone();
                if (CutSceneController.Instance.IsFatherDwarfActive && CutSceneController.Instance.IsFatherDwarfVisible)
                {
                    CutSceneController.Instance.FatherDwarf.Model.UpdateVerticesPhone();
                }
            }

            subTimer.Start();
            BounceItems(gameTime);
            if (isGame && _level.LevelKind != LevelKind.CutScene)
            {
                _player.CheckForCollistionsWithItemsCrates(_level, _particlesManager);
                ProcessAttackedCrates(_level, _player);
            }

            // Set whenever an enemy or crate spawns an item. The water item list and the item sort
            // are redone once, then the flag is cleared.
            if (PersistedBetweenLevels.ItemWasSpawned)
            {
                if (_level.IsWaterDefined && Settings.PhoneType != PhoneType.Android)
                {
                    _level.Water.PrepareItemsCratesForWater(_level);
                }
                // RebuildItemIndexes and BounceItems work on positions in ItemsCrates, so the
                // order must be settled before they run.
                _level.SortItemsCrates();
                PersistedBetweenLevels.ItemWasSpawned = false;
            }

            if (isGame && _level.LevelKind != LevelKind.CutScene)
            {
                ProcessCratesAdjustments(gameTime);
                ProcessScraps(gameTime);
                ProcessRemovedItems(gameTime);
                // Rebuilt every game frame, because spawns, removals and sorting all change item
                // positions.
                RebuildItemIndexes(_level);
                subTimer.Stop();
                stats.ItemsCratesLogic = subTimer.ElapsedTicks;
                subTimer.Reset();
            }

            // Lights update on Android only when phone lights are enabled, and always on
            // Windows. Other phone types skip them here.
            if (Settings.PhoneType == PhoneType.Android)
            {
                if (Settings.ArePhoneLightsEnabled)
                {
                    _lightManager.Update(_level, _cam, _player);
                }
            }
            else if (!Settings.IsPhone) //Windows
            {
                _lightManager.Update(_level, _cam, _player);
            }

            subTimer.Start();
            // Moves and rotates only the doodads in the published list.
            _level.UpdateDoodads(gameTime, DoodIndexes, _modelBillBoardSystem);
            subTimer.Stop();
            stats.UpdateDoodadsRotableMovable = subTimer.ElapsedTicks;
            subTimer.Reset();
            _level.UpdateFloatingGroundElevators(gameTime);
            // Splash detection needs water quality above 0 and a water sector around the player.
            // It runs only while the player moves or a jump splash is pending.
            if (Settings.WaterQuality > 0 && _player.DrawWaterSector)
            {
                if (isGame)
                {
                    if (_player.IsMoving || PlayerJumpSplash)
                    {
                       UpdateWaterPlayerSplashes();

                        if (PlayerJumpSplash)
                        {
                            PlayerJumpSplash = false;
                        }
                    }
                }

            }
            subTimer.Start();
            _particlesManager.Update(gameTime);
            subTimer.Stop();
            stats.UpdateParticlesManager = subTimer.ElapsedTicks;
            subTimer.Reset();

            if (Settings.IsSmokeFireParticleSystemEnabled && _smokeFireParticleManager != null)
            {
                _smokeFireParticleManager.Update(gameTime);
            }

            // The clouds turn by a fixed angle each call, not one scaled by elapsed time, so the
            // turn speed depends on frame rate.
            if (_cloudManager != null)
            {
                _cloudManager.Rotate(Vector3.Up, 0.000050f);
                _cloudManager.Update(gameTime);
            }

            if (isGame)
            {
                // The running boost ends by wall-clock time on the first frame after
                // RunningBoostEndTime.
                if (_player.IsRunningBoostActive)
                {
                    DateTime now = DateTime.Now;
                    if (now > _player.RunningBoostEndTime.Value)
                    {
                        _player.IsRunningBoostActive = false;
                    }
                }

                // The jump boost raises the player by elapsed ms × 0.01 per frame until JumpBoostY
                // is reached, then snaps to it. A 16 ms frame adds 0.16, so a rise of 1.6 takes
                // ten such frames.
                if (_player.IsJumpBoostActive)
                {
                    if (_player.Position.Y >= _player.JumpBoostY)
                    {
                        _player.Position.Y = _player.JumpBoostY.Value;
                        _player.IsJumpBoostActive = false;
                    }
                    else
                    {
                        _player.IsJumping = true;
                        _player.Position.Y += (float)(gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f);
                    }
                }

                // Boss logic is not run while the pause screen is showing.
                if (_level.LevelKind == LevelKind.Boss && _level.Boss != null && ScreenManager.CurrentScreen != Screens.Screens.PauseScreen)
                {
                    ProcessBossLogic(gameTime);
                }
            }

            // Lets the phone helper library collect garbage when it reports low memory.
            if (PhoneHelpersLibrary.Instance.IsLowMemory())
            {
                PhoneHelpersLibrary.Instance.CleanPhoneMemoryGC();
            }

            _sw.Stop();
            GameLogicMiliseconds = _sw.ElapsedMilliseconds;
            stats.Total = _sw.ElapsedTicks;
        }

        /// <summary>
        /// Hands a copy of the published doodad list to the reflection system, so later swaps or
        /// edits of the list do not affect what it received. Nothing is prepared unless reflective
        /// areas are queued to draw.
        /// </summary>
        private void UpdateReflections()
        {
            if (Reflections != null && Drawings.ReflectiveAreasToDrawList != null && Drawings.ReflectiveAreasToDrawList.Any() && _doodIndexes != null)
            {
                var temp = new List<int>(_doodIndexes);
                Reflections.PrepareDoodadsPlayerToDraw(temp, _cam, _player.Position);
            }
        }

        /// <summary>
        /// Lets the life bar, leaf and fake shadow systems finish their non-sync work.
        /// UpdateGameLogic also calls it at its end.
        /// </summary>
        internal void PostUpdateGameLogicNotSync(bool isGame)
        {
            if (_enemyLifebarSystem != null)
            {
                _enemyLifebarSystem.PostUpdateNonSync();
            }

            if (_leafSystem != null)
            {
                _leafSystem.PostUpdateNonSync();
            }

            _fakeShadowSystem.PostUpdateNonSync();
        }

        /// <summary>
        /// Single-call variant that performs both halves itself. Tile and doodad passes alternate
        /// exactly as in the split form, but grass and foliage are computed and instanced in the
        /// same tile pass, and the water tile lists are built and post-processed within one doodad
        /// pass. Particle updates may run on a worker task, which is waited for before the doodad
        /// list is swapped and PostUpdateGameLogicNotSync runs.
        /// </summary>
        public void UpdateGameLogic(GameTime gameTime, bool isGame)
        {
            // A call made while another is still in progress does nothing at all for that frame.
            if (!IsProcessing)
            {
                IsProcessing = true;
                _sw.Reset();
                _sw.Start();
                GameLogicStatistics stats = new GameLogicStatistics();
                Stopwatch subTimer = new Stopwatch();
                // Achievements are checked at the start here, but at the end of
                // UpdateGameLogicNotSync in the split form.
                ProcessAchievementsInGame();

                if (_player.ShowGameOverScreenTime != null)
                {
                    if (DateTime.Compare(DateTime.Now, _player.ShowGameOverScreenTime.Value) > 0)
                    {
                        ScreenManager.CurrentScreen = Screens.Screens.GameOverScreen;
                        ScreenManager.AddScreen(new GameOverScreen(), null);
                        _player.ShowGameOverScreenTime = null;
                    }
                }

                if (isGame)
                {
                    if (Settings.IsPhone)
                    {
                        subTimer.Start();
                        _player.Model.UpdateVerticesPhone();
                        if (CutSceneController.Instance.IsFatherDwarfActive && CutSceneController.Instance.IsFatherDwarfVisible)
                        {
                            CutSceneController.Instance.FatherDwarf.Model.UpdateVerticesPhone();
                        }
                        subTimer.Stop();
                        stats.UpdateVerticesPhone = subTimer.ElapsedTicks;
                        subTimer.Reset();
                    }

                    if (_level.LevelKind != LevelKind.CutScene)
                    {
                        ProcessAttackedEnemies(_level, _player);
                        ProcessRemovedEnemies(gameTime);
                    }
                }

                if (Settings.AreCrowsEnabled)
                {
                    _crowSystem.Update(gameTime, _player);
                }


                subTimer.Start();
                if (PersistedBetweenLevels.ForceUpdateCamera)
                {
                    _cam.UpdateCamera();
                }

                if (isGame && _level.HasFloatingGrounds)
                {
                    _player.FixPositionOnFloatingGround(_cam, _level);
                }

                if (PersistedBetweenLevels.UpdateCameraPosition && _level.LevelKind != LevelKind.CutScene && !WarpRoomController.Instance.IsCheckForDiamondsInitialized)
                {
                    _cam.UpdateCameraPosition(_player, _level);
                    PersistedBetweenLevels.UpdateCameraPosition = false;
                }
                subTimer.Stop();
                stats.UpdateCamera = subTimer.ElapsedTicks;
                subTimer.Reset();

                // A fresh local on every call, so it is non-null only if particles are handed to a
                // worker later in this same call.
                Task prepareDoodadsParticlesVisibleToDrawTask = null;

                bool needForUpdateTilesDoodadsVisible = (ForceTilesObjectsUpdate || IsNeedForUpdateTilesDoodadsVisible(_cam) || CutSceneController.Instance.ForceUpdateTilesDoodads);
                if (_level.Boss != null)
                {
                    needForUpdateTilesDoodadsVisible = needForUpdateTilesDoodadsVisible || BossController.Instance.ForceUpdateTilesDoodads;
                }

                if (ForceTilesObjectsUpdate || PersistedBetweenLevels.UpdateCameraPosition || PersistedBetweenLevels.ForceUpdateCamera ||
                    _cam.CameraPosition != _cam.CameraPositionDesired)
                {
                    if (needForUpdateTilesDoodadsVisible)
                    {
                        subTimer.Start();
                        if (_prepareTilesDoodadsFlag || _firstRun)
                        {
                            // Kept local here. Unlike the split form, _tileIndexes is not updated.
                            HashSet<int> tilesToDraw = Drawings.PrepareTilesToDrawGeneral(_player, _level, _cam);
                            Drawings.CalculateFloorInstancingInvoke(tilesToDraw, _level);
                            TilesDrewNumber = tilesToDraw.Count;
                            if (_grassSystem != null)
                            {
                                _grassElements = _grassSystem.Update(tilesToDraw, _player);
                                _grassSystem.UpdateInstances(_grassElements);
                            }

                            if (_foliageSystem != null)
                            {
                                _foliageElements = _foliageSystem.Update(gameTime, _player, tilesToDraw);
                                _foliageSystem.UpdateInstances(_foliageElements);
                            }
                        }

                        if (!_prepareTilesDoodadsFlag || _firstRun)
                        {
                            if (_player.TileStandingOn != null && _player.TileStandingOn.CachedDoodadsEditorIds != null)
                            {
                                DoodIndexes = GetDoodIndexesFromCache(_player.TileStandingOn.CachedDoodadsEditorIds);
                            }
                            else
                            {
                                List<int> doodIndexes = Drawings.PrepareDoodadsToDrawGeneral(_player, _level, _cam, ScreenManager.CurrentScreen);
                                // Fills the pending list only. The published list changes at the
                                // swap near the end of this method.
                                DoodIndexes = doodIndexes;

                                if (_player.TileStandingOn != null)
                                {
                                    if (_level.Metadata.LevelKind == LevelKind.Regular || _level.Metadata.LevelKind == LevelKind.Autorun)
                                    {
                                        _player.TileStandingOn.CachedDoodadsEditorIds = SetCachedDoodads(doodIndexes);
                                    }
                                }
                            }

                            if (isGame)
                            {
                                // DoodIndexes still returns the list published at the end of the
                                // previous update, so the enemy subset, occlusion, smoke-fire and
                                // count below use that list, not the one just assigned.
                                DoodEnemyIndexes = DoodIndexes.Where(i => _level.Doodads[i].IsEnemy).ToList();
                                MakeOccludingModelsTransparent(DoodIndexes);
                            }

                            if (Settings.WaterQuality > 1 && _player.DrawWaterSector)
                            {
                                List<int> doodadIndexesForWater = DoodIndexes;
                                // On the first run the published list is still the initial empty
                                // one, so water uses the pending list just assigned through the
                                // setter.
                                if (_firstRun)
                                {
                                    doodadIndexesForWater = _tmpDoodIndexes;
                                }

                                _level.Water.LevelDoodadsIndexesWaterToDraw = PrepareDoodadsToDrawForWater(_level.Water.LevelDoodadsIndexesWater, doodadIndexesForWater);
                            }

                            if (Settings.IsSmokeFireParticleSystemEnabled)
                            {
                                ManageDoodadsSmokeFireParticles(DoodIndexes, _level, _player, _cam);
                            }

                            DoodadsDrewNumber = DoodIndexes.Count;

                            List<int> itemsCratesToDraw = Drawings.PrepareItemsCratesToDrawGeneral(_player, _level, _cam);
                            ItemsCratesDrewNumber = itemsCratesToDraw.Count;

                            // Reflection and refraction lists are built and post-processed in the
                            // same pass, so unlike the split form no fields carry them between
                            // calls.
                            if (Settings.WaterQuality >= 4)
                            {
                                var reflectionIndexes = Drawings.PrepareTilesToDrawForWaterReflection(_player, _level, _cam);
                                var refractionIndexes = Drawings.PrepareTilesToDrawForWaterRefraction(_player, _level, _cam);

                                Drawings.PostPrepareTilesToDrawForWaterReflection(reflectionIndexes, _player, _level, _cam, ref _foliageSystem);
                                Drawings.PostPrepareTilesToDrawForWaterRefraction(refractionIndexes, _player, _level, _cam);
                            }

                            Drawings.PrepareDustPositionedToDraw(_player, _level);

                            // One-shot requests are cleared only in the doodad pass, so a forced
                            // refresh runs both passes before it ends.
                            if (PersistedBetweenLevels.ForceUpdateCamera)
                            {
                                PersistedBetweenLevels.ForceUpdateCamera = false;
                            }

                            if (ForceTilesObjectsUpdate)
                            {
                                ForceTilesObjectsUpdate = false;
                            }

                            if (PersistedBetweenLevels.UpdateCameraPosition)
                            {
                                PersistedBetweenLevels.UpdateCameraPosition = false;
                            }

                            if (CutSceneController.Instance.ForceUpdateTilesDoodads)
                            {
                                CutSceneController.Instance.ForceUpdateTilesDoodads = false;
                            }

                            CleanOldDoodadsMemory(_level, DoodIndexes);
                        }

                        _waterThreadedDrawCalls.ForceRenderAll = true;
                        _prepareTilesDoodadsFlag = !_prepareTilesDoodadsFlag;
                        _firstRun = false;
                        subTimer.Stop();
                        stats.PrepareTilesDoodads = subTimer.ElapsedTicks;
                        subTimer.Reset();
                    }

                    // Particle updates move to a worker task only on devices with more than three
                    // logical processors that are not Android. The task is awaited before this
                    // method returns.
                    if (Settings.LogicalProcessorsNumber > 3 && Settings.PhoneType != PhoneType.Android)
                    {
                        if (prepareDoodadsParticlesVisibleToDrawTask == null || prepareDoodadsParticlesVisibleToDrawTask.IsCompleted)
                        {
                            // The lambda captures the local stats, so the worker writes its
                            // timings into this call's statistics object.
                            prepareDoodadsParticlesVisibleToDrawTask = new Task(() => UpdateParticlesFromDictionary(gameTime, ref stats));
                            prepareDoodadsParticlesVisibleToDrawTask.Start();
                        }
                    }
                    else
                    {
                        // Runs inline on Android and on machines with three or fewer logical
                        // processors.
                        UpdateParticlesFromDictionary(gameTime, ref stats);
                    }
                }

                UpdateReflections();

                subTimer.Start();
                SimulateWind(gameTime);
                subTimer.Stop();
                stats.SimulateWind = subTimer.ElapsedTicks;
                subTimer.Reset();

                // Checkpoints bounce even outside gameplay, but their removal animation runs only
                // in game.
                BounceCheckPoints(gameTime);
                if (isGame)
                {
                    ProcessRemovedCheckPoints(gameTime);
                }

                subTimer.Start();
                BounceItems(gameTime);
                if (isGame)
                {
                    _player.CheckForCollistionsWithItemsCrates(_level, _particlesManager);
                    ProcessAttackedCrates(_level, _player);
                }

                if (PersistedBetweenLevels.ItemWasSpawned)
                {
                    if (_level.IsWaterDefined && Settings.PhoneType != PhoneType.Android)
                    {
                        _level.Water.PrepareItemsCratesForWater(_level);
                    }
                    _level.SortItemsCrates();
                    PersistedBetweenLevels.ItemWasSpawned = false;
                }

                if (isGame)
                {
                    ProcessCratesAdjustments(gameTime);
                    ProcessScraps(gameTime);
                    ProcessRemovedItems(gameTime);
                    RebuildItemIndexes(_level);
                    subTimer.Stop();
                    stats.ItemsCratesLogic = subTimer.ElapsedTicks;
                    subTimer.Reset();
                }

                if (Settings.PhoneType == PhoneType.Android)
                {
                    if (Settings.ArePhoneLightsEnabled)
                    {
                        _lightManager.Update(_level, _cam, _player);
                    }
                }
                else if (!Settings.IsPhone) //Windows
                {
                    _lightManager.Update(_level, _cam, _player);
                }

                subTimer.Start();
                // Uses the published list, which at this point is still the previous update's.
                _level.UpdateDoodads(gameTime, DoodIndexes, _modelBillBoardSystem);
                subTimer.Stop();
                stats.UpdateDoodadsRotableMovable = subTimer.ElapsedTicks;
                subTimer.Reset();

                if (isGame)
                {
                    _player.UpdateBoundingBox();
                    _player.CheckForCollistionsWithDeathPlaces(_level);

                    if (DoodIndexes != null)
                    {
                        UpdateEnemiesBoundingBoxes();
                    }
                }

                _level.UpdateFloatingGroundElevators(gameTime);
                if (Settings.WaterQuality > 0 && _player.DrawWaterSector)
                {
                    if (isGame)
                    {
                        if (_player.IsMoving || PlayerJumpSplash)
                        {
                            UpdateWaterPlayerSplashes();

                            if (PlayerJumpSplash)
                            {
                                PlayerJumpSplash = false;
                            }
                        }
                    }
                }

                // Unlike the split form, this runs whether or not isGame is set.
                if (_fakeShadowSystem != null)
                {
                    _fakeShadowSystem.Update(gameTime, _level, DoodEnemyIndexes, _player);
                }

                subTimer.Start();
                _particlesManager.Update(gameTime);
                subTimer.Stop();
                stats.UpdateParticlesManager = subTimer.ElapsedTicks;
                subTimer.Reset();

                // Rebuilds world matrices for the published list after doodads, particles and wind
                // have changed them.
                _level.UpdateDoodadsWorldMatrices(DoodIndexes);

                if (Settings.IsSmokeFireParticleSystemEnabled && _smokeFireParticleManager != null)
                {
                    _smokeFireParticleManager.Update(gameTime);
                }

                if (_cloudManager != null)
                {
                    _cloudManager.Rotate(Vector3.Up, 0.000050f);
                    _cloudManager.Update(gameTime);
                }

                if (isGame)
                {
                    UpdateModelsTransparency();
                    UpdateFakeExplosion(gameTime);
                    UpdatePlayerShield(gameTime);

                    if (_player.IsRunningBoostActive)
                    {
                        DateTime now = DateTime.Now;
                        if (now > _player.RunningBoostEndTime.Value)
                        {
                            _player.IsRunningBoostActive = false;
                        }
                    }

                    if (_player.IsJumpBoostActive)
                    {
                        if (_player.Position.Y >= _player.JumpBoostY)
                        {
                            _player.Position.Y = _player.JumpBoostY.Value;
                            _player.IsJumpBoostActive = false;
                        }
                        else
                        {
                            _player.IsJumping = true;
                            _player.Position.Y += (float)(gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f);
                        }
                    }

                    if (_level.LevelKind == LevelKind.Boss && _level.Boss != null && ScreenManager.CurrentScreen != Screens.Screens.PauseScreen)
                    {
                        ProcessBossLogic(gameTime);
                    }
                }

                // Floor instancing tasks are added only once they have completed, so waiting on
                // them returns at once. Only a still-running particle task can block WaitAll.
                var tasksToWait = new List<Task>();

                if (Drawings.FloorInstancingTask != null && Drawings.FloorInstancingTask.IsCompleted)
                {
                    tasksToWait.Add(Drawings.FloorInstancingTask);
                }

                if (Drawings.FloorInstancingWaterReflectionTask != null && Drawings.FloorInstancingWaterReflectionTask.IsCompleted)
                {
                    tasksToWait.Add(Drawings.FloorInstancingWaterReflectionTask);
                }

                if (Drawings.FloorInstancingWaterRefractionTask != null && Drawings.FloorInstancingWaterRefractionTask.IsCompleted)
                {
                    tasksToWait.Add(Drawings.FloorInstancingWaterRefractionTask);
                }

                if (prepareDoodadsParticlesVisibleToDrawTask != null && !prepareDoodadsParticlesVisibleToDrawTask.IsCompleted)
                {
                    tasksToWait.Add(prepareDoodadsParticlesVisibleToDrawTask);
                }

                if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
                    Settings.BatteryLevel = PhoneHelpersLibrary.Instance.GetBatteryLevel();

                // Blocks until the particle worker finishes, so the swap and post-update below
                // never run while it still uses the lists.
                Task.WaitAll(tasksToWait.ToArray());

                if (PhoneHelpersLibrary.Instance.IsLowMemory())
                {
                    PhoneHelpersLibrary.Instance.CleanPhoneMemoryGC();
                }

                // Publishes the doodad list assigned earlier in this call, or the last one
                // assigned anywhere.
                _doodIndexes = _tmpDoodIndexes;

                _sw.Stop();
                GameLogicMiliseconds = _sw.ElapsedMilliseconds;
                stats.Total = _sw.ElapsedTicks;

                PostUpdateGameLogicNotSync(isGame);

                IsProcessing = false;
            }
        }

        /// <summary>
        /// Converts list indexes into stable editor ids, skipping null slots. For example, indexes
        /// [4, 9] whose doodads carry editor ids 120 and 305 are cached as [120, 305].
        /// </summary>
        private List<int> SetCachedDoodads(List<int> doodIndexes)
        {
            List<int> cachedDoodads = new List<int>();
            foreach (int index in doodIndexes)
            {
                if (_level.Doodads[index] != null)
                {
                    cachedDoodads.Add(_level.Doodads[index].EditorId);
                }
            }
            return cachedDoodads;
        }

        /// <summary>
        /// Maps each cached editor id back to its current position in _level.Doodads with a linear
        /// search, keeping the cache's order. The cost is one scan of the doodad list per cached
        /// id.
        /// </summary>
        private List<int> GetDoodIndexesFromCache(List<int> cachedDoodadsEditorIds)
        {
            List<int> doodadsFromCache = new List<int>();
            foreach (int editorId in cachedDoodadsEditorIds)
            {
                doodadsFromCache.Add(_level.Doodads.FindIndex(x => x.EditorId == editorId));
            }
            return doodadsFromCache;
        }

        private void ProcessBossLogic(GameTime gameTime)
        {
            // Converts the frame time to seconds: a 16 ms frame gives 0.016.
            float timeInSecs = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
            BossController.Instance.Update(gameTime, timeInSecs);
        }

        /// <summary>
        /// While the fallback explosion runs, each explosion doodad grows by elapsed ms × 0.002 and
        /// turns twice as fast. A 16 ms frame adds 0.032 to the scale and 0.064 to the Y rotation.
        /// The animation stops on the first frame past the end time.
        /// </summary>
        private void UpdateFakeExplosion(GameTime gameTime)
        {
            if (_fakeExplosionEndTime.HasValue)
            {
                float speedModifier = (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.002f;
                foreach (var doodad in _level.FireExplosionPhone)
                {
                    doodad.Scale = doodad.Scale + speedModifier;
                    doodad.Rotation.Y += 2 * speedModifier;
                    doodad.UpdateScaleWorldMatrix();
                }
                if (DateTime.Now > _fakeExplosionEndTime.GetValueOrDefault())
                {
                    _fakeExplosionEndTime = null;
                }
            }
        }

        /// <summary>
        /// Updates vertices of every particle system except the model billboard one, which
        /// UpdateParticlesFromDictionary updates itself.
        /// </summary>
        private void UpdateParticlesVerticesFromDictionary(GameTime gameTime)
        {
            foreach (IParticles2D system in _particleSystems)
            {
                if (!(system is ModelBillBoardSystem))
                {
                    system.UpdateVertices(_player, gameTime, this);
                }
            }
        }

        /// <summary>
        /// On Android, ModelBillBoardSystem gets a full Update and every other system only
        /// refreshes its buffers. Their vertices come from UpdateParticlesVerticesFromDictionary
        /// instead. Every other phone type runs a full Update on each system. In UpdateGameLogic
        /// this may run on a worker Task when more than three logical processors are present.
        /// </summary>
        private void UpdateParticlesFromDictionary(GameTime gameTime, ref GameLogicStatistics stats)
        {
            if (Settings.PhoneType == PhoneType.Android)
            {
                foreach (IParticles2D system in _particleSystems)
                {
                    if (system is ModelBillBoardSystem)
                    {
                        // any of mp3 dlls cannot be called from other thread but the main
                        // on low tiers all calls must be in one single thread
                        system.Update(_player, gameTime, this);
                    }
                    else
                    {
                        system.UpdateBuffers(gameTime, this);
                    }
                }
            }
            else
            {
                foreach (IParticles2D system in _particleSystems)
                {
                    system.Update(_player, gameTime, this);
                }
            }
        }

        /// <summary>
        /// Changes only doodads whose model appears in the camera transparency repository; all
        /// others are left as they are. Standard models go half-transparent when they touch the
        /// player's box, contain the camera, or sit between camera and player on X within 5 units
        /// on Z. Other kinds only react to the camera being inside them. Anything that matches none
        /// of these returns to opaque.
        /// </summary>
        private void MakeOccludingModelsTransparent(List<int> doodIndexes)
        {
            foreach (int doodIndex in doodIndexes)
            {
                Doodad doodad = _level.Doodads[doodIndex];
                if (PersistedBetweenLevels.Instance.ModelsCameraTransparentRepository.ContainsKey(doodad.ModelName))
                {
                    switch (PersistedBetweenLevels.Instance.ModelsCameraTransparentRepository[doodad.ModelName])
                    {
                        case ModelTransparencyKind.Standard:
                            {
                                if (doodad.BoundingSphere.Intersects(_player.BoundingBox))
                                {
                                    doodad.Transparency = 0.5f;
                                    doodad.IsTransparentDueToOcclusion = true;
                                }
                                else if (doodad.BoundingSphere.Contains(_cam.CameraPosition) == ContainmentType.Contains)
                                {
                                    doodad.Transparency = 0.5f;
                                    doodad.IsTransparentDueToOcclusion = true;
                                }
                                else if (doodad.Position.X > _cam.CameraPosition.X && doodad.Position.X < _player.Position.X
                                         && doodad.Position.Z - _player.Position.Z > -5 && doodad.Position.Z - _player.Position.Z < 5)
                                {
                                    doodad.Transparency = 0.5f;
                                    doodad.IsTransparentDueToOcclusion = true;
                                }
                                else
                                {
                                    doodad.Transparency = 1;
                                    doodad.IsTransparentDueToOcclusion = false;
                                }
                                break;
                            }
                        default:
                            {
                                if (doodad.BoundingSphere.Contains(_cam.CameraPosition) == ContainmentType.Contains)
                                {
                                    doodad.Transparency = 0.5f;
                                    doodad.IsTransparentDueToOcclusion = true;
                                }
                                else
                                {
                                    doodad.Transparency = 1;
                                    doodad.IsTransparentDueToOcclusion = false;
                                }
                                break;
                            }
                    }
                }
            }
        }

        private void UpdatePlayerShield(GameTime gameTime)
        {
            if (_player.Shield.IsVisible)
            {
                _player.Shield.Update(gameTime, _player.Position, _player.PlayerFacing);
            }
        }

        /// <summary>
        /// Intersect keeps the order of the water list and drops duplicates. Only water doodads
        /// that are also visible remain.
        /// </summary>
        private List<int> PrepareDoodadsToDrawForWater(List<int> levelDoodadsIndexesWater, List<int> doodIndexes)
        {
            List<int> levelDoodadsToDraw = levelDoodadsIndexesWater.Intersect(doodIndexes).ToList();
            return levelDoodadsToDraw;
        }

        /// <summary>
        /// Fades non-occlusion transparency back to opaque over the last 2000 ms before
        /// TransparencyEndTime. With 500 ms left, t = 1 − 500/2000 = 0.75, and once the end time
        /// has passed t is 1. Occlusion and permanent transparency are left to their own code.
        /// </summary>
        private void UpdateModelsTransparency()
        {
            foreach (int doodIndex in DoodIndexes)
            {
                Doodad doodad = _level.Doodads[doodIndex];
                if (doodad.Transparency < 1 && !doodad.IsTransparentDueToOcclusion && !doodad.IsPermanentlyTransparent)
                {
                    TimeSpan ts = doodad.TransparencyEndTime - DateTime.Now;
                    float t = 1 - (float)(ts.TotalMilliseconds / 2000);
                    if (ts.TotalMilliseconds <= 0)
                    {
                        t = 1;
                    }
                    doodad.Transparency = t;
                }
            }
        }

        /// <summary>
        /// At most every five seconds, walks the doodads in list order. It frees the enemy logic,
        /// the water entry and the leaf buffers of each doodad more than 10 units behind the player
        /// on X that is not in the given visible list, not already cleaned and not an enemy
        /// recorded at the player's last checkpoint.
        /// </summary>
        private void CleanOldDoodadsMemory(Level level, List<int> doodIndexes)
        {
            if ((DateTime.Now - _lastMemoryCleanupTime) > TimeSpan.FromSeconds(5))
            {
                int doodIndex = 0;
                foreach (Doodad doodad in level.Doodads)
                {
                    if (doodad.Position.X < _player.Position.X - 10 && !doodIndexes.Contains(doodIndex)
                        && !doodad.IsMemoryCleaned)
                    {
                        // Enemies listed at the last visited checkpoint keep their logic, since
                        // the player can still return to that checkpoint.
                        if (_player.LastCheckPointVisited.EnemiesSimplifieds.All(t => t.EditorId != doodad.EditorId))
                        {
                            // HACK for RAM and GC issue in Windows Phone
                            if (doodad.EnemyLogics != null)
                            {
                                doodad.EnemyLogics.Dispose();
                            }
                            // Marking the doodad cleaned stops later sweeps from disposing it a
                            // second time.
                            doodad.IsMemoryCleaned = true;
                            if (_level.Water.LevelDoodadsIndexesWater.Contains(doodIndex))
                            {
                                _level.Water.LevelDoodadsIndexesWater.Remove(doodIndex);
                            }

                            if (_leafSystem != null)
                            {
                                _leafSystem.RemoveOldLeavesBuffers(doodIndex);
                            }
                        }
                    }
                    // The walk stops at the first doodad whose X is ahead of the player, so later
                    // entries in the list are never examined.
                    if (doodad.Position.X > _player.Position.X)
                    {
                        break;
                    }
                    doodIndex++;
                }
                _lastMemoryCleanupTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Checkpoint markers in the disappear list spin and shrink for 500 ms after removal, then
        /// leave the list. They are collected first and removed after the loop, because a List
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private void ProcessRemovedCheckPoints(GameTime gameTime)
        {
            List<CheckPointVisualization> checkPointsToRemove = new List<CheckPointVisualization>();

            if (_level.CheckPointVisualizationsToDisappear != null)
            {
                foreach (CheckPointVisualization checkPoint in _level.CheckPointVisualizationsToDisappear)
                {
                    TimeSpan ms = DateTime.Now - checkPoint.RemovedTime;
                    if (ms.TotalMilliseconds >= 500
                        && _level.CheckPointVisualizationsToDisappear.Contains(checkPoint))
                    {
                        checkPointsToRemove.Add(checkPoint);
                        continue;
                    }
                    // Despite its name, this value is in milliseconds. A 16 ms frame adds 1.6 to
                    // the rotation and takes 0.016 off the scale.
                    float timeInSecs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                    checkPoint.Rotation.Y += timeInSecs * 0.1f;
                    checkPoint.Scale -= timeInSecs * 0.001f;
                }

                foreach (CheckPointVisualization checkPoint in checkPointsToRemove)
                {
                    _level.CheckPointVisualizationsToDisappear.Remove(checkPoint);
                }
            }
            checkPointsToRemove = null;
        }

        /// <summary>
        /// Bobs each checkpoint marker between MovePositionMin and MovePositionMax and spins it.
        /// Markers are visited in list order, and the loop stops at the first one at or beyond the
        /// forward view distance from the player.
        /// </summary>
        private void BounceCheckPoints(GameTime gameTime)
        {
            foreach (CheckPointVisualization checkPoint in _level.CheckPointVisualizations)
            {
                if (checkPoint.Position.X >= _player.Position.X + Settings.ViewUpwardsFrustum)
                {
                    break;
                }

                // Clamping first keeps a marker that starts outside its range inside it before it
                // moves.
                if (checkPoint.Position.Y > checkPoint.MovePositionMax)
                {
                    checkPoint.SetPositionY(checkPoint.MovePositionMax);
                }
                if (checkPoint.Position.Y < checkPoint.MovePositionMin)
                {
                    checkPoint.SetPositionY(checkPoint.MovePositionMin);
                }

                if (!checkPoint.BounceDown.HasValue)
                {
                    checkPoint.BounceDown = false;
                }

                if (checkPoint.BounceDown.HasValue)
                {
                    const float bounceSpeed = 0.000115f;
                    // 0.000115 per ms: a 16 ms frame moves the marker 0.00184. A marker that
                    // starts with no direction is set to move up.
                    float bounceModifier = bounceSpeed * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                    if (checkPoint.BounceDown.Value)
                    {
                        checkPoint.SetPositionY(checkPoint.Position.Y - bounceModifier);
                        if (checkPoint.Position.Y <= checkPoint.MovePositionMin)
                        {
                            checkPoint.BounceDown = false;
                        }
                    }
                    else
                    {
                        checkPoint.SetPositionY(checkPoint.Position.Y + bounceModifier);
                        if (checkPoint.Position.Y >= checkPoint.MovePositionMax)
                        {
                            checkPoint.BounceDown = true;
                        }
                    }
                }
                // Rotation grows by 0.0003 per ms, or 0.0048 on a 16 ms frame.
                checkPoint.Rotation.Y += 0.0003f * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Shrinks each dying enemy by elapsed ms × its logic scale × 0.0015 per frame. Once the
        /// scale drops below SmallScale, the enemy is deactivated, marked inactive in the water, a
        /// visibility refresh is forced and it leaves the disappear list.
        /// </summary>
        private void ProcessRemovedEnemies(GameTime gameTime)
        {
            if (_level.EnemiesToDisappear != null && _level.EnemiesToDisappear.Count > 0)
            {
                List<Doodad> enemiesToRemove = new List<Doodad>();
                foreach (Doodad enemy in _level.EnemiesToDisappear)
                {
                    if (enemy.Scale < enemy.EnemyLogics.SmallScale)
                    {
                        enemy.IsActive = false;
                        if (_level.IsWaterDefined)
                        {
                            _level.Water.DoodadSetInactive(enemy.Index);
                        }
                        ForceTilesObjectsUpdate = true;
                        enemiesToRemove.Add(enemy);
                        continue;
                    }

                    float timeInSecs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                    enemy.Scale = enemy.Scale - timeInSecs * enemy.EnemyLogics.Scale * 0.0015f;

                    // The spin starts once the scale is under seven times SmallScale (ratio below
                    // 0.7) and speeds up as the enemy shrinks. With SmallScale 0.1 and scale 0.35
                    // the ratio is 0.35, so the spin rate is ms × 0.1 × 0.65.
                    float scaleModifier = enemy.Scale / (enemy.EnemyLogics.SmallScale * 10);
                    if (scaleModifier < 0.7f)
                    {
                        enemy.Rotation.Y += timeInSecs * 0.1f * (1 - scaleModifier);
                    }
                    enemy.UpdateScaleWorldMatrix();

                    // Ghosts also rise 0.005 per ms while fading.
                    if (enemy.IsGhost)
                    {
                        enemy.Position.Y += 0.005f * timeInSecs;
                    }
                }

                foreach (Doodad enemy in enemiesToRemove)
                {
                    if (_level.EnemiesToDisappear.Contains(enemy))
                    {
                        _level.EnemiesToDisappear.Remove(enemy);
                    }
                }
                enemiesToRemove = null;
            }
        }

        /// <summary>
        /// Reports whether the camera moved or turned since the last call, and records the new
        /// state when it did. A pending accelerometer update counts as a change and is consumed.
        /// The first call, while the stored position is still zero, always reports a change.
        /// </summary>
        private bool IsNeedForUpdateTilesDoodadsVisible(Camera cam)
        {
            if (cam.AccelerometerUpdate)
            {
                cam.AccelerometerUpdate = false;
                return true;
            }

            if (_lastCameraPosition == Vector3.Zero)
            {
                _lastCameraPosition = cam.CameraPosition;
                return true;
            }
            // cameraPosition, leftrightrot, updownrot represent cam rotation when forward/backwards/strafe
            if (cam.CameraPosition != _lastCameraPosition
                || cam.LeftrightRot != _lastCameraLeftRight
                || cam.UpdownRot != _lastCameraUpDown)
            {
                _lastCameraPosition = cam.CameraPosition;
                _lastCameraLeftRight = cam.LeftrightRot;
                _lastCameraUpDown = cam.UpdownRot;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Simulate Player Death Animation
        /// </summary>
        /// <param name="gameTime"></param>
        public void ManagePlayerDeath(GameTime gameTime)
        {
            // Must be called every frame while the player is dead. The first call starts a
            // two-second death animation and blocks input until one second after it ends. At two
            // seconds the player moves to the checkpoint, with resurrection particles and a camera
            // update; at three seconds input returns and the visible doodads are recomputed.
            if (!_player.DeathAnimationStarted.HasValue)
            {
                _player.UserInputEnabled = false;
                _player.DeathAnimationStarted = DateTime.Now;
                _player.DeathAnimationWillEnd = _player.DeathAnimationStarted.Value.AddSeconds(2);
                _player.TimeToAllowUserInput = _player.DeathAnimationWillEnd.Value.AddSeconds(1);
                _player.SetAnimation(AnimationKinds.Die2);
            }

            if (_player.DeathAnimationWillEnd.HasValue)
            {
                // Clearing DeathAnimationWillEnd makes the respawn step run only once.
                if (DateTime.Now > _player.DeathAnimationWillEnd.Value)
                {
                    _player.MoveToCheckPoint();

                    AndroidFirstRunLogic = false;
                    if (_resParticleSystem != null)
                    {
                        _resParticleSystem.PrepareResParticles(_player.Position, _level);
                        _resParticleSystem.IsActive = true;
                    }
                    _player.SetAnimation(AnimationKinds.Stand3);
                    _player.DeathAnimationWillEnd = null;

                    PersistedBetweenLevels.UpdateCameraPosition = true;
                }
            }

            if (_player.TimeToAllowUserInput.HasValue)
            {
                if (DateTime.Now > _player.TimeToAllowUserInput.Value)
                {
                    _player.DeathAnimationStarted = null;
                    _player.IsDead = false;
                    _player.UserInputEnabled = true;
                    _player.TimeToAllowUserInput = null;
                    _player.RanCameraForcedUpdate = false;
                    // Writes the published list directly, bypassing the pending setter, so the
                    // recomputed list is visible at once. The next swap replaces it with whatever
                    // list is pending.
                    _doodIndexes = Drawings.PrepareDoodadsToDrawGeneral(_player, _level, _cam, ScreenManager.CurrentScreen);
                }
            }

            // Runs on every call during the death sequence, so everything collected toward the
            // current level's collection achievement is lost on death.
            switch (_level.Metadata.LevelId)
            {
                case 3:
                    {
                        _mageDimensionChessboardAchievementTrack.Clear();
                        _mageDimensionMazeAchievementTrack.Clear();
                        break;
                    }
                case 4:
                    {
                        _mesosoicParkAchievementTrack.Clear();
                        break;
                    }
                case 5:
                    {
                        _rockyPassageAchievementTrack.Clear();
                        break;
                    }
                case 7:
                    {
                        _desertAchievementTrack.Clear();
                        break;
                    }
            }
        }

        /// <summary>
        /// Keeps enemy collision shapes in step with their movement: the logic's bounding box is
        /// updated and the bounding sphere is centred on the current position, for visible enemies
        /// only.
        /// </summary>
        private void UpdateEnemiesBoundingBoxes()
        {
            foreach (int doodIndex in DoodIndexes)
            {
                Doodad enemyOrHazard = _level.Doodads[doodIndex];
                if (enemyOrHazard.IsEnemy)
                {
                    enemyOrHazard.EnemyLogics.UpdateBoundingBox();
                    enemyOrHazard.BoundingSphere.Center = enemyOrHazard.Position;
                }
            }
        }

        /// <summary>
        /// First switches off the smoke and fire emitters of every doodad not in the visible list.
        /// Then it switches on those of visible doodads no more than 10 units behind the player on
        /// X. Both passes use List.Contains or indexing, so the first pass costs doodads × visible
        /// comparisons.
        /// </summary>
        private void ManageDoodadsSmokeFireParticles(List<int> doodIndexes, Level level, Player.Player player, Camera camera)
        {
            // deactivate all not related
            int doodIndex = 0;
            foreach (var doodad in level.Doodads)
            {
                if (!doodIndexes.Contains(doodIndex) && doodad.SmokeFireParticles.Count > 0)
                {
                    foreach (var sfp in doodad.SmokeFireParticles)
                    {
                        sfp.IsActive = false;
                    }
                }
                doodIndex++;
            }
            // activate in rendering
            foreach (int doodIndex2 in doodIndexes)
            {
                Doodad doodad = level.Doodads[doodIndex2];
                if (doodad.SmokeFireParticles.Count > 0 && doodad.Position.X > player.Position.X - 10)
                {
                    foreach (var sfp in doodad.SmokeFireParticles)
                    {
                        sfp.IsActive = true;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one splash at the player's position when inside the water bounds, unless a splash
        /// is already there, and records the in-water state on the player.
        /// </summary>
        private void UpdateWaterPlayerSplashes()
        {
            bool isPlayerInWater = _level.Water.IsExactlyInWaterBounds(_player.Position);
            if (isPlayerInWater && !(_particlesManager.ContainsParticles(_player.Position, ParticlesKind.WaterSplash)))
            {
                _particlesManager.Add(_player.Position, ParticlesKind.WaterSplash);
            }
            _player.IsInWater = isPlayerInWater;
        }

        /// <summary>
        /// Moves the camera toward CameraPositionDesired one axis at a time, snapping to the target
        /// on overshoot. The step is elapsed ms × 0.003, times 1.4 while jumping, times the autorun
        /// modifiers on autorun levels or 1.5 for a Z gap over 0.75 elsewhere, then times the cheat
        /// speed. A 16 ms frame on a regular level with a 1.0 Z gap gives 0.048 × 1.5 = 0.072
        /// before the cheat factor.
        /// </summary>
        public void MoveSmoothlyCamera(Camera cam, GameTime gameTime)
        {
            float speedModifier = 0.003f;

            if (_player.IsJumping)
            {
                speedModifier = speedModifier * 1.4f;
            }

            float ms = (float)gameTime.ElapsedGameTime.TotalMilliseconds * speedModifier;

            if (_level.LevelKind == LevelKind.Autorun)
            {
                if (_player.IsRunningBoostActive)
                {
                    ms *= Settings.AutorunSettings.AutorunSpeedBoostModifier;
                }
                else
                {
                    ms *= Settings.AutorunSettings.AutorunSpeedNormalModifier;
                }
            }
            else
            {
                if (Math.Abs(cam.CameraPositionDesired.Z - cam.CameraPosition.Z) > 0.75f)
                {
                    ms *= 1.5f;
                }
            }

            ms *= PersistedBetweenLevels.Instance.CheatPlayerSpeed;

            // A zero desired position means no target, so the camera is left alone.
            if (cam.CameraPositionDesired != Vector3.Zero)
            {
                Vector3 prevCamPosition = cam.CameraPosition;
                // The direction flags decide which way each axis moves. If a flag disagrees with
                // where the target really is, the snap branch puts that axis on the target at
                // once.
                if (cam.HasToIncrementX)
                {
                    if (cam.CameraPosition.X < cam.CameraPositionDesired.X)
                    {
                        cam.CameraPosition += new Vector3(ms, 0, 0);
                    }
                    if (cam.CameraPosition.X > cam.CameraPositionDesired.X)
                    {
                        cam.CameraPosition = new Vector3(cam.CameraPositionDesired.X, cam.CameraPosition.Y, cam.CameraPosition.Z);
                    }
                }
                else
                {
                    if (cam.CameraPosition.X > cam.CameraPositionDesired.X)
                    {
                        cam.CameraPosition -= new Vector3(ms, 0, 0);
                    }
                    if (cam.CameraPosition.X < cam.CameraPositionDesired.X)
                    {
                        cam.CameraPosition = new Vector3(cam.CameraPositionDesired.X, cam.CameraPosition.Y, cam.CameraPosition.Z);
                    }
                }

                if (cam.HasToIncrementY)
                {
                    if (cam.CameraPosition.Y < cam.CameraPositionDesired.Y)
                    {
                        cam.CameraPosition += new Vector3(0, ms, 0);
                    }
                    if (cam.CameraPosition.Y > cam.CameraPositionDesired.Y)
                    {
                        cam.CameraPosition = new Vector3(cam.CameraPosition.X, cam.CameraPositionDesired.Y, cam.CameraPosition.Z);
                    }
                }
                else
                {
                    if (cam.CameraPosition.Y > cam.CameraPositionDesired.Y)
                    {
                        cam.CameraPosition -= new Vector3(0, ms, 0);
                    }
                    if (cam.CameraPosition.Y < cam.CameraPositionDesired.Y)
                    {
                        cam.CameraPosition = new Vector3(cam.CameraPosition.X, cam.CameraPositionDesired.Y, cam.CameraPosition.Z);
                    }
                }

                if (cam.HasToIncrementZ)
                {
                    if (cam.CameraPosition.Z < cam.CameraPositionDesired.Z)
                    {
                        cam.CameraPosition += new Vector3(0, 0, ms);
                    }
                    if (cam.CameraPosition.Z > cam.CameraPositionDesired.Z)
                    {
                        cam.CameraPosition = new Vector3(cam.CameraPosition.X, cam.CameraPosition.Y, cam.CameraPositionDesired.Z);
                    }
                }
                else
                {
                    if (cam.CameraPosition.Z > cam.CameraPositionDesired.Z)
                    {
                        cam.CameraPosition -= new Vector3(0, 0, ms);
                    }

                    if (cam.CameraPosition.Z < cam.CameraPositionDesired.Z)
                    {
                        cam.CameraPosition = new Vector3(cam.CameraPosition.X, cam.CameraPosition.Y, cam.CameraPositionDesired.Z);
                    }
                }

                // The camera's view is rebuilt only when some axis actually changed.
                if (prevCamPosition != cam.CameraPosition)
                {
                    cam.UpdateCamera(cam.CameraPosition);
                }
            }
        }

        /// <summary>
        /// Used on the mage dimension level only, since the tracks are null elsewhere. It records
        /// chessboard ids 1 and 20 and maze ids 28, 29, 31, 32 and 58, each at most once.
        /// </summary>
        internal void ProcessMageDimensionAchievement(Item item)
        {
            if ((item.EditorId == 1 || item.EditorId == 20) && !_mageDimensionChessboardAchievementTrack.Contains(item.EditorId))
            {
                _mageDimensionChessboardAchievementTrack.Add(item.EditorId);
            }
            if ((item.EditorId == 28 || item.EditorId == 29 ||
                item.EditorId == 31 || item.EditorId == 32 || item.EditorId == 58)
                && !_mageDimensionMazeAchievementTrack.Contains(item.EditorId))
            {
                _mageDimensionMazeAchievementTrack.Add(item.EditorId);
            }
        }

        /// <summary>
        /// Records crate ids 21–23 and 59–65 at most once each, ten ids in all. The track exists
        /// only on level 4.
        /// </summary>
        internal void ProcessMesosoicParkAchievement(BonusCrate crate)
        {
            if (((crate.EditorId >= 21 && crate.EditorId <= 23) ||
                (crate.EditorId >= 59 && crate.EditorId <= 65)) &&
                !_mesosoicParkAchievementTrack.Contains(crate.EditorId))
            {
                _mesosoicParkAchievementTrack.Add(crate.EditorId);
            }
        }

        /// <summary>
        /// Records item ids 7–10 and 30–33 at most once each. The track exists only on level 5.
        /// </summary>
        internal void ProcessRockyPassageAchievement(Item item)
        {
            if ((item.EditorId >= 7 && item.EditorId <= 10) ||
                (item.EditorId >= 30 && item.EditorId <= 33))
            {
                if (!_rockyPassageAchievementTrack.Contains(item.EditorId))
                {
                    _rockyPassageAchievementTrack.Add(item.EditorId);
                }
            }
        }

        /// <summary>
        /// Records item ids 56, 61 and 89–93 at most once each. The track exists only on level 7.
        /// </summary>
        internal void ProcessDesertAchievement(Item item)
        {
            if (item.EditorId == 56 || item.EditorId == 61 || (item.EditorId >= 89 && item.EditorId <= 93))
            {
                if (!_desertAchievementTrack.Contains(item.EditorId))
                {
                    _desertAchievementTrack.Add(item.EditorId);
                }
            }
        }

        /// <summary>
        /// Collected items spin and shrink for 500 ms after removal, then leave the disappear list.
        /// A 16 ms frame adds 1.6 to the rotation and takes 0.016 off the scale.
        /// </summary>
        private void ProcessRemovedItems(GameTime gameTime)
        {
            if (_level.ItemsToDisappear != null && _level.ItemsToDisappear.Count > 0)
            {
                List<Item> itemsToRemove = new List<Item>();
                foreach (Item item in _level.ItemsToDisappear)
                {
                    TimeSpan ms = DateTime.Now - item.RemovedTime;
                    if (ms.TotalMilliseconds >= 500 && _level.ItemsToDisappear.Contains(item))
                    {
                        itemsToRemove.Add(item);
                        continue;
                    }
                    float timeInSecs = (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                    item.Rotation.Y += timeInSecs * 0.1f;
                    item.Scale = item.Scale - timeInSecs * 0.001f;
                }

                foreach (Item item in itemsToRemove)
                {
                    _level.ItemsToDisappear.Remove(item);
                }
                itemsToRemove = null;
            }
        }

        /// <summary>
        /// Moves each flying scrap by elapsed ms × 0.0015 per axis in the directions its flags
        /// give; a 16 ms frame moves it 0.024 per axis. A scrap is removed once any increasing axis
        /// reaches its final coordinate, so axes that decrease never end its flight.
        /// </summary>
        private void ProcessScraps(GameTime gameTime)
        {
            if (ScreenManager.GamePlayScreen.Scraps.Count > 0)
            {
                float ms = (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.0015f;
                List<Scrap> scrapsToRemove = new List<Scrap>();
                foreach (Scrap scrap in ScreenManager.GamePlayScreen.Scraps)
                {
                    if ((scrap.CurrentScrapPosition.X >= scrap.FinalScrapPosition.X && scrap.HasToIncrementX)
                        || (scrap.CurrentScrapPosition.Y >= scrap.FinalScrapPosition.Y && scrap.HasToIncrementY)
                        || (scrap.CurrentScrapPosition.Z >= scrap.FinalScrapPosition.Z && scrap.HasToIncrementZ))
                    {
                        scrapsToRemove.Add(scrap);
                    }
                    else
                    {
                        if (scrap.HasToIncrementX)
                        {
                            scrap.CurrentScrapPosition.X += ms;
                        }
                        else
                        {
                            scrap.CurrentScrapPosition.X -= ms;
                        }

                        if (scrap.HasToIncrementY)
                        {
                            scrap.CurrentScrapPosition.Y += ms;
                        }
                        else
                        {
                            scrap.CurrentScrapPosition.Y -= ms;
                        }

                        if (scrap.HasToIncrementZ)
                        {
                            scrap.CurrentScrapPosition.Z += ms;
                        }
                        else
                        {
                            scrap.CurrentScrapPosition.Z -= ms;
                        }
                    }
                    scrap.ScrapModel.Rotation.X += ms;
                }

                foreach (Scrap scrap in scrapsToRemove)
                {
                    ScreenManager.GamePlayScreen.Scraps.Remove(scrap);
                }
                // Logs the remaining scrap count on every frame that has scraps.
                GameConsole.Instance.WriteLine("Number of scraps " + ScreenManager.GamePlayScreen.Scraps.Count);
                scrapsToRemove = null;
            }
        }

        /// <summary>
        /// Resolves crate hits 500 ms after the attack, for crates still in the level and active. A
        /// TNT crate plays its sound and kills the player, or consumes the shield instead. Every
        /// resolved crate is deactivated, detached from its tile, can spawn its item, forces a
        /// visibility refresh and produces scraps once.
        /// </summary>
        private void ProcessAttackedCrates(Level level, Player.Player player)
        {
            // The shield is written back only after the loop, from this snapshot, so consuming it
            // on one TNT crate takes effect once all crates have been processed.
            bool playerHadShield = player.HasShield;

            List<BonusCrate> cratesToRemove = new List<BonusCrate>();
            if (level.AttackedCrates != null)
            {
                foreach (var crate in level.AttackedCrates)
                {
                    TimeSpan ms = DateTime.Now - crate.AttackedTime;
                    if (ms.TotalMilliseconds >= 500 && level.ItemsCrates.Contains(crate) && crate.IsActive)
                    {
                        if (crate.CrateKind == CrateKind.TntBoom)
                        {
                            if (Settings.PhoneType == PhoneType.Android)
                            {
                                PhoneAchievements.Instance.UnlockAchievement("ACHIEVEMENT_ID_TNT_CRATE");
                            }
                            _audioManager.Play3DSound(SoundActionItem.BPlayerCrateBoom, new FakeAudioEmitter(crate.Position));

                            if (!player.HasShield)
                            {
                                player.PlayerDie();
                            }
                            else
                            {
                                playerHadShield = false;
                            }
                            // HACK WINPHONE 8 CAN'T HANDLE IT
                            if (Settings.IsSmokeFireParticleSystemEnabled)
                            {
                                _smokeFireParticleManager.AddShortTerm(new SmokeFireParticleTimed(SmokeFireParticleState.Explosions, crate.Position, true, new TimeSpan(0, 0, 2)));
                            }
                            else if (!_fakeExplosionEndTime.HasValue)
                            {
                                _fakeExplosionEndTime = DateTime.Now.AddMilliseconds(1500);
                                foreach (var doodad in _level.FireExplosionPhone)
                                {
                                    doodad.Position = crate.Position;
                                    doodad.UpdateScaleWorldMatrix();
                                }
                            }
                        }
                        crate.IsActive = false;
                        crate.TileBoundToCrate.UpdateCrates(crate, level);
                        if (crate.ItemKindContained.HasValue)
                        {
                            // The spawned item sits 0.5 forward on X and 0.5 back on Z from the
                            // crate. Its bounding sphere comes from the repository under the
                            // lower-case item kind name.
                            Item item = new Item(new Vector3(crate.Position.X + 0.5f, crate.Position.Y, crate.Position.Z - 0.5f), crate.ItemKindContained.Value);
                            level.ItemsCrates.Add(item);
                            item.IsSpawned = true;
                            item.SetModelAndTextures(ScreenManager.GamePlayScreen.ModelsItems[(int)crate.ItemKindContained]);
                            item.EditorIsInLevel = true;
                            item.SetBoundingSphereFromRepo(PersistedBetweenLevels.Instance.ModelsBoundingSpheresRepository[item.ItemKind.ToString().ToLower()], true);
                            item.BoundingSphereVisibility = item.BoundingSphere;
                            PersistedBetweenLevels.ItemWasSpawned = true;
                        }
                        ForceTilesObjectsUpdate = true;
                        cratesToRemove.Add(crate);

                        if (!crate.ScrapsProduced)
                        {
                            ProduceScraps(crate);
                        }
                    }
                }

                foreach (BonusCrate crate in cratesToRemove)
                {
                    level.AttackedCrates.Remove(crate);
                }
                cratesToRemove = null;
            }

            if (player.HasShield != playerHadShield)
            {
                player.HasShield = playerHadShield;
            }
        }

        /// <summary>
        /// Applies hits 500 ms after they land, for enemies still in the level. Each resolved hit
        /// ends the blink and takes exactly one health point, so an enemy with 3 points needs three
        /// separate hits. At zero the death sounds play, ghosts pick one of two sounds with even
        /// odds, the enemy starts disappearing and may drop an item.
        /// </summary>
        private void ProcessAttackedEnemies(Level level, Player.Player player)
        {
            List<Doodad> enemiesToRemove = new List<Doodad>();
            if (level.AttackedEnemies != null)
            {
                foreach (Doodad enemy in level.AttackedEnemies)
                {
                    TimeSpan ms = DateTime.Now - enemy.EnemyLogics.AttackedTime;
                    if (ms.TotalMilliseconds >= 500 && level.Doodads.Contains(enemy))
                    {
                        enemy.EnemyLogics.BlinkAttacked = false;

                        enemy.EnemyLogics.CurrentHealthPoints--;

                        if (enemy.EnemyLogics.CurrentHealthPoints <= 0)
                        {
                            if (enemy.IsGhost)
                            {
                                if (_random.NextDouble() >= 0.5)
                                {
                                    _audioManager.Play3DSound(SoundActionItem.MGhostDeath1, new FakeAudioEmitter(enemy.Position));
                                }
                                else
                                {
                                    _audioManager.Play3DSound(SoundActionItem.MGhostDeath2, new FakeAudioEmitter(enemy.Position));
                                }
                                _audioManager.Play3DSound(SoundActionItem.BCommonEnemyDeath, new FakeAudioEmitter(enemy.Position));
                            }
                            else
                            {
                                _audioManager.Play3DSound(SoundActionItem.BCommonEnemyDeath, new FakeAudioEmitter(enemy.Position));
                            }

                            if (Settings.PhoneType == PhoneType.Android)
                            {
                                ProcessIncrementalKillsAchievements(enemy);
                            }

                            level.EnemiesToDisappear.Add(enemy);

                            if (enemy.EnemyLogics.ItemToSpawn.HasValue)
                            {
                                Item item = new Item(new Vector3(enemy.Position.X, enemy.Position.Y, enemy.Position.Z), enemy.EnemyLogics.ItemToSpawn.Value);
                                level.ItemsCrates.Add(item);
                                item.IsSpawned = true;
                                item.SetModelAndTextures(ScreenManager.GamePlayScreen.ModelsItems[(int)enemy.EnemyLogics.ItemToSpawn]);
                                item.EditorIsInLevel = true;
                                item.SetBoundingSphereFromRepo(PersistedBetweenLevels.Instance.ModelsBoundingSpheresRepository[item.ItemKind.ToString().ToLower()], true);
                                item.BoundingSphereVisibility = item.BoundingSphere;
                                PersistedBetweenLevels.ItemWasSpawned = true;
                            }
                        }
                        enemiesToRemove.Add(enemy);
                    }
                }

                foreach (Doodad enemy in enemiesToRemove)
                {
                    level.AttackedEnemies.Remove(enemy);
                }
                enemiesToRemove = null;
            }
        }

        /// <summary>
        /// Increments at most one kill counter per enemy, chosen by model name or ghost flag, in
        /// that order.
        /// </summary>
        private void ProcessIncrementalKillsAchievements(Doodad enemy)
        {
            if (enemy.ModelName == "rat")
            {
                PhoneAchievements.Instance.IncrementAchievement("ACHIEVEMENT_ID_RAT_KILLS", 1);
            }
            else if (enemy.IsGhost)
            {
                PhoneAchievements.Instance.IncrementAchievement("ACHIEVEMENT_ID_GHOST_KILLS", 1);
            }
            else if (enemy.ModelName == "araign_e_LOD")
            {
                PhoneAchievements.Instance.IncrementAchievement("ACHIEVEMENT_ID_SPIDER_KILLS", 1);
            }
        }

        /// <summary>
        /// Creates Settings.ScrapsNumber scraps at the same offset from the crate. The flag stops a
        /// crate from producing scraps twice.
        /// </summary>
        private void ProduceScraps(BonusCrate crate)
        {
            for (int i = 0; i < Settings.ScrapsNumber; i++)
            {
                Vector3 position = new Vector3(crate.Position.X + 0.5f, crate.Position.Y + 0.5f, crate.Position.Z - 0.5f);
                ScreenManager.GamePlayScreen.Scraps.Add(new Scrap(RenderingGameScreen.ModelsOthers[1], position, _random));
            }
            crate.ScrapsProduced = true;
        }

        /// <summary>
        /// Lowers each crate flagged AdjustY by elapsed ms × 0.01 per frame, which is 0.16 on a 16
        /// ms frame. Once its Y reaches ExpectedY it is snapped there and the flag is cleared.
        /// </summary>
        private void ProcessCratesAdjustments(GameTime gameTime)
        {
            var itemsToAdjust = _level.ItemsCrates.Where(i => i is BonusCrate && (i as BonusCrate).AdjustY);
            foreach (BonusCrate item in itemsToAdjust)
            {
                if (item.ExpectedY.HasValue && item.Position.Y <= item.ExpectedY.GetValueOrDefault())
                {
                    item.SetPosition(new Vector3(item.Position.X, item.ExpectedY.Value, item.Position.Z));
                    item.AdjustY = false;
                    continue;
                }
                float y = item.Position.Y - ((float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f);
                item.SetPosition(new Vector3(item.Position.X, y, item.Position.Z));
            }
        }

        /// <summary>
        /// Rebuilds the shared list of positions in ItemsCrates that hold an Item rather than a
        /// crate. For [crate, item, item, crate] it produces [1, 2].
        /// </summary>
        public static void RebuildItemIndexes(Level level)
        {
            PersistedBetweenLevels.ItemsIndexes.Clear();

            int index = 0;
            foreach (ICrateItem item in level.ItemsCrates)
            {
                if (item is Item)
                {
                    PersistedBetweenLevels.ItemsIndexes.Add(index);
                }
                index++;
            }
        }

        /// <summary>
        /// On the first call while ItemsRandomized is false, each item's height shifts by a random
        /// (1..49 − 25)/250, which is −0.096 to +0.096, so items do not bob in step. After that,
        /// items from PlayerPositionFrustumDoodads behind the player up to the forward view
        /// distance bob and spin like checkpoints, and the walk stops at the first item at or past
        /// that forward limit.
        /// </summary>
        private void BounceItems(GameTime gameTime)
        {
            if (PersistedBetweenLevels.ItemsIndexes != null)
            {
                if (!PersistedBetweenLevels.ItemsRandomized)
                {
                    int itemIndex = 0;
                    foreach (ICrateItem item in _level.ItemsCrates)
                    {
                        if (item != null && item is Item)
                        {
                            int randomHeight = _random.Next(1, 50);
                            randomHeight = randomHeight - 25;

                            ((Item)item).SetPositionY(item.Position.Y + randomHeight / 250f);
                            PersistedBetweenLevels.ItemsIndexes.Add(itemIndex);
                        }
                        itemIndex++;
                    }
                    PersistedBetweenLevels.ItemsRandomized = true;
                }

                foreach (int itemIndex in PersistedBetweenLevels.ItemsIndexes)
                {
                    if (_level.ItemsCrates.Count > itemIndex)
                    {
                        if (_level.ItemsCrates[itemIndex] != null)
                        {
                            Item item = _level.ItemsCrates[itemIndex] as Item;
                            if (item != null && item.Position.X > _player.Position.X - Settings.PlayerPositionFrustumDoodads)
                            {
                                if (item.Position.X >= _player.Position.X + Settings.ViewUpwardsFrustum)
                                {
                                    break;
                                }

                                if (item.Position.Y > item.MovePositionMax)
                                {
                                    item.SetPositionY(item.MovePositionMax);
                                }
                                if (item.Position.Y < item.MovePositionMin)
                                {
                                    item.SetPositionY(item.MovePositionMin);
                                }

                                if (!item.BounceDown.HasValue)
                                {
                                    item.BounceDown = false;
                                }

                                if (item.BounceDown.HasValue)
                                {
                                    const float bounceSpeed = 0.000115f;
                                    float bounceModifier = bounceSpeed * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                                    if (item.BounceDown.Value)
                                    {
                                        item.SetPositionY(item.Position.Y - bounceModifier);
                                        if (item.Position.Y <= item.MovePositionMin)
                                        {
                                            item.BounceDown = false;
                                        }
                                    }
                                    else
                                    {
                                        item.SetPositionY(item.Position.Y + bounceModifier);
                                        if (item.Position.Y >= item.MovePositionMax)
                                        {
                                            item.BounceDown = true;
                                        }
                                    }
                                }
                                item.Rotation.Y += 0.0003f * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                                // Bounding spheres are refreshed only for items within 3 units of
                                // the player on X, where pickups can happen.
                                if (item != null && item.Position.X > _player.Position.X - 3 && item.Position.X < _player.Position.X + 3)
                                {
                                    item.UpdateBoundingSphere();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sways wind-affected visible doodads around X at 0.000015 per ms, or 0.00024 on a 16 ms
        /// frame. Doodads whose RotationMax.X is float.MaxValue keep turning and wrap to 0 past
        /// 360. The rest rise to OrgRotation.X + 0.05 and then fall back to 0, which from an
        /// original rotation of 0 takes about 208 frames each way at 16 ms.
        /// </summary>
        private void SimulateWind(GameTime gameTime)
        {
            if (_level.HasWindAffectedDoodads)
            {
                const float windSpeed = 0.000015f;
                float windModifier = windSpeed * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                // Runs once per level: every wind-affected doodad gets a random starting offset of
                // 0.00001 to 0.04999, so they do not sway in step.
                if (!PersistedBetweenLevels.TreeWindRandomized)
                {
                    foreach (Doodad doodad in _level.Doodads)
                    {
                        if (doodad.IsWindAffected)
                        {
                            int randomValue = _random.Next(1, 5000);
                            doodad.Rotation.X += (randomValue) / 100000f;
                        }
                    }
                    PersistedBetweenLevels.TreeWindRandomized = true;
                }

                foreach (int doodIndex in DoodIndexes)
                {
                    if (DoodIndexes.Contains(doodIndex))
                    {
                        Doodad doodad = _level.Doodads[doodIndex];

                        if (doodad.IsWindAffected)
                        {
                            if (doodad.RotationAllowed.X)
                            {
                                doodad.Rotation.X += windModifier;
                                if (doodad.RotationMax.X == float.MaxValue)
                                {
                                    if (doodad.Rotation.X > 360)
                                    {
                                        doodad.Rotation.X = 0;
                                    }
                                }
                                else if (doodad.Rotation.X > doodad.OrgRotation.X + 0.05f)
                                {
                                    doodad.Rotation.X = doodad.OrgRotation.X + 0.05f;
                                    doodad.RotationAllowed.X = false;
                                }
                            }
                            else
                            {
                                doodad.Rotation.X -= windModifier;
                                if (doodad.Rotation.X < 0)
                                {
                                    doodad.Rotation.X = 0;
                                    doodad.RotationAllowed.X = true;
                                }
                            }
                            
                            doodad.UpdateWorldMatrix();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Frees vertex arrays, floor buffers, crate bindings and cached visibility data of tiles
        /// more than 10 units behind the standing tile on X, skipping sample-texture tiles and
        /// tiles already freed. With the standing tile at X 50, tiles below 40 are freed, a tile at
        /// exactly 40 is kept, and the walk stops at the first tile past 40. A generation-0
        /// collection follows.
        /// </summary>
        public void CleanupMemoryTiles(LevelTile tileStandingOn)
        {
            foreach (LevelTile tile in _level.Tiles)
            {
                if (tile.IsSampleTexture == false)
                {
                    if (tile.X + 10 < tileStandingOn.X)
                    {
                        if (tile.VerticesArray != null)
                        {
                            tile.VerticesArray = null;
                            tile.FloorBuffer.Dispose();
                            tile.CratesBoundToTile.Clear();
                            tile.CachedDoodadsEditorIds = null;
                            tile.CachedTileIndexes = null;
                            tile.CachedConsecutiveTileIndexes = null;
                        }
                    }
                }
                if (tile.X + 10 > tileStandingOn.X)
                {
                    break;
                }
            }
            GC.Collect(0);
        }
    }
}
