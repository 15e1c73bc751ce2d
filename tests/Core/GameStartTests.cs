/*
 * Builds GameStateManagementGame without ever running it and checks what construction alone does.
 * The saved configuration is applied, and its launch count is raised and saved. A first start
 * saves a detected configuration. The screen manager opens with a background screen and a start
 * screen and can add and remove screens. The constructor gives each test its own data folder
 * through XDG_DATA_HOME, hands the shared asset reader an asset manager and starts the
 * persisted-state manager, so every start reads and writes in the fresh folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using MideRo.FileManager;
using MideRo.Logics;
using MideRo.Phone;
using MideRo.Phone.Android;
using MideRo.Screens;
using MideRo.Screens.Manager;
using Microsoft.Xna.Framework;
using Xunit;

namespace MideRo.Tests.Core
{
    public class GameStartTests : IDisposable
    {
        /// <summary>
        /// Counts LoadContent calls, to show whether adding the screen to the manager loads it.
        /// </summary>
        private class TestScreen : GameScreen
        {
            public int Loads;
            public override void LoadContent() { Loads++; }
        }

        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;

        public GameStartTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            ((AndroidFileSystemHelper)PhoneFileSystemHelper.Instance).SetAssetManager(new Activity().Assets);
            PersistedBetweenLevels.Instance.InitManager();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            Directory.Delete(_dataHome, true);
        }

        /// <summary>
        /// The started games stay referenced for the whole run: a collected game is finalized on the finalizer thread,
        /// where its screen manager unloads content it never loaded and its SDL platform quits SDL under the device
        /// that the level tests use, either of which ends the test run.
        /// </summary>
        private static readonly List<GameStateManagementGame> StartedGames = new List<GameStateManagementGame>();

        private static GameStateManagementGame Start(bool backAndMenuButtonsExist)
        {
            // The pair's first value, 720, ends up as yDeviceRes and its second, 1280, as
            // xDeviceRes, as the first test checks.
            var game = new GameStateManagementGame(backAndMenuButtonsExist, new Tuple<int, int>(720, 1280));
            StartedGames.Add(game);
            return game;
        }

        [Fact]
        public void StartAppliesTheSavedConfigurationAndOpensTheFirstScreens()
        {
            var fileManager = new AndroidManager();
            // Launched = 2 makes this the third start, so 3 is expected both in Settings and in
            // the file on disk.
            fileManager.SaveConfiguration(new Configuration { QualityLevel = 3, ConserveBattery = true, Launched = 2 });

            var game = Start(true);

            Assert.Equal(1280, Settings.xDeviceRes);
            Assert.Equal(720, Settings.yDeviceRes);
            Assert.True(Settings.PhoneHasPhysicalKeys);
            // With ConserveBattery saved as true, the game is expected to step at 24 frames a
            // second, about 41.7 ms a frame.
            Assert.Equal(TimeSpan.FromSeconds(1.0 / 24), game.TargetElapsedTime);
            Assert.Equal(3, Settings.Instance.Configuration.Launched);
            Assert.Equal(3, fileManager.LoadConfiguration().Launched);

            // Screens are listed from bottom to top: the background first, the start screen above
            // it.
            var manager = game.Components.OfType<ScreenManager>().Single();
            var screens = manager.GetScreens();
            Assert.IsType<BackgroundScreen>(screens[0]);
            Assert.Same(manager.StartScreen, screens[1]);
        }

        [Fact]
        public void AFirstStartSavesTheDetectedConfigurationAndTheNextStartLoadsIt()
        {
            Start(false);

            var saved = new AndroidManager().LoadConfiguration();
            // With nothing saved, the first start saves the phone's detected quality level, a
            // launch count of 1, music and sound at 10 and no battery saving.
            Assert.Equal(((int)Settings.PhoneQualityLevel, 1, 10, 10, false), (saved.QualityLevel, saved.Launched, saved.MusicLevel, saved.SoundLevel, saved.ConserveBattery));

            const string marker = "second start";
            // The marker splits the console log, so only messages written after it, by the second
            // start, are checked below.
            GameConsole.Instance.WriteLine(marker);
            Start(false);

            Assert.Equal(2, new AndroidManager().LoadConfiguration().Launched);
            // No message starting with "avg = " may follow the marker: whatever logs it does not
            // run on the second start.
            Assert.DoesNotContain(GameConsole.Instance.GetLastMessages().SkipWhile(m => m != marker), m => m.StartsWith("avg = "));
        }

        [Fact]
        public void ScreensAreAddedOnTopAndRemovedWithoutLoadingBeforeTheDeviceExists()
        {
            var game = Start(false);
            var manager = game.Components.OfType<ScreenManager>().Single();
            var screen = new TestScreen();

            // A player other than One shows that the given controlling player is stored on the
            // screen.
            manager.AddScreen(screen, PlayerIndex.Two);

            Assert.Same(screen, manager.GetScreens().Last());
            Assert.Same(manager, screen.ScreenManager);
            Assert.Equal(PlayerIndex.Two, screen.ControllingPlayer);
            // The game never ran, so there is no graphics device yet and the screen must not have
            // been loaded.
            Assert.Equal(0, screen.Loads);

            manager.RemoveLastScreen();
            manager.RemoveScreen(manager.StartScreen);
            // Removing the top screen and then the start screen leaves only the background screen.
            Assert.IsType<BackgroundScreen>(Assert.Single(manager.GetScreens()));
        }
    }
}
