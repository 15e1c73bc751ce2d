using System;
using Android.App;
using MideRo.FileManager;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Screens;
using MideRo.Screens.Manager;
using Microsoft.Xna.Framework;

namespace MideRo
{
    /// <summary>
    /// The game that Activity1 builds and runs. It applies the phone's resolution and the saved
    /// configuration to Settings, then creates the screen manager with the background and start
    /// screens, whose content is loaded when the graphics device exists.
    /// </summary>
    public class GameStateManagementGame : Game
    {
        private readonly GraphicsDeviceManager _graphics;

        private readonly ScreenManager _screenManager;

        /// <summary>
        /// Raised when the game starts loading its own content, after the screens have loaded
        /// theirs.
        /// </summary>
        public event EventHandler OnLoadingContent;

        public Activity AndroidActivity { get; set; }

        /// <summary>
        /// resolution is (height, width) of the phone's screen, as Activity1 passes it.
        /// </summary>
        public GameStateManagementGame(bool backAndMenuButtonsExist, Tuple<int, int> resolution)
        {
            Settings.PhoneHasPhysicalKeys = backAndMenuButtonsExist;
            Settings.yDeviceRes = resolution.Item1;
            Settings.xDeviceRes = resolution.Item2;

            _graphics = new GraphicsDeviceManager(this);
            _graphics.PreferredBackBufferWidth = Settings.xDeviceRes;
            _graphics.PreferredBackBufferHeight = Settings.yDeviceRes;
            _graphics.SupportedOrientations = DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight;
            Content.RootDirectory = "Content";

            // The saved configuration decides quality, frame cap and language; without one the
            // quality is detected for the phone and a configuration is made from it, with the
            // phone's language and Options' default values. Every start counts as one more launch.
            if (PersistedBetweenLevels.Instance.FileManager == null)
            {
                PersistedBetweenLevels.Instance.InitManager();
            }
            Configuration conf = PersistedBetweenLevels.Instance.FileManager.LoadConfiguration();
            Settings.Instance.PrefferedResolution = Settings.yDeviceRes >= 720 ? ResolutionKinds.r720p : ResolutionKinds.r480p;
            Settings.Instance.SetPhoneSettings(conf);
            if (conf == null)
            {
                conf = new Configuration { QualityLevel = (int)Settings.PhoneQualityLevel, Language = (int)Settings.GetDefaultLanguage(), MusicLevel = 10, SoundLevel = 10 };
                Settings.Language = (Localization.LocalizationLanguages)conf.Language;
            }
            conf.Launched++;
            PersistedBetweenLevels.Instance.FileManager.SaveConfiguration(conf);
            Settings.Instance.Configuration = conf;
            _graphics.IsFullScreen = Settings.IsFullScreen;
            TargetElapsedTime = TimeSpan.FromSeconds(1.0 / Settings.LimitFps);

            _screenManager = new ScreenManager(this, Services);
            Components.Add(_screenManager);

            // Added before the device exists, so the screen manager loads their content.
            _screenManager.StartScreen = new StartScreen(_screenManager);
            _screenManager.AddScreen(new BackgroundScreen(_screenManager), null);
            _screenManager.AddScreen(_screenManager.StartScreen, null);
        }

        /// <summary>
        /// The device exists here; the shared quad index buffer is made before the screens load.
        /// </summary>
        protected override void Initialize()
        {
            Settings.Instance.CreateIndexBuffer(GraphicsDevice);
            base.Initialize();
        }

        protected override void LoadContent()
        {
            OnLoadingContent?.Invoke(this, EventArgs.Empty);
            base.LoadContent();
        }
    }
}
