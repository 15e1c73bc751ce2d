/*
 * Holds one playable or editable level: its grid of tiles, doodads, items and crates, checkpoints,
 * lights, fog, water and audio, plus the per-frame logic that moves and rotates doodads, runs
 * floating-ground elevators and fades the level in. The save-game constructor reads everything
 * from an XElement through XmlToLevel in a fixed order, because later steps such as crate binding,
 * item height fixes and point counting look tiles up by coordinates. The editor constructor builds
 * a small sample grid instead. FindTile's fast path computes an array index from X and Z, so it
 * depends on SortTiles having ordered Tiles by X then Z. Parallel loops share one static lock for
 * their list and min/max updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MideRo.Audio;
using MideRo.Graphics;
using MideRo.Graphics.VolumetricClouds;
using MideRo.Graphics.ModelBillBoards;
using MideRo.Graphics.Dust;
using MideRo.Graphics.DustPositioned;
using MideRo.Graphics.FoliagePositioned;
using MideRo.Graphics.Lights;
using MideRo.Graphics.PostProcessing;
using MideRo.Graphics.Reflections;
using MideRo.Graphics.SmokeFireParticles;
using MideRo.Graphics.Water;
using MideRo.Logics;
using MideRo.Logics.Boss;
using MideRo.Others;
using MideRo.Player;
using MideRo.World.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Framework.Utilities;

namespace MideRo.World
{
    /// <summary>
    /// Most state is public fields and settable properties, so other game and editor code changes
    /// it directly. Dispose only releases the three FloorInstanced dictionaries and the texture
    /// name map.
    /// </summary>
    public class Level : IDisposable
    {
        #region Public Properties

        /// <summary>
        /// After SortTiles, ordered by X then Z, with each tile's Index equal to its position, so
        /// FindTile can compute LevelSize.Y * X + Z. In a 5 by 5 level the tile at X 2, Z 3 sits at
        /// index 13. Replacing the array also requires updating TilesCount.
        /// </summary>
        public LevelTile[] Tiles;

        /// <summary>
        /// Filled by PrepareTilesIndexesPhone, which SortTiles calls on phones only, so it stays
        /// null on other platforms.
        /// </summary>
        public int[] TilesIndexesPhone { get; private set; }

        /// <summary>
        /// Set together with Tiles by both constructors. SortTiles loops up to it and
        /// FindTileForNonRectangular scans up to it, so it must match Tiles.Length.
        /// </summary>
        public int TilesCount { get; set; }

        /// <summary>
        /// Rebuilt by SortTiles as tile index to texture set name, and set to null by Dispose.
        /// </summary>
        public Dictionary<int, string> TileTextureDictionary;

        public Vector4? FogColor;

        /// <summary>
        /// SetBasicFogSettings sets near and far to 50 and 70, and SetFogViewDistance may lower
        /// them and sets the multiplier according to the view distance setting.
        /// </summary>
        public float FogNear;

        public float FogFar;

        public float FogMultiplier;

        /// <summary>
        /// Resolved from the stored point once all tiles are read. A level that never stored a
        /// point gets whatever FindTile returns for X 0, Z 0.
        /// </summary>
        public LevelTile StartingTile { get; set; }

        /// <summary>
        /// Replaced by SetFinishTilesFromPreliminary only when points were stored. Entries can be
        /// null where FindTile found no tile.
        /// </summary>
        public List<LevelTile> FinishTiles { get; set; }

        public List<DeathPlace> DeathPlaces { get; set; }

        /// <summary>
        /// UpdateDoodads and UpdateDoodadsWorldMatrices read this list as Doodads[index] for each
        /// value in doodIndexes, so those values must be positions in this list.
        /// </summary>
        public List<Doodad> Doodads { get; private set; }

        public List<Doodad> DoodadsRotable { get; private set; }

        public List<Doodad> DoodadsMovable { get; private set; }

        public List<Doodad> DoodadsRotableAndMovable { get; private set; }

        public List<Doodad> AttackedEnemies { get; set; }

        public List<Doodad> EnemiesToDisappear { get; set; }

        public List<ICrateItem> ItemsCrates { get; set; }

        public List<BonusCrate> AttackedCrates { get; set; }

        public List<Item> ItemsToDisappear { get; set; }

        public List<FakeLightShaft> FakeLightShafts { get; set; }

        /// <summary>
        /// Stays null when the file holds no positions and no tile carries a checkpoint. The
        /// save-game constructor uses null to skip building visualizations.
        /// </summary>
        public List<Vector3> CheckPointPositions { get; private set; }

        /// <summary>
        /// One visualization per checkpoint position, paired in order with the distinct checkpoint
        /// ids by CreateFromPositions.
        /// </summary>
        public List<CheckPointVisualization> CheckPointVisualizations { get; private set; }

        public List<CheckPointVisualization> CheckPointVisualizationsToDisappear { get; private set; }

        public List<DustPositionedAggregation> DustPositionedAggregations { get; set; }

        /// <summary>
        /// Y is the number of tiles per X column that FindTile multiplies by. The editor
        /// constructor sets 5 by 5.
        /// </summary>
        public Point LevelSize { get; set; }

        public GraphicsDevice Device { get; set; }

        public Effect Effect { get; set; }

        public float AmbientLightDefaultPower { get; set; }

        public Texture2D ShadowMapTexture2D { get; set; }

        public CloudManager CloudManager { get; set; }

        public CloudMetadata CloudMetadata { get; set; }

        public bool HasFloatingGrounds { get; set; }

        public string Codename { get; set; }
        
        public Camera Camera { get; private set; }

        public GameServiceContainer Services { get; private set; }

        /// <summary>
        /// helper
        /// </summary>
        public float MinimalLevelY { get; private set; }
        /// <summary>
        /// helper
        /// </summary>
        public float MaximalLevelY { get; private set; }

        public Skybox Skybox { get; set; }

        public Water Water { get; set; }

        public bool IsWaterDefined { get; set; }

        public bool RenderShadowMap { get; set; }
        
        public LightManager LightManager { get; set; }

        public List<Light> LevelDefinedLights { get; set; }

        public MusicElement MusicMainTheme { get; set; }

        public MusicElement MusicAmbient { get; set; }

        public bool IsFromGame { get; private set; }

        public LevelMetadata Metadata { get; private set; }

        public int MaxPointsPossible { get; private set; }

        public Stopwatch Timer { get; private set; }

        public EndLevel EndLevel { get; private set; }

        public bool IsEndLevel { get; set; }

        public bool IsRunInSequence { get; set; }

        public SunLight SunLight;

        public DateTime LastChangeTimeUtc { get; set; }

        public List<Sector> SectorList { get; private set; }

        public bool SmokeFireBehavior { get; set; }

        public bool CrystalParticlesBehavior { get; set; }

        public bool DefaultGrassDisabled { get; set; }

        public bool AllowBacktracking { get; set; }

        public bool InitFatherDwarf { get; set; }

        public DustElementKinds? DustBehavior { get; set; }

        public List<int> DoodadsWithLeaves { get; set; }

        public bool IsInLevelEditor;

        public LevelKind LevelKind { get; set; }

        /// <summary>
        /// Starts at 1, and UpdateTransparency lowers it to 0 while the level fades in.
        /// IsBlendInFinished marks when 0 is reached.
        /// </summary>
        public float TransparencyInLevel { get; set; }

        public bool IsBlendInFinished { get; set; }

        /// <summary>
        /// Set to true by the save-game constructor when any doodad is wind affected, and never
        /// reset to false here.
        /// </summary>
        public bool HasWindAffectedDoodads { get; private set; }

        /// <summary>
        /// Keyed by texture set name, with one instanced floor per distinct non-sample texture,
        /// built by PrepareFloorInstanced. The reflection and refraction dictionaries below hold
        /// separate instances under the same keys.
        /// </summary>
        public Dictionary<string, FloorInstanced> FloorInstanced { get; private set; }
        public Dictionary<string, FloorInstanced> FloorInstancedWaterReflection { get; private set; }
        public Dictionary<string, FloorInstanced> FloorInstancedWaterRefraction { get; private set; }

        public FoliageSystem FoliageSystemReference { get; set; }

        public List<FoliageElement> FoliageElements { get; set; }

        public List<ReflectionsArea> ReflectionsAreas { get; private set; }

        public List<Doodad> FireExplosionPhone { get; set; }

        /// <summary>
        /// Tile indexes of floating grounds that act as elevators. UpdateFloatingGroundElevators
        /// advances each one every frame. The list is rebuilt either from a positive elevator
        /// distance (EditorUpdateFloatingGroundsElevators) or from the IsElevator flag
        /// (FixElevatorsInEditor).
        /// </summary>
        private readonly List<int> _elevators = new List<int>();

        /// <summary>
        /// Assigned by SortTiles only for levels of the default kind. Other kinds keep any earlier
        /// value.
        /// </summary>
        public List<int> TilesWithCratesIndexes { get; set; }

        /// <summary>
        /// Created only for boss levels, at the end of the save-game constructor.
        /// </summary>
        public LevelBossHelper Boss { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// Step 1. ctor from editor or from customzing
        /// </summary>
        /// <param name="services"></param>
        /// <param name="cam"></param>
        /// <param name="device"></param>
        /// <param name="effect"></param>
        public Level(GameServiceContainer services, Camera cam, GraphicsDevice device, Effect effect, PostProcessingShader postProcessingShader)
        {
            // Starting at 1 lets UpdateTransparency fade the level to 0.
            TransparencyInLevel = 1f;
            DustBehavior = DustElementKinds.Dust1;
            HasFloatingGrounds = false;
            LevelDefinedLights = new List<Light>();
            RenderShadowMap = false;

            Water = new Water(device);
            IsWaterDefined = false;

            Device = device;
            Effect = effect;
            // Content and the three doodad lists must exist before TestLevel runs, since it loads
            // the sample texture through Content and fills those lists.
            Content = new ContentManager(services);
            Doodads = new List<Doodad>();
            DoodadsMovable = new List<Doodad>();
            DoodadsRotable = new List<Doodad>();
            EnemiesToDisappear = new List<Doodad>();
            ItemsCrates = new List<ICrateItem>();
            ItemsToDisappear = new List<Item>();
            DeathPlaces = new List<DeathPlace>();
            Services = services;
            Camera = cam;

            FinishTiles = new List<LevelTile>();
            FakeLightShafts = new List<FakeLightShaft>();

            // Builds the 5 by 5 sample grid, sets Tiles, TilesCount and LevelSize, and rebuilds
            // _elevators through EditorUpdateFloatingGroundsElevators.
            TestLevel(services, cam);
            
            // SunLight is created after the grid exists. For editing, the day-night cycle is
            // switched off and a fixed bloom preset is chosen.
            SunLight = new SunLight(this, postProcessingShader);

            SunLight.IsDayNightCycleActive = false;
            SunLight.BloomPresetId = 1;

            // Adds the index of each tile with a positive elevator distance. Tiles with no value,
            // or with a distance of zero or less, are not elevators.
            foreach (var t in Tiles)
            {
                if (t.FloatingGroundElevatorDistance.HasValue)
                {
                    if (t.FloatingGroundElevatorDistance.Value > 0)
                    {
                        _elevators.Add(Array.IndexOf(Tiles, t));
                    }
                }
            }

            // Starts empty here, whereas the save-game path can leave it null.
            CheckPointPositions = new List<Vector3>();
        }

        /// <summary>
        /// Step 1. ctor from savegame 
        /// </summary>
        /// <param name="services"></param>
        /// <param name="cam"></param>
        /// <param name="device"></param>
        /// <param name="effect"></param>
        /// <param name="xDoc"></param>
        /// <param name="postProcessingShader"></param>
        /// <param name="isFromGame"></param>
        public Level(GameServiceContainer services, Camera cam, GraphicsDevice device, Effect effect,
                                    XElement xDoc, PostProcessingShader postProcessingShader, bool isFromGame, AudioManager audioManager)
        {
            // These defaults are set before any XmlToLevel call, so anything the readers assign
            // afterwards wins.
            TransparencyInLevel = 1f;
            LevelKind = LevelKind.Autorun;
            DustBehavior = DustElementKinds.Dust1;
            IsFromGame = isFromGame;
            HasFloatingGrounds = false;
            RenderShadowMap = false;
            Water = new Water(device);
            IsWaterDefined = false;
            
            Services = services;
            Doodads = new List<Doodad>();
            DoodadsMovable = new List<Doodad>();
            DoodadsRotable = new List<Doodad>();
            DoodadsRotableAndMovable = new List<Doodad>();
            ItemsCrates = new List<ICrateItem>();
            FinishTiles = new List<LevelTile>();
            DeathPlaces = new List<DeathPlace>();
            // These lists must exist before the readers run: CreateFromPositions adds to
            // CheckPointVisualizations, and the dust loop adds to DustPositionedAggregations.
            CheckPointVisualizations = new List<CheckPointVisualization>();
            CheckPointVisualizationsToDisappear = new List<CheckPointVisualization>();
            DustPositionedAggregations = new List<DustPositionedAggregation>();
            SunLight = new SunLight(this, postProcessingShader);
            // Preliminary data is read before the tiles. FindTile, used by several later steps,
            // depends on LevelSize, which this constructor does not set anywhere else.
            XmlToLevel.ReadPreliminaryData(xDoc, this, ref cam, services, device);
            List<LevelTile> tilesCheckPoints;
            var _tiles = XmlToLevel.ReadTilesData(xDoc, this, ref cam, services, device, effect);

            // TilesCount is taken from the read list before ReadCheckPointsData returns a new
            // Tiles array, so that array has to keep the same count.
            Tiles = _tiles.ToArray();
            TilesCount = _tiles.Count;

            List<Vector3> checkPointPositionsRead;

            // Returns the tiles, the tiles carrying a checkpoint id, and any checkpoint positions
            // stored in the file.
            Tiles = XmlToLevel.ReadCheckPointsData(xDoc, Tiles, out tilesCheckPoints, out checkPointPositionsRead);

            // Without stored positions, one position per checkpoint id is proposed from the tiles.
            // With neither stored positions nor checkpoint tiles, CheckPointPositions stays null.
            if (checkPointPositionsRead == null || checkPointPositionsRead.Count == 0) //older versions, propose check point positions from tiles
            {
                if (tilesCheckPoints.Count > 0)
                {
                    CheckPointPositions = ProposeCheckPointPositions(tilesCheckPoints);
                }
            }
            else
            {
                CheckPointPositions = checkPointPositionsRead; //newer versions, we simply saved them into the file
            }

            // Distinct ids in order of first appearance among the checkpoint tiles. The query is
            // lazy, so each ElementAt call in CreateFromPositions re-evaluates it.
            var cpIndexes = tilesCheckPoints.Select(s => s.CheckPoint.Value).Distinct();

            if (CheckPointPositions != null) //not World map
            {
                CreateFromPositions(CheckPointPositions, isFromGame, cpIndexes);
            }

            // Replaces the list created above with the doodads read from the file.
            Doodads = XmlToLevel.ReadDoodadsData(xDoc, this, ref cam, services, device, effect);

            EnemiesToDisappear = new List<Doodad>();

            FakeLightShafts = new List<FakeLightShaft>();

            var fakeLightShaftsRead = XmlToLevel.ReadFakeLightShaftData(xDoc, this);

            foreach (var fakeLightShaft in fakeLightShaftsRead)
            {
                FakeLightShafts.Add(fakeLightShaft);
            }

            var items = XmlToLevel.ReadItemsData(xDoc, this, ref cam, services, device, effect);

            foreach (var item in items)
            {
                ItemsCrates.Add(item);
            }

            // Runs after items are added and before crates. It only looks at Item entries and
            // needs Tiles and LevelSize for FindTile.
            FixItemsBouncingBelowGround();

            var crates = XmlToLevel.ReadCratesData(xDoc, this, ref cam, services, device, effect);

            foreach (var crate in crates)
            {
                ItemsCrates.Add(crate);
            }

            ItemsToDisappear = new List<Item>();

            // Needs every crate in ItemsCrates, so it runs after the crate loop. Each crate must
            // lie over an existing tile.
            BoundCratesToTiles();

            // The day time is reset to the start time before lights are read.
            SunLight.CurrentDayTime = SunLight.StartDayTime;
            LevelDefinedLights = XmlToLevel.ReadLightsData(xDoc, this, ref cam, services, device, effect);

            var deathPlaces = XmlToLevel.ReadDeathPlacesData(xDoc, this, ref cam, services, device, effect);

            foreach (var deathPlace in deathPlaces)
            {
                DeathPlaces.Add(deathPlace);
            }

            var dustPositionedAggregationsRead = XmlToLevel.ReadDustPositionedData(xDoc, this);

            foreach (var dustPositionedAggregation in dustPositionedAggregationsRead)
            {
                DustPositionedAggregations.Add(dustPositionedAggregation);
            }

            // sectors
            var sectorsRead = XmlToLevel.ReadSectorsData(xDoc, this);
            // SectorList stays null when the file has no sectors, which makes
            // PreCalculateTilesCache do nothing.
            if (sectorsRead != null)
            {
                SectorList = sectorsRead;
            }

            FoliageElements = XmlToLevel.ReadFoliageData(xDoc, this);

            ReflectionsAreas = new List<ReflectionsArea>();

            var reflectionsArea = XmlToLevel.ReadReflectionsAreas(xDoc, this, ref cam, services, device, effect);
            foreach (var reflectionArea in reflectionsArea)
            {
                ReflectionsAreas.Add(reflectionArea);
            }

            // Starting and finish tiles are resolved only now, when all tiles and LevelSize are in
            // place. Until this point they are stored points.
            SetStartingTileFromPreliminary();

            SetFinishTilesFromPreliminary();

            // A tile counts when it is a floating ground or is bound to a doodad.
            HasFloatingGrounds = Tiles.Any(t => t.IsFloatingGround || t.BoundToDoodad != null);

            // Looked up by Codename, so an earlier read must have set Codename.
            Metadata = LevelManager.Instance.GetLevelMetadataForLevelCodeName(Codename);

            // Counted only after items, crates and doodads are all loaded, since each of them can
            // contribute a diamond.
            MaxPointsPossible = ComputeMaxPointsPossible();

            Timer = new Stopwatch();

            EndLevel = new EndLevel();

            if (Doodads.Any(d => d.IsWindAffected))
            {
                HasWindAffectedDoodads = true;
            }

            xDoc = null;

            // Boss levels widen the doodad frustum to the upward view setting and initialize the
            // boss controller; other levels use 10. The setting is static, so the most recently
            // constructed level decides it for the whole game.
            if (LevelKind == LevelKind.Boss)
            {
                Settings.PlayerPositionFrustumDoodads = Settings.ViewUpwardsFrustumModels;
                Boss = new LevelBossHelper(this);
                BossController.Instance.Init(this, audioManager);
            }
            else
            {
                Settings.PlayerPositionFrustumDoodads = 10;
            }
        }
        
        #endregion

        #region Methods

        /// <summary>
        /// For autorun or default-kind levels that have sectors, precomputes for each tile the
        /// player can stand on which tile indexes are visible, then groups them into runs of
        /// consecutive indexes. Each parallel iteration writes only to its own tile, so no lock is
        /// needed. A tile whose sector is missing gets a null cache and an empty run list.
        /// </summary>
        internal void PreCalculateTilesCache()
        {
            if (LevelKind == LevelKind.Autorun || LevelKind == default(LevelKind))
            {
                if (SectorList != null && SectorList.Any())
                {
                    // Only standable tiles get a cache. The filter is materialized into a list
                    // before the parallel loop.
                    Parallel.ForEach(Tiles.Where(x => x.PlayerCanStand).ToList(), tile =>
                    {
                        tile.CachedTileIndexes = CalculateSingleTileCache(tile);

                        var data = GroupConsecutive(tile.CachedTileIndexes);
                        if (data != null)
                        {
                            tile.CachedConsecutiveTileIndexes = data.ToList();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Splits an ascending sequence into runs of consecutive values: 3, 4, 5, 9, 10 yields
        /// [3,4,5] and [9,10]. It is an iterator, so a null or empty input yields nothing, and a
        /// descending step throws ArgumentException only when the result is enumerated, here inside
        /// ToList. A repeated value is not a step of 1, so 2, 2 yields [2] and [2].
        /// </summary>
        private static IEnumerable<List<int>> GroupConsecutive(IEnumerable<int> list)
        {
            if (list != null && list.Any())
            {
                var count = 1;
                int first, next;

                first = next = list.First();

                foreach (int i in list.Skip(1))
                {
                    if (i < next)
                        throw new ArgumentException("List is not sorted.", "list");

                    // A difference of exactly 1 extends the current run. Any larger gap closes it,
                    // and a new run starts at i.
                    if (i - next == 1)
                        count++;
                    else
                    {
                        yield return Enumerable.Range(first, count).ToList();
                        first = i;
                        count = 1;
                    }

                    next = i;
                }

                // The last open run is yielded after the loop, so a single value gives one run of
                // length one.
                yield return Enumerable.Range(first, count).ToList();
            }
        }

        /// <summary>
        /// Pre-compute which tiles will player see based on its position
        /// </summary>
        /// <param name="tile"></param>
        /// <returns></returns>
        private HashSet<int> CalculateSingleTileCache(LevelTile tile)
        {
            // Keeps tiles from the tile's sector list whose X lies above tile.X - 3 and below
            // tile.X + ViewUpwardsFrustum. With tile.X at 10 and a frustum setting of 20, tiles
            // with X above 7 and below 30 are kept.
            var visibleTiles = new List<int>();

            var borderMinX = tile.X - 3; // it is hard to see what is behind.
            var borderMaxX = tile.X + Settings.ViewUpwardsFrustum;

            // No sector with the tile's SectorId gives null, and PreCalculateTilesCache stores
            // that null as the tile's cache.
            var currentSector = SectorList.Find(s => s.Id == tile.SectorId);
            if (currentSector == null)
            {
                return null;
            }

            // Phones read their own visible-index list for each sector; otherwise the two loops
            // are identical.
            if (Settings.IsPhone)
            {
                foreach (var t in currentSector.VisibleTilesIndexesPhone)
                {
                    LevelTile visibleTile = Tiles[t];

                    if (visibleTile.X > borderMinX)
                    {
                        if (visibleTile.X >= borderMaxX)
                        {
                            // The first tile at or past the far border ends the scan, so this
                            // relies on the sector's visible indexes being ordered by X. Tiles
                            // behind the near border are skipped but do not end the loop.
                            break;
                        }

                        visibleTiles.Add(visibleTile.Index);
                    }
                }
            }
            else
            {
                foreach (var t in currentSector.VisibleTilesIndexes)
                {
                    LevelTile visibleTile = Tiles[t];

                    if (visibleTile.X > borderMinX)
                    {
                        if (visibleTile.X >= borderMaxX)
                        {
                            break;
                        }

                        visibleTiles.Add(visibleTile.Index);
                    }
                }
            }

            // The indexes are sorted before they are added, so enumerating the set yields them in
            // ascending order, which GroupConsecutive requires.
            return new HashSet<int>(visibleTiles.OrderBy(x => x));
        }

        /// <summary>
        /// Pairs the i-th checkpoint position with the i-th distinct checkpoint id. There must be
        /// at least as many distinct ids as positions, or ElementAt throws.
        /// </summary>
        private void CreateFromPositions(List<Vector3> checkPointPositions, bool isFromGame, IEnumerable<int> cpIndexes)
        {
            int currentPosition = 0;
            foreach (var item in CheckPointPositions)
            {
                CheckPointVisualizations.Add(new CheckPointVisualization(item, cpIndexes.ElementAt(currentPosition), isFromGame));
                currentPosition++;
            }
        }

        /// <summary>
        /// Updates doodads movable and doodads rotable
        /// </summary>
        /// <param name="gameTime"></param>
        /// <param name="doodIndexes"></param>
        /// <param name="modelBillboardSystem"></param>
        public void UpdateDoodads(GameTime gameTime, List<int> doodIndexes, ModelBillBoardSystem modelBillboardSystem)
        {
            // DoodadsMovable will be updated separately from player change tile changed
            //
            // moving boxes for example.
            if (doodIndexes != null)
            {
                // Only listed doodads get their blink updated, and a null list skips blinking
                // altogether. The rotation and movement passes below treat null as all doodads.
                foreach (int index in doodIndexes)
                {
                    Doodads[index].UpdateBlinkRed();
                }
            }

            UpdateDoodadsRotable(gameTime, doodIndexes);
            UpdateDoodadsMovable(gameTime, doodIndexes, modelBillboardSystem);
        }

        /// <summary>
        /// Removes animated tiles.
        /// </summary>
        /// <param name="tiles"></param>
        public void PrepareTilesIndexesPhone(LevelTile[] tiles)
        {
            // Keeps the Index of each tile that uses neither the sample texture nor a transparent
            // texture, in array order. SortTiles calls this after renumbering so the indexes are
            // current.
            var l = new List<int>();

            foreach (var tile in tiles)
            {
                if (!tile.IsSampleTexture && !tile.IsTransparentTexture)
                {
                    l.Add(tile.Index);
                }
            }

            TilesIndexesPhone = l.ToArray();
        }

        /// <summary>
        /// Computes maximal possible points.
        /// </summary>
        /// <returns></returns>
        public int ComputeMaxPointsPossible()
        {
            // Counts one point per diamond item, per bonus crate holding a diamond, and per enemy
            // that spawns a diamond: 3 loose diamonds, 1 diamond crate and 2 diamond-spawning
            // enemies give 6. Every non-Item entry is treated as a BonusCrate, so ItemsCrates must
            // hold only those two kinds.
            int points = 0;

            foreach (var crate in ItemsCrates)
            {
                if (crate is Item)
                {
                    if ((crate as Item).ItemKind == ItemKind.diamond) points++;
                }
                else
                {
                    if ((crate as BonusCrate).ItemKindContained.HasValue)
                    {
                        if ((crate as BonusCrate).ItemKindContained.Value == ItemKind.diamond) points++;
                    }
                }
            }

            foreach (var enemy in Doodads)
            {
                if (enemy.IsEnemy)
                {
                    if (enemy.EnemyLogics.ItemToSpawn.HasValue)
                    {
                        if (enemy.EnemyLogics.ItemToSpawn.Value == ItemKind.diamond)
                        {
                            points++;
                        }
                    }
                }
            }

            return points;
        }

        private List<Vector3> ProposeCheckPointPositions(List<LevelTile> tilesCheckPoins)
        {
            // Builds one proposed position per checkpoint id, from the X and Z bounds of the tiles
            // carrying that id.
            List<Vector3> cpPositions = new List<Vector3>();

            // Sorting by id keeps the output in checkpoint id order. Ids with no tiles are
            // skipped, so the list can be shorter than the highest id plus one.
            tilesCheckPoins = tilesCheckPoins.OrderBy(t => t.CheckPoint.Value).ToList();

            var minPosition = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var maxPosition = new Vector3(float.MinValue, float.MinValue, float.MinValue);

            // Max throws on an empty list, so at least one checkpoint tile is required. The
            // constructor calls this only when such tiles exist.
            for (int i = 0; i <= tilesCheckPoins.Max(t => t.CheckPoint.Value); i++)
            {
                var selected = tilesCheckPoins.Where(t => t.CheckPoint == i);
                if (selected.Any())
                {
                    minPosition.X = selected.Min(t => t.X);
                    minPosition.Z = selected.Min(t => t.Z);
                    maxPosition.X = selected.Max(t => t.X);
                    maxPosition.Z = selected.Max(t => t.Z);

                    // The centre of the group's X and Z bounds becomes the position, with a
                    // default height of 2.5. For example, tiles X 10 to 12 and Z 2 to 4 give (11,
                    // 2.5, 3).
                    var proposedPosition = new Vector3((minPosition.X + maxPosition.X) / 2f, 2.5f, (minPosition.Z + maxPosition.Z) / 2f);

                    // Only a tile whose X and Z equal the centre exactly is found. A centre such
                    // as 10.5, from tiles at 10 and 11, keeps the default height.
                    var tile = Array.Find(Tiles, t => t.X == Math.Abs(proposedPosition.X) && t.Z == Math.Abs(proposedPosition.Z));

                    if (tile != null)
                    {
                        // In the example, a tile with average height 1 raises the height to 3.5.
                        proposedPosition.Y = tile.AverageY + 2.5f;
                    }

                    proposedPosition.Z = proposedPosition.Z - 2f; // -=2 because of camdistance

                    // Continuing the example, Z 3 becomes 1 after the shift and is stored negated,
                    // giving (11, 3.5, -1). World Z is the negated tile Z, as the FindTile calls
                    // elsewhere in this class also assume.
                    cpPositions.Add(new Vector3(proposedPosition.X, proposedPosition.Y, -proposedPosition.Z)); //Z is negated
                }

            }
            return cpPositions;
        }

        /// <summary>
        /// Artificially increases bouncing height of items positioned below the ground level.
        /// for example from season 4, concrete crates
        /// </summary>
        private void FixItemsBouncingBelowGround()
        {
            // For each item, finds the tile under its original position (X floored; Z negated,
            // then floored). If the tile's average height is above the item's lowest bounce
            // height, the range is lifted to start at that height and span 0.25: a minimum of 0.5
            // over a tile at 1.0 becomes 1.0 to 1.25. Items over no tile, or already above the
            // ground, are unchanged.
            foreach (var item in ItemsCrates)
            {
                if (item is Item)
                {
                    // for moving platforms, etc.
                    Item i = item as Item;

                    var tileX = Math.Floor(i.OrgPosition.X);
                    var tileZ = Math.Floor(-i.OrgPosition.Z);

                    var tile = FindTile((int)tileX, (int)tileZ, null, false);
                    if (tile != null && tile.AverageY > i.MovePositionMin)
                    {
                        i.MovePositionMin = tile.AverageY;
                        i.MovePositionMax = i.MovePositionMin + 0.25f;
                    }
                }
            }
        }

        /// <summary>
        /// Bound Bonus crates to tiles
        /// </summary>
        public void BoundCratesToTiles()
        {
            // Links each bonus crate with the tile under it in both directions and collects the
            // distinct tiles. A tile that is missing would fail at once, so every crate must lie
            // over a tile.
            var cratesTiles = new List<LevelTile>();

            foreach (var item in ItemsCrates)
            {
                if (item is BonusCrate)
                {
                    var t = FindTile(item.OrgPosition.X, -item.OrgPosition.Z);

                    t.CratesBoundToTile.Add(item as BonusCrate);

                    (item as BonusCrate).TileBoundToCrate = t;

                    if (!cratesTiles.Contains(t))
                    {
                        cratesTiles.Add(t);
                    }
                }
            }

            // The count covers all crates bound to the tile. Exactly one makes it a jumping place
            // caused by a crate; more than one marks it blocked.
            foreach (var t in cratesTiles)
            {
                if (t.CratesBoundToTile.Select(c => c.IsAffectedByGravity).Count() == 1)
                {
                    t.IsJumpingPlace = true;
                    t.IsJumpingPlaceDueToCrate = true;
                }
                else if (t.CratesBoundToTile.Select(c => c.IsAffectedByGravity).Count() > 1)
                {
                    t.IsBlockedByCrate = true;
                }
            }
        }

        /// <summary>
        /// Ensures that tiles are serialized after setting its fixed places.
        /// </summary>
        private List<Point> _finishTilesToSet;
        /// <summary>
        /// Stores the finish points until all tiles exist. SetFinishTilesFromPreliminary then turns
        /// them into tiles.
        /// </summary>
        public void SetPreliminaryFinishTiles(List<Point> points)
        {
            _finishTilesToSet = points;
        }
        /// <summary>
        /// Gets from preliminary data.
        /// </summary>
        private void SetFinishTilesFromPreliminary()
        {
            // Without stored points, the existing FinishTiles list is kept. Each stored point
            // becomes whatever FindTile returns, which can be null.
            if (_finishTilesToSet != null)
            {
                FinishTiles = new List<LevelTile>();
                foreach (var p in _finishTilesToSet)
                {
                    FinishTiles.Add(FindTile(p.X, p.Y));
                }
            }
        }

        /// <summary>
        /// Ensures that tiles are serialized after setting its fixed places.
        /// </summary>
        private Point _startingTileToSet;
        /// <summary>
        /// Stores the starting point, which SetStartingTileFromPreliminary resolves once tiles are
        /// loaded. If this is never called, the default point 0, 0 is used.
        /// </summary>
        public void SetPreliminaryStartingTile(Point p)
        {
            _startingTileToSet = p;
        }
        /// <summary>
        /// Gets from preliminary data.
        /// </summary>
        private void SetStartingTileFromPreliminary()
        {
            StartingTile = FindTile(_startingTileToSet.X, _startingTileToSet.Y);
        }

        /// <summary>
        /// Level for testing purposes.
        /// </summary>
        /// <param name="services"></param>
        /// <param name="cam"></param>
        private void TestLevel(GameServiceContainer services, Camera cam)
        {
            // Places the editor camera at a fixed position and angle over the sample grid.
            cam.CameraPosition = new Vector3(-6.3f, 6.3f, -3.8f);
            cam.UpdownRot = -0.47f;
            cam.LeftrightRot = -1.6f;

            AmbientLightDefaultPower = 1.0f;

            // temporary
            var textureSetSample = new TextureSet
            {
                Diffuse = Content.Load<Texture2D>("Content\\Textures\\sample"),
                Name = "sample",
                Content = Content,
            };

            var tiles = new List<LevelTile>();

            LevelSize = new Point(5, 5);

            // X is the outer loop and Z the inner one, so the array is already in FindTile's
            // order, with tile (x, z) at 5 * x + z.
            for (var x = 0; x < 5; x++)
            {
                for (var z = 0; z < 5; z++)
                {
                    tiles.Add(new LevelTile(x, z, textureSetSample, Effect, Device, "sample"));
                }
            }

            TilesCount = tiles.Count;
            Tiles = tiles.ToArray();

            // One crate doodad is added. The movable and rotable lists are cleared and then
            // rebuilt from Doodads, so that doodad appears in both.
            Doodads.Add(new Doodad(new Vector3(1, 0, 1), 1, new Vector3(0, 0, 0), "crate"));

            DoodadsMovable.Clear();
            DoodadsRotable.Clear();

            foreach (var doodad in Doodads)
            {
                DoodadsMovable.Add(doodad);
                DoodadsRotable.Add(doodad);
            }

            // Resets floating heights and rebuilds _elevators for the new grid.
            EditorUpdateFloatingGroundsElevators();
        }

        /// <summary>
        /// Gets indexes of visible doodads
        /// </summary>
        /// <param name="gameTime"></param>
        /// <param name="doodIndexes"></param>
        private void UpdateDoodadsRotable(GameTime gameTime, List<int> doodIndexes)
        {
            // On each axis, an active doodad's angle grows by RotationSpeed per millisecond while
            // its flag is set. With an unlimited maximum (float.MaxValue) the angle wraps to 0
            // after passing 360. With a finite maximum it stops there and the flag is cleared; the
            // angle then falls back to 0 and the flag is set again, so it swings between 0 and the
            // maximum. A speed of 0.1 over a 16 ms frame adds 1.6.
            foreach (Doodad dood in DoodadsRotable)
            {
                if (doodIndexes != null)
                {
                    // A null index list updates every rotable doodad; otherwise only doodads whose
                    // Index is listed are updated.
                    if (!doodIndexes.Contains(dood.Index)) continue;
                }

                if (dood.IsActive)
                {
                    #region Rotation

                    if (dood.RotationAllowed.X)
                    {
                        dood.Rotation.X += dood.RotationSpeed.X * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                        if (dood.RotationMax.X == float.MaxValue)
                        {
                            if (dood.Rotation.X > 360) { dood.Rotation.X = 0; }
                        }
                            // max
                        else if (dood.Rotation.X > dood.RotationMax.X)
                        {
                            dood.Rotation.X = dood.RotationMax.X;
                            dood.RotationAllowed.X = false;
                        }
                    }
                    else
                    {
                        // This branch also runs for an axis whose flag starts false. Such an axis
                        // with a nonzero speed first returns to 0, then starts rotating.
                        dood.Rotation.X -= dood.RotationSpeed.X * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                        if (dood.Rotation.X < 0)
                        {
                            dood.Rotation.X = 0;
                            dood.RotationAllowed.X = true;
                        } // min
                    }

                    if (dood.RotationAllowed.Y)
                    {
                        dood.Rotation.Y += dood.RotationSpeed.Y * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                        if (dood.RotationMax.Y == float.MaxValue)
                        {
                            if (dood.Rotation.Y > 360) { dood.Rotation.Y = 0; }
                        }
                        else if (dood.Rotation.Y > dood.RotationMax.Y)
                        {
                            dood.Rotation.Y = dood.RotationMax.Y;
                            dood.RotationAllowed.Y = false;
                        } // max
                    }
                    else
                    {
                        dood.Rotation.Y -= dood.RotationSpeed.Y * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                        if (dood.Rotation.Y < 0)
                        {
                            dood.Rotation.Y = 0;
                            dood.RotationAllowed.Y = true;
                        } // min
                    }

                    if (dood.RotationAllowed.Z)
                    {
                        dood.Rotation.Z += dood.RotationSpeed.Z * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                        if (dood.RotationMax.Z == float.MaxValue)
                        {
                            if (dood.Rotation.Z > 360) { dood.Rotation.Z = 0; }
                        }
                        else if (dood.Rotation.Z > dood.RotationMax.Z)
                        {
                            dood.Rotation.Z = dood.RotationMax.Z;
                            dood.RotationAllowed.Z = false;
                        } // max
                    }
                    else
                    {
                        dood.Rotation.Z -= dood.RotationSpeed.Z * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                        if (dood.Rotation.Z < 0)
                        {
                            dood.Rotation.Z = 0;
                            dood.RotationAllowed.Z = true;
                        } // min
                    }

                    #endregion
                }
            }
        }

        /// <summary>
        /// Gets indexes of visible doodads
        /// </summary>
        /// <param name="gameTime"></param>
        /// <param name="doodIndexes"></param>
        /// <param name="modelBillboardSystem"></param>
        private void UpdateDoodadsMovable(GameTime gameTime, List<int> doodIndexes, ModelBillBoardSystem modelBillboardSystem)
        {
            // Moves each active movable doodad back and forth between its original position and
            // its original position plus MoveDistance on each allowed axis, then updates bound
            // tile heights, Velocity and Forward. A doodad is skipped only when an index list is
            // given, it is not in that list, and it is not a visible billboard. A null list moves
            // every doodad.
            foreach (Doodad dood in DoodadsMovable)
            {
                // it is not necessary to perform this for doodads far away (otherwise it can cause unincremental movement)
                if (doodIndexes != null && !doodIndexes.Contains(dood.Index) &&
                    !(modelBillboardSystem != null && modelBillboardSystem.IsBillboardVisible(dood.Index))) continue;

                if (dood.IsActive)
                {
                    Vector3 prevPos = dood.Position;
                    
                    #region Translation

                    // Example on X, with original position 5, distance 3 and speed 1: each 16 ms
                    // frame moves 0.16 to the right. At 8.1 the offset 3.1 exceeds 3, so the
                    // position is clamped back to 8 and the distance becomes -3. Moving left, once
                    // the position drops below 5 the opposite-way check flips the distance back to
                    // 3, so the doodad oscillates between 5 and 8.
                    if (dood.MoveAllowed.X)
                    {
                        // *0.01 transforms it into 10ms which is time for 1 frame if frame rate is 100FPS
                        if (dood.MoveDistance.X > 0)
                        {
                            // The sign of the current MoveDistance chooses the direction, and
                            // MoveSpeed is used as a magnitude. A distance of exactly 0 leaves the
                            // axis still.
                            dood.Position.X += dood.MoveSpeed.X * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f;
                        }
                        else if (dood.MoveDistance.X < 0)
                        {
                            dood.Position.X -= dood.MoveSpeed.X * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f;
                        }

                        // change distance for opposite way
                        if (dood.OrgMoveDistance.X < 0 && dood.Position.X > dood.OrgPosition.X)
                        {
                            // Crossing the original position against the original direction ends
                            // the return trip, so the direction is flipped back.
                            var t = dood.MoveDistance;
                            t.X = -t.X;
                            dood.MoveDistance = t;
                        }
                        else if (dood.OrgMoveDistance.X > 0 && dood.Position.X < dood.OrgPosition.X)
                        {
                            var t = dood.MoveDistance;
                            t.X = -t.X;
                            dood.MoveDistance = t;
                        }

                        // A distance of float.MaxValue means the axis has no end point and is
                        // never clamped.
                        if (dood.MoveDistance.X != float.MaxValue)
                        {
                            if (dood.MoveDistance.X > 0)
                            {
                                if (Math.Abs(dood.Position.X - dood.OrgPosition.X) > Math.Abs(dood.MoveDistance.X))
                                {
                                    var correction = dood.OrgPosition.X + dood.MoveDistance.X - float.Epsilon;

                                    if (Math.Abs((correction - dood.Position.X)) > 1)
                                    {
                                        dood.Position.X = dood.OrgPosition.X - dood.MoveDistance.X - float.Epsilon;
                                    }
                                    else
                                    {
                                        dood.Position.X = correction;
                                    }

                                    var t = dood.MoveDistance;
                                    t.X = -t.X;
                                    dood.MoveDistance = t;
                                }
                            }
                            else
                            {
                                if (Math.Abs(dood.OrgPosition.X - dood.Position.X) > Math.Abs(dood.MoveDistance.X))
                                {
                                    var correction = dood.OrgPosition.X - dood.MoveDistance.X + float.Epsilon;

                                    if (Math.Abs((correction - dood.Position.X)) > 1)
                                    {
                                        dood.Position.X = dood.OrgPosition.X + dood.MoveDistance.X + float.Epsilon;
                                    }
                                    else
                                    {
                                        dood.Position.X = correction;
                                    }

                                    var t = dood.MoveDistance;
                                    t.X = -t.X;
                                    dood.MoveDistance = t;
                                }
                            }
                        }
                    }

                    if (dood.MoveAllowed.Y)
                    {
                        if (dood.MoveDistance.Y > 0)
                        {
                            dood.Position.Y += dood.MoveSpeed.Y * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f;

                            // When present, SignalCrushSound is set to true and logged once at the
                            // start of each upward stroke, then reset to false while moving down,
                            // so the log line appears once per cycle.
                            if (dood.SignalCrushSound != null)
                            {
                                if (dood.SignalCrushSound.Value == false)
                                {
                                    dood.SignalCrushSound = true;
                                    GameConsole.Instance.WriteLine($"Crush id={dood.Index}");
                                }
                            }
                        }
                        else if (dood.MoveDistance.Y < 0)
                        {
                            dood.Position.Y -= dood.MoveSpeed.Y * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f;

                            if (dood.SignalCrushSound != null)
                            {
                                dood.SignalCrushSound = false;
                            }
                        }

                        // change distance for opposite way
                        if (dood.OrgMoveDistance.Y < 0 && dood.Position.Y > dood.OrgPosition.Y)
                        {
                            var t = dood.MoveDistance;
                            t.Y = -t.Y;
                            dood.MoveDistance = t;
                        }
                        else if (dood.OrgMoveDistance.Y > 0 && dood.Position.Y < dood.OrgPosition.Y)
                        {
                            var t = dood.MoveDistance;
                            t.Y = -t.Y;
                            dood.MoveDistance = t;
                        }

                        if (dood.MoveDistance.Y != float.MaxValue)
                        {
                            if (dood.MoveDistance.Y > 0)
                            {
                                if (Math.Abs(dood.Position.Y - dood.OrgPosition.Y) > Math.Abs(dood.MoveDistance.Y))
                                {
                                    var correction = dood.OrgPosition.Y + dood.MoveDistance.Y - float.Epsilon;

                                    if (Math.Abs((correction - dood.Position.Y)) > 1)
                                    {
                                        dood.Position.Y = dood.OrgPosition.Y - dood.MoveDistance.Y - float.Epsilon;
                                    }
                                    else
                                    {
                                        dood.Position.Y = correction;
                                    }

                                    var t = dood.MoveDistance;
                                    t.Y = -t.Y;
                                    dood.MoveDistance = t;
                                }
                            }
                            else
                            {
                                if (Math.Abs(dood.OrgPosition.Y - dood.Position.Y) > Math.Abs(dood.MoveDistance.Y))
                                {
                                    var correction = dood.OrgPosition.Y - dood.MoveDistance.Y + float.Epsilon;

                                    if (Math.Abs((correction - dood.Position.Y)) > 1)
                                    {
                                        dood.Position.Y = dood.OrgPosition.Y + dood.MoveDistance.Y + float.Epsilon;
                                    }
                                    else
                                    {
                                        dood.Position.Y = correction;
                                    }

                                    var t = dood.MoveDistance;
                                    t.Y = -t.Y;
                                    dood.MoveDistance = t;
                                }
                            }
                        }
                    }

                    if (dood.MoveAllowed.Z)
                    {
                        // *0.01 transforms it into 10ms which is time for 1 frame if frame rate is 100FPS
                        if (dood.MoveDistance.Z > 0)
                        {
                            dood.Position.Z += dood.MoveSpeed.Z * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f;
                        }
                        else if (dood.MoveDistance.Z < 0)
                        {
                            dood.Position.Z -= dood.MoveSpeed.Z * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.01f;
                        }

                        // change distance for opposite way
                        if (dood.OrgMoveDistance.Z < 0 && dood.Position.Z > dood.OrgPosition.Z)
                        {
                            var t = dood.MoveDistance;
                            t.Z = -t.Z;
                            dood.MoveDistance = t;
                        }
                        else if (dood.OrgMoveDistance.Z > 0 && dood.Position.Z < dood.OrgPosition.Z)
                        {
                            var t = dood.MoveDistance;
                            t.Z = -t.Z;
                            dood.MoveDistance = t;
                        }

                        if (dood.MoveDistance.Z != float.MaxValue)
                        {
                            if (dood.MoveDistance.Z > 0)
                            {
                                if (Math.Abs(dood.Position.Z - dood.OrgPosition.Z) > Math.Abs(dood.MoveDistance.Z))
                                {
                                    var correction = dood.OrgPosition.Z + dood.MoveDistance.Z - float.Epsilon;

                                    if (Math.Abs((correction - dood.Position.Z)) > 1)
                                    {
                                        dood.Position.Z = dood.OrgPosition.Z - dood.MoveDistance.Z - float.Epsilon;
                                    }
                                    else
                                    {
                                        dood.Position.Z = correction;
                                    }
                                    
                                    var t = dood.MoveDistance;
                                    t.Z = -t.Z;
                                    dood.MoveDistance = t;
                                }
                            }
                            else
                            {
                                if (Math.Abs(dood.OrgPosition.Z - dood.Position.Z) > Math.Abs(dood.MoveDistance.Z))
                                {
                                    var correction = dood.OrgPosition.Z - dood.MoveDistance.Z + float.Epsilon;

                                    if (Math.Abs((correction - dood.Position.Z)) > 1)
                                    {
                                        dood.Position.Z = dood.OrgPosition.Z + dood.MoveDistance.Z + float.Epsilon;
                                    }
                                    else
                                    {
                                        dood.Position.Z = correction;
                                    }

                                    var t = dood.MoveDistance;
                                    t.Z = -t.Z;
                                    dood.MoveDistance = t;
                                }
                            }
                        }
                    }
                    #endregion

                    // Tiles bound to this doodad take its new height plus their own offset, so
                    // floating grounds ride along with it.
                    if (dood.BoundToTiles != null)
                    {
                        foreach (var tile in dood.BoundToTiles)
                        {
                            tile.FloatingGroundY = dood.Position.Y;
                            tile.FloatingGroundY = tile.FloatingGroundY + tile.BoundToDoodadFixY;
                        }
                    }

                    // Velocity is this frame's displacement. A stationary doodad gets the default
                    // forward direction, because a zero vector cannot be normalized.
                    dood.Velocity = dood.Position - prevPos;

                    if (dood.Velocity == Vector3.Zero)
                    {
                        dood.Forward = Vector3.Forward;
                    }
                    else
                    {
                        dood.Forward = Vector3.Normalize(dood.Velocity);
                    }
                }
            }
        }

        /// <summary>
        /// Only one custom level.
        /// </summary>
        internal void PerformYAnalysis()
        {
            // Finds the lowest and highest vertex height over all tiles that do not use the sample
            // texture. Each tile's own range is found without locking and then merged under the
            // shared lock. If every tile uses the sample texture, MinimalLevelY stays
            // float.MaxValue and MaximalLevelY stays float.MinValue.
            var maximalY = float.MinValue;
            var minimalY = float.MaxValue;

            Parallel.ForEach(Tiles, tile =>
             {
                 if (!tile.IsSampleTexture)
                 {
                     var tileMaximalY = float.MinValue;
                     var tileMinimalY = float.MaxValue;

                     foreach (var vertex in tile.VerticesArray)
                     {
                         if (vertex.Position.Y > tileMaximalY)
                             tileMaximalY = vertex.Position.Y;

                         if (vertex.Position.Y < tileMinimalY)
                             tileMinimalY = vertex.Position.Y;
                     }

                     lock (_lock)
                     {
                         if (tileMaximalY > maximalY)
                             maximalY = tileMaximalY;

                         if (tileMinimalY < minimalY)
                             minimalY = tileMinimalY;
                     }
                 }
             });

            MaximalLevelY = maximalY;
            MinimalLevelY = minimalY;
        }

        internal void RestoreBlockedFrom()
        {
            // Reapplies the crate-blocked state to the tiles that SortTiles recorded as blocked
            // from any side. Before SortTiles has run, nothing happens.
            if (_blockedTilesOrg != null)
            {
                foreach (var index in _blockedTilesOrg)
                {
                    Tiles[index].SetCrateBlocked();
                }
            }
        }

        /// <summary>
        /// Update level all properties which require it.
        /// </summary>
        /// <param name="gameTime"></param>
        public void UpdateFloatingGroundElevators(GameTime gameTime)
        {
            // Advances every elevator tile by one frame. The stored values are positions in Tiles,
            // so they refer to the array order in place when the list was built.
            foreach (var index in _elevators)
            {
                Tiles[index].ProcessElevator(gameTime);
            }
        }

        public void EditorUpdateFloatingGroundsElevators()
        {
            // Resets every tile's floating height to its original height and rebuilds the elevator
            // list from tiles with a positive elevator distance. Parallel iterations fill the list
            // under the lock, so its order varies between runs.
            _elevators.Clear();
            Parallel.ForEach(Tiles, obj =>
            {
                obj.FloatingGroundY = obj.OrgPositionY;

                if (obj.FloatingGroundElevatorDistance.HasValue)
                {
                    if (obj.FloatingGroundElevatorDistance.Value > 0)
                    {
                        lock (_lock)
                        {
                            _elevators.Add(Array.IndexOf(Tiles, obj));
                        }

                        if (obj.FloatingGroundY.HasValue)
                            obj.OrgPositionY = obj.FloatingGroundY.Value;
                    }
                }
            }
            );
        }

        /// <summary>
        /// Optimalization - in editor calls.
        /// </summary>
        public void SortTiles()
        {
            // Orders tiles by X then Z and renumbers Index to match each tile's new position,
            // which FindTile's index arithmetic relies on. It then rebuilds the texture map, the
            // blocked-tile list and, for default-kind levels, the list of tiles with crates.
            Tiles = Tiles.AsParallel().OrderBy(x => x.X).ThenBy(x => x.Z).ToArray();

            TileTextureDictionary = new Dictionary<int, string>();

            _blockedTilesOrg = new List<int>();

            var tilesWithCrates = new List<int>();

            // Runs up to TilesCount, so TilesCount must not exceed Tiles.Length. The shared lists
            // and dictionary are written only under the lock, and their entry order varies because
            // the iterations run in parallel.
            Parallel.For(0, TilesCount, index =>
            {
                var tile = Tiles[index];
                tile.Index = index;
                lock (_lock)
                {
                    TileTextureDictionary.Add(index, tile.TextureSet.Name);
                }

                if (tile.IsBlockedFromAnySide)
                {
                    lock (_lock)
                    {
                        _blockedTilesOrg.Add(tile.Index);
                    }
                }

                // In default-kind levels, tiles carrying crates are also refreshed and their
                // indexes remembered.
                if (LevelKind == default(LevelKind) && Tiles[index].CratesBoundToTile.Any())
                {
                    Tiles[index].UpdateTileSimplified();
                    lock (_lock)
                    {
                        tilesWithCrates.Add(index);
                    }
                }
            });

            // Other level kinds leave TilesWithCratesIndexes as it was.
            if (LevelKind == default(LevelKind))
            {
                TilesWithCratesIndexes = tilesWithCrates;
            }


            if (Settings.IsPhone) // pc is not needed
            {
                PrepareTilesIndexesPhone(Tiles);
            }

            // Gives each foliage element the Index of the tile under it, using X and negated Z
            // truncated to integers. It runs after renumbering so the stored index is current.
            // FoliageElements must not be null, and every element must lie over a tile.
            Parallel.ForEach(FoliageElements, foliageElement =>
             {
                 foliageElement.TileIndex =
                     FindTile((int)foliageElement.Position.X, (int)-foliageElement.Position.Z).Index;
             });
        }

        internal void SortItemsCrates()
        {
            // Reorders items and crates by X position. OrderBy keeps the existing order among
            // entries with equal X.
            ItemsCrates = ItemsCrates.OrderBy(ic => ic.Position.X).ToList();
        }

        /// <summary>
        /// Goes through rotable / movable and create world matrixes
        /// </summary>
        public void UpdateDoodadsWorldMatrices(List<int> doodIndexes)
        {
            // only visible.
            if (doodIndexes != null && doodIndexes.Any())
            {
                // Rebuilds world matrices only for listed doodads that are active and in
                // DoodadsRotableAndMovable. The Contains check scans that list once for each
                // index.
                foreach (var index in doodIndexes)
                {
                    Doodad dood = Doodads[index];
                    if (DoodadsRotableAndMovable.Contains(dood) && dood.IsActive)
                    {
                        dood.UpdateWorldMatrix();
                    }
                }
            }
            else // all
            {
                // A null or empty index list means every active rotable-and-movable doodad is
                // updated, not none.
                foreach (var dood in DoodadsRotableAndMovable)
                {
                    if (dood.IsActive)
                    {
                        dood.UpdateWorldMatrix();
                    }
                }
            }
        }

        public float FixCrateYPosition(LevelTile tile)
        {
            // Returns the lowest height, at tile.AverageY plus a whole number, that no in-editor
            // bonus crate occupies at this tile's X and negated Z. With average height 1 and
            // crates at 1 and 2, it returns 3. Positions are compared exactly.
            var currY = 0;
            while (ItemsCrates.Any(ic => ic.Position == new Vector3(tile.X, tile.AverageY + currY, -tile.Z) &&
                                         ic is BonusCrate && ic.EditorIsInLevel))
            {
                currY++;
            }
            return tile.AverageY + currY;
        }

        /// <summary>
        /// Find tile nearest to the provided values.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="z"></param>
        /// <param name="player">
        /// Use player to get position of player. 
        /// It is required if tile has XDistance=Global/Local attribute.
        /// </param>
        /// <param name="tileX">
        /// Use 4 (double tile between). 1 for tile on the same line. 
        /// Value 4 is more potentially CPU consuming in the cutscenes than other kind levels. 
        /// However, usually on the 4. tile is situated finish tile.
        /// </param>
        public LevelTile FindTileForNonRectangular(int x, int z, Player.Player player, int tileX = 4)
        {
            LevelTile tilePlayerIsStanding = player.TileStandingOn;

            // A player who is not standing on any tile gives null.
            if (tilePlayerIsStanding == null) return null;

            // find finish tiles of all procedural levels in the first section
            if (tilePlayerIsStanding.X <= 5)
            {
                // Near the start (X up to 5), only the player's own row is searched, from two
                // columns behind up to the player's column. The scan stops at the first tile
                // beyond the player's X.
                foreach (var tile in Tiles)
                {
                    if (tile.X > tilePlayerIsStanding.X)
                    {
                        break;
                    }
                    else
                    {
                        if (tile.Z == tilePlayerIsStanding.Z && tile.X <= tilePlayerIsStanding.X && tile.X > (tilePlayerIsStanding.X - 3) && tile.X == x && tile.Z == z)
                        {
                            return tile;
                        }
                    }
                }
            }
            else
            {
                // Elsewhere, the scan starts at the first tile of column X - tileX in a full grid
                // and stops at a match or once X passes the player's X plus 5. With LevelSize.Y 5,
                // player X 10 and tileX 4, it starts at index 30. tileX must not exceed the
                // player's X, or the start index is negative.
                for (int i = LevelSize.Y * (tilePlayerIsStanding.X - tileX); i < TilesCount; i++)
                {
                    var tile = Tiles[i];
                    if (tile.X == x && tile.Z == z)
                    {
                        return tile;
                    }
                    else
                    {
                        if (tile.X > tilePlayerIsStanding.X + 5)
                        {
                            break;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Find tile based on x and z.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="z"></param>
        /// <param name="player"></param>
        /// <param name="exact"></param>
        /// <returns></returns>
        public LevelTile FindTile(float x, float z, Player.Player player = null, bool exact = false)
        {
            // Z values past the grid's last row are clamped to it, so Z 7 in a 5-row level is read
            // as 4.
            if (z >= LevelSize.Y)
            {
                z = LevelSize.Y - 1;
            }

            // Direct index into a sorted full grid: with 5 rows, X 2 and Z 3 give 13. The cast
            // truncates, but a hit still requires the tile's X and Z to equal the arguments
            // exactly.
            var indx = LevelSize.Y * (int)x + (int)z;
            LevelTile lt = null;
            if (indx >= 0)
            {
                lt = indx < Tiles.Length ? Tiles[indx] : null;
                if (lt != null && lt.X == x && lt.Z == z)
                {
                    return lt;
                }
            }
            else
            {
                // A negative index gives null without any fallback search.
                return null;
            }

            // EDITOR calls here.
            if (exact)
            {
                // Exact lookups stop after the direct index; non-exact ones fall back to
                // searching.
                return null;
            }

            // Cutscenes first try the bounded scan near the player, then fall back to the full
            // linear search.
            if (player != null && LevelKind == LevelKind.CutScene)
            {
                var tile = FindTileForNonRectangular((int)x, (int)z, player);
                if (tile != null)
                {
                    return tile;
                }
            }

            // Linear search over all tiles for an exact coordinate match, returning null when none
            // is found.
            return Array.Find(Tiles, t => t.X == x && t.Z == z);
        }

        /// <summary>
        /// Fire particles are generated.
        /// </summary>
        public void SetSmokeFireParticles(SmokeFireParticleManager smokeFireParticleManager)
        {
            // When enabled, each doodad whose model name is fire gets one smoke plume at its
            // position, registered with the manager and recorded on the doodad. A second call adds
            // another plume per doodad.
            if (SmokeFireBehavior)
            {
                foreach (var doodad in Doodads)
                {
                    if (doodad.ModelName == "fire")
                    {
                        var plume = new SmokeFireParticle(SmokeFireParticleState.SmokePlume, doodad.Position);

                        smokeFireParticleManager.AddParticle(plume);
                        doodad.SmokeFireParticles.Add(plume);
                    }
                }
            }
        }

        /// <summary>
        /// Only for mummified creature for now.
        /// </summary>
        public void CalculateBboxes()
        {
            // Each enemy doodad's logic sets its initial bounding box; other doodads are skipped.
            foreach (var doodad in Doodads)
            {
                if (doodad.IsEnemy)
                {
                    doodad.EnemyLogics.SetInitialBoundingBox();
                }
            }
        }

        /// <summary>
        /// Fills indexes of elevator floating grounds when moving player between custom levels.
        /// </summary>
        public void FixElevatorsInEditor()
        {
            // Rebuilds the elevator list from each tile's IsElevator flag, in array order. Unlike
            // EditorUpdateFloatingGroundsElevators, it leaves floating heights untouched.
            int indx = 0;
            _elevators.Clear();
            foreach (var tile in Tiles)
            {
                if (tile.IsElevator)
                {
                    _elevators.Add(indx);
                }
                indx++;
            }
        }

        /// <summary>
        /// Shorter method for fog -> moved into separate method.
        /// </summary>
        public void SetBasicFogSettings()
        {
            // FogMultiplier is left unchanged here.
            FogColor = Color.Gray.ToVector4();
            // original settings were from level 0. lower values = more fogged, higher values = less fogged = further can see. 256, 512
            FogNear = 50f; // distance is before fog starts
            FogFar = 70f; // distance is when complete fog appears. distance can be higher than complete fog is already visible.
        }

        public void SetSectorTiles()
        {
            if (SectorList != null)
            {
                foreach (var sector in SectorList)
                {
                    sector.SetSectorData();
                }
            }
        }

        public void SetFogViewDistance()
        {
            // Any value a case does not set keeps its previous value. Medium keeps FogFar, and the
            // very-high and default cases keep both distances, such as the 50 and 70 from
            // SetBasicFogSettings if that ran first. VeryLow and Low share the same settings.
            switch (Settings.ViewDistance)
            {
                case ViewDistanceEnum.VeryLow:
                case ViewDistanceEnum.Low:
                    FogNear = 32;
                    FogFar = 59;
                    FogMultiplier = 0.1f;
                    break;
                case ViewDistanceEnum.Medium:
                    FogNear = 46;
                    FogMultiplier = 0.2f;
                    break;
                case ViewDistanceEnum.VeryHigh:
                    FogMultiplier = 0.3f;
                    break;
                default:
                    FogMultiplier = 0.6f;
                    break;
            }
        }

        public void UpdateTransparency(float timeDifference)
        {
            // fade in level beginning when played first time.

            if (LevelKind != LevelKind.CutScene)
            {
                // Transparency drops by 0.2 per unit of timeDifference, so fading from 1 to 0
                // takes 5 units. It is clamped at 0 and marked finished, after which calls do
                // nothing.
                if (!IsBlendInFinished)
                {
                    TransparencyInLevel -= timeDifference * 0.2f;
                    if (TransparencyInLevel <= 0)
                    {
                        IsBlendInFinished = true;
                        TransparencyInLevel = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Called once - in SetAndLoadLevel method in World.
        /// </summary>
        /// <param name="textures"></param>
        public void PrepareFloorInstanced(Dictionary<string, TextureSet> textures)
        {
            // Creates three separate instances per distinct texture name among non-sample tiles.
            // textures must contain every such name, or the lookup throws. New dictionaries
            // replace any earlier ones.
            FloorInstanced = new Dictionary<string, FloorInstanced>();
            FloorInstancedWaterReflection = new Dictionary<string, FloorInstanced>();
            FloorInstancedWaterRefraction = new Dictionary<string, FloorInstanced>();

            foreach (var tile in Tiles)
            {
                if (!tile.IsSampleTexture)
                {
                    if (!FloorInstanced.ContainsKey(tile.TextureSet.Name))
                    {
                        FloorInstanced.Add(tile.TextureSet.Name, new FloorInstanced(Effect, Device, textures[tile.TextureSet.Name]));
                        FloorInstancedWaterReflection.Add(tile.TextureSet.Name, new FloorInstanced(Effect, Device, textures[tile.TextureSet.Name]));
                        FloorInstancedWaterRefraction.Add(tile.TextureSet.Name, new FloorInstanced(Effect, Device, textures[tile.TextureSet.Name]));
                    }
                }
            }
        }

        public void Dispose()
        {
            // Disposes every instanced floor in all three dictionaries and sets the dictionaries
            // to null, so a repeated call skips them.
            if (FloorInstanced != null)
            {
                foreach (var kvp in FloorInstanced)
                {
                    kvp.Value.Dispose();
                }
                FloorInstanced = null;
            }

            if (FloorInstancedWaterReflection != null)
            {
                foreach (var kvp in FloorInstancedWaterReflection)
                {
                    kvp.Value.Dispose();
                }
                FloorInstancedWaterReflection = null;
            }

            if (FloorInstancedWaterRefraction != null)
            {
                foreach (var kvp in FloorInstancedWaterRefraction)
                {
                    kvp.Value.Dispose();
                }
                FloorInstancedWaterRefraction = null;
            }

            TileTextureDictionary = null;
        }

        #endregion

        #region Members

        /// <summary>
        /// Static, so every Level instance shares it. It guards list and dictionary writes and
        /// min/max merges inside parallel loops.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Created by the editor constructor, and used by TestLevel to load the sample texture.
        /// </summary>
        readonly ContentManager Content;

        //indexes
        private List<int> _blockedTilesOrg;

        #endregion
    }
}
