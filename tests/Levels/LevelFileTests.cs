using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Android.App;
using MideRo.FileManager;
using MideRo.Logics;
using MideRo.Logics.Enemies;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Phone.Android;
using MideRo.Screens.Manager;
using MideRo.World;
using MideRo.World.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace MideRo.Tests.Levels
{
    /// <summary>
    /// Builds levels from the shipped files (the output copy of 003_MideRo/Assets) with a real graphics device and
    /// the helper repositories empty.
    /// </summary>
    public class LevelFileTests : IClassFixture<LevelFileTests.Device>
    {
        public sealed class Device : IDisposable
        {
            private readonly Game _game = new Game();

            public GraphicsDevice GraphicsDevice { get; }

            public Device()
            {
                var manager = new GraphicsDeviceManager(_game);
                ((IGraphicsDeviceManager)manager).CreateDevice();
                GraphicsDevice = manager.GraphicsDevice;

                var repositories = PersistedBetweenLevels.Instance;
                repositories.TextureParamsHelpersRepository = new List<TextureParamsHelper>();
                repositories.DoodadLargeSizeHelpersRepository = new List<DoodadSizeHelper>();
                repositories.DoodadSmallSizeHelpersRepository = new List<DoodadSizeHelper>();
                repositories.EnemyBboxSizeHelpersRepository = new List<EnemyBboxSizeHelper>();
                repositories.ModelWrongFrustumRepository = new HashSet<string>();
                repositories.ModelsWithLevelOfDetail = new HashSet<string>();
            }

            public void Dispose()
            {
                _game.Dispose();
            }
        }

        private readonly GraphicsDevice _device;

        public LevelFileTests(Device device)
        {
            _device = device.GraphicsDevice;
        }

        private Level Load(string path)
        {
            return new Level(new GameServiceContainer(), null, _device, new BasicEffect(_device), XElement.Load(path), null, false, null);
        }

        private static string Shipped(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Assets", "Data", "Levels", name);
        }

        [Fact]
        public void AShippedLevelIsReadAsWritten()
        {
            var level = Load(Shipped("ThePursuit.xml"));

            Assert.Equal((LevelKind.Regular, 1, 100), (level.LevelKind, level.Metadata.LevelId, level.TilesCount));
            Assert.Equal((3, 2, "grass", true), (level.StartingTile.X, level.StartingTile.Z, level.StartingTile.TextureSet.Name, level.StartingTile.PlayerCanStand));
            Assert.Equal(("transparent", false), (level.FindTile(0, 2).TextureSet.Name, level.FindTile(0, 2).PlayerCanStand));
            Assert.Equal(new[] { (17, 1), (17, 2), (17, 3) }, level.FinishTiles.Select(t => (t.X, t.Z)));
            Assert.Equal(new[] { (8, 0), (13, 1) }, level.Tiles.Where(t => t.CheckPoint != null).Select(t => (t.X, t.CheckPoint.Value)).Distinct());
            Assert.Equal(new[] { (ItemKind.diamond, new Vector3(5.5f, 0.5f, -2.5f)), (ItemKind.diamond, new Vector3(9.5f, 0.5f, -2.5f)), (ItemKind.life, new Vector3(14.5f, 0.5f, -2.5f)) },
                level.ItemsCrates.OfType<Item>().Select(i => (i.ItemKind, i.OrgPosition)));
            var crate = Assert.Single(level.ItemsCrates.OfType<BonusCrate>());
            Assert.Equal((CrateKind.Normal, ItemKind.diamond, true), (crate.CrateKind, crate.ItemKindContained.Value, level.FindTile(7, 3).IsJumpingPlace));
            var enemy = Assert.Single(level.Doodads);
            Assert.Equal(("rat", true, 1, ItemKind.diamond), (enemy.ModelName, enemy.IsEnemy, enemy.EnemyLogics.MaxHealthPoints, enemy.EnemyLogics.ItemToSpawn.Value));
            Assert.Equal(4, level.MaxPointsPossible);
        }

        [Fact]
        public void ALevelWrittenByLevelToXmlReadsBackTheSame()
        {
            var level = Load(Shipped("ThePursuit.xml"));
            var expected = Describe(level).ToList();
            var file = Path.GetTempFileName();

            LevelToXml.LevelXml(level, file, false);
            var again = Load(file);
            File.Delete(file);

            Assert.Equal(expected, Describe(again));
        }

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
    /// profile; the screen manager is used without a game (only its level list is touched).
    /// </summary>
    public class LevelUnlockTests
    {
        private sealed class SavedProfile : IFileManager
        {
            private readonly ProfileInformationLocal _profile;

            public SavedProfile(ProfileInformationLocal profile)
            {
                _profile = profile;
            }

            public ProfileInformationLocal LoadLocalProfileInformation() => _profile;

            public void SaveLocalProfileInformation(ProfileInformationLocal info) { }

            public Configuration LoadConfiguration() => null;

            public void SaveConfiguration(Configuration conf) { }
        }

        private static IEnumerable<int> ActiveAfterInit(ProfileInformationLocal profile)
        {
            var screenManager = (ScreenManager)RuntimeHelpers.GetUninitializedObject(typeof(ScreenManager));
            foreach (var metadata in LevelManager.Instance.GetAll().Values)
            {
                metadata.IsActive = false;
            }
            PersistedBetweenLevels.Instance.FileManager = new SavedProfile(profile);

            screenManager.InitLevelData();

            Assert.Equal(11, screenManager.LevelData.Count);
            return screenManager.LevelData.Where(l => l.Item2.IsActive).Select(l => l.Item2.LevelId).OrderBy(id => id).ToList();
        }

        [Fact]
        public void LevelsBelowTheSavedOneAreActiveAndTheBonusLevelOnlyWithItsFlag()
        {
            ((AndroidFileSystemHelper)PhoneFileSystemHelper.Instance).SetAssetManager(Application.Context.Assets);

            // MesosoicPark is 8th in play order: the six playable levels before it are unlocked, the bonus level is not.
            Assert.Equal(new[] { 1, 2, 3, 5, 6, 7 }, ActiveAfterInit(new ProfileInformationLocal { CurrentLevelId = (int)LevelEnum.MesosoicPark }));
            Assert.Equal(new[] { 1, 2, 3, 5, 6, 7, 8 }, ActiveAfterInit(new ProfileInformationLocal { CurrentLevelId = (int)LevelEnum.MesosoicPark, IsBonusLevelUnlocked = true }));
            Assert.Empty(ActiveAfterInit(null));
        }
    }
}
