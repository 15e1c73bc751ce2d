/*
 * Reads shipped level XML files into Level objects against a real graphics device and checks their
 * contents, a write-and-read round trip through LevelToXml, the ground and death places of the
 * autorun level, the tile and doodad passes of GameLogic while the camera moves, and level
 * unlocking from a saved profile. The Device fixture starts the game once for every class in the
 * "Started game" collection and hands that one instance to each constructor. LevelUnlockTests
 * swaps PersistedBetweenLevels' file manager for a fixed profile before each InitData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using MideRo.FileManager;
using MideRo.Graphics;
using MideRo.Graphics.Abstract;
using MideRo.Graphics.Crows;
using MideRo.Graphics.ModelBase;
using MideRo.Graphics.PostProcessing;
using MideRo.Graphics.Water;
using MideRo.Logics;
using MideRo.Logics.Enemies;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Phone.Android;
using MideRo.Screens.Manager;
using MideRo.World;
using MideRo.World.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace MideRo.Tests.Levels
{
    /// <summary>
    /// Builds levels from the shipped files (the output copy of 003_MideRo/Assets) with a real graphics device and
    /// the helper repositories empty.
    /// </summary>
    [CollectionDefinition("Started game")]
    public class StartedGame : ICollectionFixture<LevelFileTests.Device>
    {
    }

    /// <summary>
    /// Every test here gets the collection's single Device, so the game and its device are built
    /// once, not once per test.
    /// </summary>
    [Collection("Started game")]
    public class LevelFileTests
    {
        /// <summary>
        /// A started game (its settings applied) with its graphics device; the game is not run.
        /// </summary>
        public sealed class Device
        {
            public GraphicsDevice GraphicsDevice { get; }

            public PostProcessingShader PostProcessingShader { get; }

            public ScreenManager ScreenManager { get; }

            public Device()
            {
                // The start saves its configuration: it goes to a folder of the tests' own.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
                ((AndroidFileSystemHelper)PhoneFileSystemHelper.Instance).SetAssetManager(Application.Context.Assets);
                // The game is never run, so its device is created directly through its graphics
                // device manager; GraphicsDevice is read only after that call.
                var game = new GameStateManagementGame(false, new Tuple<int, int>(720, 1280));
                ((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))).CreateDevice();
                GraphicsDevice = game.GraphicsDevice;
                ScreenManager = game.Components.OfType<ScreenManager>().Single();
                // A content manager of the fixture's own, rooted at Content, feeds the shader that
                // every loaded level is given.
                PostProcessingShader = new PostProcessingShader(new ContentManager(game.Services, "Content"), GraphicsDevice);

                // Each repository is set to a new empty collection, so levels are built with no
                // helper entries at all.
                var repositories = PersistedBetweenLevels.Instance;
                repositories.TextureParamsHelpersRepository = new List<TextureParamsHelper>();
                repositories.DoodadLargeSizeHelpersRepository = new List<DoodadSizeHelper>();
                repositories.DoodadSmallSizeHelpersRepository = new List<DoodadSizeHelper>();
                repositories.EnemyBboxSizeHelpersRepository = new List<EnemyBboxSizeHelper>();
                repositories.ModelWrongFrustumRepository = new HashSet<string>();
                repositories.ModelsWithLevelOfDetail = new HashSet<string>();
            }
        }

        private readonly Device _device;

        public LevelFileTests(Device device)
        {
            _device = device;
        }

        private Level Load(string path)
        {
            var device = _device.GraphicsDevice;
            // Each call parses the file anew into a fresh Level with its own service container and
            // BasicEffect; only the device and the post-processing shader are shared between
            // loads.
            return new Level(new GameServiceContainer(), null, device, new BasicEffect(device), XElement.Load(path), _device.PostProcessingShader, false, null);
        }

        private static string Shipped(string name)
        {
            // Files are looked up under the test output folder, so they have to be copied there
            // when the tests build.
            return Path.Combine(AppContext.BaseDirectory, "Assets", "Data", "Levels", name);
        }

        [Fact]
        public void AShippedLevelIsReadAsWritten()
        {
            var level = Load(Shipped("ThePursuit.xml"));

            // ThePursuit is a regular level with id 1 and 100 tiles.
            Assert.Equal((LevelKind.Regular, 1, 100), (level.LevelKind, level.Metadata.LevelId, level.TilesCount));
            Assert.Equal((3, 2, "grass", true), (level.StartingTile.X, level.StartingTile.Z, level.StartingTile.TextureSet.Name, level.StartingTile.PlayerCanStand));
            Assert.Equal(("transparent", false), (level.FindTile(0, 2).TextureSet.Name, level.FindTile(0, 2).PlayerCanStand));
            Assert.Null(level.FindTile(20, 2)); // one column past the last, as the camera looks up from the last column
            Assert.Equal(new[] { (17, 1), (17, 2), (17, 3) }, level.FinishTiles.Select(t => (t.X, t.Z)));
            // Distinct folds tiles that share both column and checkpoint into one pair, so the
            // list names each checkpoint column once.
            Assert.Equal(new[] { (8, 0), (13, 1) }, level.Tiles.Where(t => t.CheckPoint != null).Select(t => (t.X, t.CheckPoint.Value)).Distinct());
            Assert.Equal(new[] { (ItemKind.diamond, new Vector3(5.5f, 0.5f, -2.5f)), (ItemKind.diamond, new Vector3(9.5f, 0.5f, -2.5f)), (ItemKind.life, new Vector3(14.5f, 0.5f, -2.5f)) },
                level.ItemsCrates.OfType<Item>().Select(i => (i.ItemKind, i.OrgPosition)));
            // Assert.Single fails on zero or several crates and returns the one found for the next
            // check.
            var crate = Assert.Single(level.ItemsCrates.OfType<BonusCrate>());
            // Besides the crate's kind and content, tile (7, 3) must be marked as a jumping place.
            Assert.Equal((CrateKind.Normal, ItemKind.diamond, true), (crate.CrateKind, crate.ItemKindContained.Value, level.FindTile(7, 3).IsJumpingPlace));
            var enemy = Assert.Single(level.Doodads);
            // The level's only doodad is an enemy, the rat, with one health point and a diamond as
            // its ItemToSpawn.
            Assert.Equal(("rat", true, 1, ItemKind.diamond), (enemy.ModelName, enemy.IsEnemy, enemy.EnemyLogics.MaxHealthPoints, enemy.EnemyLogics.ItemToSpawn.Value));
            Assert.Equal(4, level.MaxPointsPossible);
        }

        [Fact]
        public void ALevelWrittenByLevelToXmlReadsBackTheSame()
        {
            var level = Load(Shipped("ThePursuit.xml"));
            // ToList fixes the first level's description before the file is written and read
            // again.
            var expected = Describe(level).ToList();
            var file = Path.GetTempFileName();

            LevelToXml.LevelXml(level, file, false);
            var again = Load(file);
            // The file is deleted before the comparison, so a failing assertion leaves nothing
            // behind.
            File.Delete(file);

            // Only what Describe prints is compared; a field it leaves out may change in the round
            // trip without failing the test.
            Assert.Equal(expected, Describe(again));
        }

        [Fact]
        public void TheAutorunLevelsEdgesAreGroundInsideItsDeathPlaces()
        {
            // Steering moves the runner sideways with no tile check, and MoveForward never leaves a tile the
            // runner can't stand on: between start and finish every tile is ground, the edge rows inside death places.
            var level = Load(Shipped("SpaceChase.xml"));
            // The run is every tile from the starting column to the furthest finish column, both
            // included, over all rows.
            var run = level.Tiles.Where(t => t.X >= level.StartingTile.X && t.X <= level.FinishTiles.Max(f => f.X)).ToList();

            Assert.All(run, t => Assert.True(t.PlayerCanStand));
            // Edge rows are Z = 0 and Z = LevelSize.Y - 1; each of their tiles' boxes must lie
            // wholly inside one death place's box, as merely overlapping is not enough.
            Assert.All(run.Where(t => t.Z == 0 || t.Z == level.LevelSize.Y - 1),
                t => Assert.Contains(level.DeathPlaces, d => d.BoundingBox.Contains(t.BoundingBox) == ContainmentType.Contains));
        }

        [Fact]
        public void WhileTheCameraMovesEachTilePassIsFollowedByADoodadPass()
        {
            var device = _device.GraphicsDevice;
            Drawings.Load();
            var level = Load(Shipped("ThePursuit.xml"));
            level.SortTiles();
            // Every distinct texture set name gets a blank 1×1 diffuse, so the instanced floor has
            // a texture for each kind of tile without loading art.
            level.PrepareFloorInstanced(level.Tiles.Select(t => t.TextureSet.Name).Distinct()
                .ToDictionary(name => name, name => new TextureSet { Diffuse = new Texture2D(device, 1, 1) }));
            var cam = new Camera(device);
            cam.UpdateCamera();
            var player = new MideRo.Player.Player(Vector3.Zero);
            player.SetStartingPosition(level);
            // GameLogic gets its own particle manager, water draw calls and crow system, and the
            // fixture's screen manager; the other arguments are null.
            var logic = new GameLogic(cam, level, player, null,
                new ParticlesManager(new BasicEffect(device), cam, device, new ContentManager(_device.ScreenManager.Game.Services, "Content")),
                null, null, null, null, _device.ScreenManager, new List<IParticles2D>(), null, new WaterThreadedDrawCalls(level, cam, player, null, 1),
                new CrowSystem(new BasicModel(), new BasicModel()), null, null);
            // The same GameTime, 1 s in and 16 ms per frame, is passed on every frame.
            var gameTime = new GameTime(TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(16));
            // The desired position lies 10 units along +X; the loop itself moves the actual
            // position 0.1 a frame toward it.
            cam.CameraPositionDesired = cam.CameraPosition + new Vector3(10, 0, 0);
            List<int> published = null;

            for (int frame = 0; frame < 3; frame++)
            {
                // The camera is on its way, a step a frame, and the sync half asks first, as in the menu's background.
                cam.CameraPosition += new Vector3(0.1f, 0, 0);
                // The list taken just before the frame's updates; after the loop it is the one
                // published before the third frame.
                published = logic.DoodIndexes;
                logic.UpdateGameLogicSync(gameTime, false);
                logic.UpdateGameLogicNotSync(gameTime, false);
            }

            // The refreshes alternate the tile pass and the item pass; the third frame's is a tile pass, which the
            // doodad pass follows with a list of its own.
            Assert.NotSame(published, logic.DoodIndexes);
        }

        /// <summary>
        /// Flattens a level into one line per fact in the level's own order, so Assert.Equal checks
        /// counts, order and values together; a doodad without enemy logics or a missing item kind
        /// prints as empty.
        /// </summary>
        private static IEnumerable<string> Describe(Level level)
        {
            return new[] { $"{level.Codename} {level.LevelKind} {level.LevelSize} start {level.StartingTile.X},{level.StartingTile.Z}" }
                .Concat(level.FinishTiles.Select(t => $"finish {t.X},{t.Z}"))
                .Concat(level.Tiles.Select(t => $"tile {t.X},{t.Z} {t.TextureSet.Name} {t.PlayerCanStand} {t.CheckPoint}"))
                .Concat(level.Doodads.Select(d => $"doodad {d.EditorId} {d.ModelName} {d.OrgPosition} {d.Scale} {d.EnemyLogics?.MaxHealthPoints} {d.EnemyLogics?.ItemToSpawn}"))
                .Concat(level.ItemsCrates.Select(i => $"{i.GetType().Name} {i.EditorId} {i.OrgPosition} {(i as Item)?.ItemKind} {(i as BonusCrate)?.ItemKindContained}"));
        }
    }

    /// <summary>
    /// InitLevelData lists the shipped level files through the Android asset stand-in and unlocks them from the saved
    /// profile, in the screen manager of a started game.
    /// </summary>
    [Collection("Started game")]
    public class LevelUnlockTests
    {
        /// <summary>
        /// Serves the profile it was built with and drops every save; LoadConfiguration returns
        /// null.
        /// </summary>
        private sealed class SavedProfile : IFileManager
        {
            private readonly ProfileInformationLocal _profile;

            public SavedProfile(ProfileInformationLocal profile)
            {
                _profile = profile;
            }

            public ProfileInformationLocal LoadLocalProfileInformation() => _profile;

            /// <summary>
            /// Saving does nothing, so the profile a test set is never changed by a save.
            /// </summary>
            public void SaveLocalProfileInformation(ProfileInformationLocal info) { }

            public Configuration LoadConfiguration() => null;

            public void SaveConfiguration(Configuration conf) { }
        }

        private readonly ScreenManager _screenManager;

        public LevelUnlockTests(LevelFileTests.Device game)
        {
            _screenManager = game.ScreenManager;
        }

        /// <summary>
        /// LevelManager is a singleton whose metadata keeps IsActive from the previous call, so
        /// every flag is cleared first; the profile is then installed, InitData run, and the active
        /// ids returned sorted.
        /// </summary>
        private IEnumerable<int> ActiveAfterInit(ProfileInformationLocal profile)
        {
            foreach (var metadata in LevelManager.Instance.GetAll().Values)
            {
                metadata.IsActive = false;
            }
            PersistedBetweenLevels.Instance.FileManager = new SavedProfile(profile);

            _screenManager.InitData();

            // Eleven shipped level files are expected on every call.
            Assert.Equal(11, _screenManager.LevelData.Count);
            return _screenManager.LevelData.Where(l => l.Item2.IsActive).Select(l => l.Item2.LevelId).OrderBy(id => id).ToList();
        }

        [Fact]
        public void LevelsBelowTheSavedOneAreActiveAndTheBonusLevelOnlyWithItsFlag()
        {

            // MesosoicPark is 8th in play order: the six playable levels before it are unlocked, the bonus level is not.
            Assert.Equal(new[] { 1, 2, 3, 5, 6, 7 }, ActiveAfterInit(new ProfileInformationLocal { CurrentLevelId = (int)LevelEnum.MesosoicPark }));
            // The bonus flag adds id 8 and nothing else.
            Assert.Equal(new[] { 1, 2, 3, 5, 6, 7, 8 }, ActiveAfterInit(new ProfileInformationLocal { CurrentLevelId = (int)LevelEnum.MesosoicPark, IsBonusLevelUnlocked = true }));
            // With no saved profile no level is active, not even the first.
            Assert.Empty(ActiveAfterInit(null));
        }
    }
}
