/*
 * Keeps an ordered stack of game screens and drives their loading, input, update and drawing, plus
 * shared fonts, textures and level-selection data. Screens are stored bottom to top, and the last
 * one added is the topmost. Update walks the stack from the top down, so only the first active
 * screen receives input and each non-popup screen marks the screens below it as covered. On
 * Android, Draw renders the bottom RenderingGameScreen's scene and the screens above it into an
 * off-screen target, then stretches that target to the device resolution. InitData loads the menu
 * textures and then builds LevelData, whose active flags come from the saved profile;
 * SetActiveLevel later re-applies those flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Others.Milkshape;
using MideRo.Phone;
using MideRo.Player;
using MideRo.Screens.LoadingScreen;
using MideRo.World;
using MideRo.World.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using FennoLia.Phone;

namespace MideRo.Screens.Manager
{
    public class ScreenManager : DrawableGameComponent
    {
        /// <summary>
        /// Master stack ordered bottom to top; the index Count - 1 is the topmost screen, and that
        /// screen's gestures are the ones enabled on the TouchPanel.
        /// </summary>
        private List<GameScreen> _screens = new List<GameScreen>();

        /// <summary>
        /// Scratch copy refilled at the start of every Update, so screens added or removed during
        /// an update do not disturb the loop that is walking the stack.
        /// </summary>
        private List<GameScreen> _screensToUpdate = new List<GameScreen>();

        private InputState _input = new InputState();

        private SpriteBatch _spriteBatch;

        private SpriteFont _font;
        private SpriteFont _validationFont;
        private SpriteFont _loadingScreenFont;
        private SpriteFont _levelNameFont;

        private Texture2D _blankTexture; // пустой спрайт

        public bool IsLoading { get; set; } // показывается ли сейчас на экране экран загрузки

        public static DateTime? NotifyNoInternetRight { get; internal set; }
        public static DateTime? NotifyNoInternetLeft { get; internal set; }
        public static DateTime? NotifyAchievements { get; internal set; }
        public static DateTime? NotifyFacebookLeft { get; internal set; }

        private bool _isInitialized;

        private bool _traceEnabled;

        public ContentManager Content;

        public const int LoadingStateMax = 9;
        public int LoadingStateCurrent { get; private set; }

        // Загрузочное изображение
        public Texture2D LoadingBar { get; private set; }

        // Загрузочное изображение
        public Texture2D LoadingBarOverlay { get; private set; }

        // Загрузочное изображение
        public Texture2D LoadingBarBorder { get; private set; }

        public Texture2D BackgroundTexture { get; private set; }

        public Texture2D LogoTexture { get; private set; }

        public StartScreen StartScreen { get; set; }

        public GameplayScreen GamePlayScreen { get; set; }


        public MilkshapeModel Model { get; set; }

        public KeyboardState OldKeyboardState { get; set; }
        public GamePadState OldGamePadState { get; set; }

        public SpriteBatch SpriteBatch { get { return _spriteBatch; } }

        public SpriteFont Font { get { return _font; } }
        public SpriteFont ValidationFont { get { return _validationFont; } }
        public SpriteFont LoadingScreenFont { get { return _loadingScreenFont; } }
        public SpriteFont LevelNameFont { get { return _levelNameFont; } }

        /// <summary>
        /// Created on the first Android Draw at xRes by yRes and reused on later frames;
        /// UnloadContent disposes it.
        /// </summary>
        RenderTarget2D _overlayRenderTarget;

        public bool TraceEnabled
        {
            get { return _traceEnabled; }
            set { _traceEnabled = value; }
        }

        public string PhoneId = "TEST";

        public Rectangle HighScoresRectangle { get; set; }

        public Screens CurrentScreen { get; set; }

        public Level CurrentLevel { get; set; }
        public Player.Player Player { get; set; }

        public BackgroundScreen BackgroundScreen { get; set; }

        public GameServiceContainer GameServiceContainer { get; private set; }

        /// <summary>
        /// Gestures are switched off until the first AddScreen sets them from that screen. The
        /// high-scores area is a fraction of the logical resolution; for 1280x720 it is x 64, y
        /// 162, width 998 (998.4 truncated), height 396.
        /// </summary>
        public ScreenManager(GameStateManagementGame game, GameServiceContainer gameServiceContainer)
            : base(game)
        {
            GameStateManagementGame = game;
            GameServiceContainer = gameServiceContainer;
            TouchPanel.EnabledGestures = GestureType.None;
            LoadingStateCurrent = 0;

            HighScoresRectangle = new Rectangle((int)(Settings.xRes * 0.05),
                                                (int)(Settings.yRes * 0.225),
                                                (int)(Settings.xRes * 0.78),
                                                (int)(Settings.yRes * 0.55));
        }

        /// <summary>
        /// Creates its own ContentManager only if LoadContent has not yet set Content, so InitData
        /// can run before the manager's content is loaded.
        /// </summary>
        public void InitTextures()
        {
            if (Content == null)
            {
                Content = new ContentManager(Game.Services, "Content");
            }
            _levelNameFont = Content.Load<SpriteFont>("Fonts\\LoadingScreenFontLargePolish");

            // Picks one of two background variants at random; a draw of 0.5 or less selects B,
            // anything above selects A.
            Random rand = new Random();
            double val = rand.NextDouble();

            string fileNameAppend = "A";

            if (val <= 0.5)
            {
                fileNameAppend = "B";
            }

            // Other and 1080p share the full-size assets, while 720p and 480p share the 720p
            // assets.
            if (Settings.ResolutionKind == ResolutionKinds.Other
                || Settings.ResolutionKind == ResolutionKinds.r1080p)
            {
                ChooseLevelBothTexture = Content.Load<Texture2D>(@"Menu\ChooseLevel\chLevel_both");
                ChooseLevelLeftTexture = Content.Load<Texture2D>(@"Menu\ChooseLevel\chLevel_left");
                ChooseLevelRightTexture = Content.Load<Texture2D>(@"Menu\ChooseLevel\chLevel_right");
                ChooseLevelBoundariesTexture = Content.Load<Texture2D>(@"Menu\LevelScreens\Boundaries_1080p");

                BackgroundTexture = Content.Load<Texture2D>(@"Menu\Backgrounds\background" + fileNameAppend + "_1080p");
            }

            if (Settings.ResolutionKind == ResolutionKinds.r720p
                || Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                BackgroundTexture = Content.Load<Texture2D>(@"Menu\Backgrounds\background" + fileNameAppend + "_720p");
                ChooseLevelBothTexture = Content.Load<Texture2D>(@"Menu\ChooseLevel\chLevel_both_720p");
                ChooseLevelLeftTexture = Content.Load<Texture2D>(@"Menu\ChooseLevel\chLevel_left_720p");
                ChooseLevelRightTexture = Content.Load<Texture2D>(@"Menu\ChooseLevel\chLevel_right_720p");
                ChooseLevelBoundariesTexture = Content.Load<Texture2D>(@"Menu\LevelScreens\Boundaries_720p");
            }
        }

        public List<Tuple<string, LevelMetadata>> LevelData { get; set; }

        /// <summary>
        /// The base Initialize of DrawableGameComponent calls LoadContent, so the flag is set only
        /// after the screens already on the stack have loaded their content; from then on,
        /// AddScreen loads each new screen itself.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _isInitialized = true;
        }

        /// <summary>
        /// Requires StartScreen to be set beforehand, because its LoadContent is called
        /// unconditionally at the end. Content is replaced by the game's shared ContentManager.
        /// </summary>
        protected override void LoadContent()
        {
            Content = Game.Content;
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            _font = Content.Load<SpriteFont>("Fonts" + Path.DirectorySeparatorChar + "menufont");
            _validationFont = Content.Load<SpriteFont>("Fonts" + Path.DirectorySeparatorChar + "ValidationFont");
            ReloadFontsForLanguage();
            _blankTexture = Content.Load<Texture2D>("Menu" + Path.DirectorySeparatorChar + "blank");

            LoadingBar = Content.Load<Texture2D>("Menu" + Path.DirectorySeparatorChar + "loadingBar");
            LoadingBarOverlay = Content.Load<Texture2D>("Menu" + Path.DirectorySeparatorChar + "loadingBarOver");
            LoadingBarBorder = Content.Load<Texture2D>("Menu" + Path.DirectorySeparatorChar + "loadingBarBorder");

            LogoTexture = Content.Load<Texture2D>("Menu" + Path.DirectorySeparatorChar + "Logo2");

            foreach (GameScreen screen in _screens)
            {
                screen.LoadContent();
            }
            StartScreen.LoadContent();
        }

        /// <summary>
        /// Chooses the loading-screen font from the language, and also from whether the resolution
        /// is 480p, which uses the smaller variant. For any other language the current font is left
        /// as it was, so it stays null if no earlier call set it.
        /// </summary>
        public void ReloadFontsForLanguage()
        {
            if (Settings.Language == LocalizationLanguages.English
                || Settings.Language == LocalizationLanguages.French)
            {
                if (Settings.ResolutionKind != ResolutionKinds.r480p)
                {
                    _loadingScreenFont = Content.Load<SpriteFont>("Fonts" + Path.DirectorySeparatorChar + "LoadingScreenFontLarge");
                }
                else
                {
                    _loadingScreenFont = Content.Load<SpriteFont>("Fonts" + Path.DirectorySeparatorChar + "LoadingScreenFont");
                }
            }
            else if (Settings.Language == LocalizationLanguages.Polish)
            {
                if (Settings.ResolutionKind != ResolutionKinds.r480p)
                {
                    _loadingScreenFont = Content.Load<SpriteFont>("Fonts" + Path.DirectorySeparatorChar + "LoadingScreenFontLargePolish");
                }
                else
                {
                    _loadingScreenFont = Content.Load<SpriteFont>("Fonts" + Path.DirectorySeparatorChar + "LoadingScreenFontPolish");
                }
            }
        }

        /// <summary>
        /// Lets every screen release its content and then frees the overlay render target, if one
        /// was created.
        /// </summary>
        protected override void UnloadContent()
        {
            foreach (GameScreen screen in _screens)
            {
                screen.UnloadContent();
            }

            if (_overlayRenderTarget != null)
            {
                _overlayRenderTarget.Dispose();
            }
        }

        public override void Update(GameTime gameTime)
        {
            // Read the keyboard and gamepad.
            _input.Update();
            // Make a copy of the master screen list, to avoid confusion if
            // the process of updating one screen adds or removes others.
            _screensToUpdate.Clear();
            foreach (GameScreen screen in _screens)
            {
                _screensToUpdate.Add(screen);
            }

            // While the game window is inactive, this starts as true, so no screen receives input
            // for the frame, although each screen is still updated.
            bool otherScreenHasFocus = !Game.IsActive;
            bool coveredByOtherScreen = false;

            // Loop as long as there are screens waiting to be updated.
            while (_screensToUpdate.Count > 0)
            {
                // Pop the topmost screen off the waiting list.
                GameScreen screen = _screensToUpdate[_screensToUpdate.Count - 1];

                _screensToUpdate.RemoveAt(_screensToUpdate.Count - 1);

                // Update runs before the state check, so any transition the screen makes this
                // frame is seen when deciding input and covering.
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                if (screen.ScreenState == ScreenState.TransitionOn ||
                    screen.ScreenState == ScreenState.Active)
                {
                    // If this is the first active screen we came across,
                    // give it a chance to handle input.
                    if (otherScreenHasFocus == false)
                    {
                        screen.HandleInput(_input);
                        otherScreenHasFocus = true;
                    }

                    if (screen.IsPopup == false)
                    {
                        coveredByOtherScreen = true;
                    }
                }
            }

            if (_traceEnabled)
                TraceScreens();
        }

        /// <summary>
        /// Collects the type names of the screens from bottom to top.
        /// </summary>
        private void TraceScreens()
        {
            List<string> screenNames = new List<string>();

            foreach (GameScreen screen in _screens)
                screenNames.Add(screen.GetType().Name);
        }

        /// <summary>
        /// Outside Android, every screen that is not Hidden draws itself straight to the back
        /// buffer, bottom first. The Android path below draws the screens above the first one
        /// without checking ScreenState.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            if (Settings.PhoneType != PhoneType.Android)
            {
                foreach (GameScreen screen in _screens)
                {
                    if (screen.ScreenState != ScreenState.Hidden)
                    {
                        screen.Draw(gameTime);
                    }
                }

                return;
            }
            
            if (_overlayRenderTarget == null)
            {
                _overlayRenderTarget = new RenderTarget2D(GraphicsDevice, Settings.xRes, Settings.yRes);
            }

            Texture2D fullSceneTexture = null;

            RenderingGameScreen firstGameScreen = null;
            // The as cast leaves this null when the bottom screen is not a RenderingGameScreen.
            if (_screens.Any())
            {
                firstGameScreen = _screens[0] as RenderingGameScreen;
            }

            IEnumerable<GameScreen> screensAfterFirst = this._screens;

            if (firstGameScreen != null)
            {
                // Drawing the bottom screen first makes its FullSceneTexture hold this frame's
                // scene before it is read on the next line.
                firstGameScreen.Draw(gameTime);

                fullSceneTexture = firstGameScreen.FullSceneTexture;

                // With only one screen there is nothing to overlay, so the scene is stretched
                // straight to the device resolution. screensAfterFirst is then empty, and the
                // overlay block below is skipped.
                if (_screens.Count == 1)
                {
                    _spriteBatch.Begin(SpriteSortMode.Deferred);
                    this.SpriteBatch.Draw(fullSceneTexture, new Rectangle(0, 0, Settings.xDeviceRes, Settings.yDeviceRes), Color.White);
                    _spriteBatch.End();
                }

                screensAfterFirst = _screens.Skip(1);
            }

            // If the bottom screen is not a RenderingGameScreen, screensAfterFirst is the whole
            // list and fullSceneTexture stays null, so the overlay pass skips the scene copy.
            if (screensAfterFirst.Any())
            {
                // If any screen above the bottom one is a loading screen, only the first such
                // screen is drawn, to the current target, and the rest of the overlay pass is
                // skipped for this frame.
                if (screensAfterFirst.Any(x => x is LoadingScreen.LoadingScreen))
                {
                    var screen = screensAfterFirst.First(x => x is LoadingScreen.LoadingScreen);

                    screen.Draw(gameTime);

                    return;
                }

                // Overlays are composed at the logical resolution in a cleared transparent target,
                // so the screens draw in xRes by yRes coordinates whatever the device size.
                GraphicsDevice.SetRenderTarget(_overlayRenderTarget);

                GraphicsDevice.Clear(Color.Transparent);

                if (fullSceneTexture != null)
                {
                    // The scene copy is drawn first, with non-premultiplied blending, so the
                    // overlay screens draw on top of it.
                    _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    this.SpriteBatch.Draw(fullSceneTexture, new Rectangle(0, 0, Settings.xRes, Settings.yRes), Color.White);
                    _spriteBatch.End();
                }

                foreach (GameScreen screen in screensAfterFirst)
                {
                    screen.Draw(gameTime);
                }

                // Switching back to the back buffer must come before the final blit, because the
                // target cannot be drawn while it is still bound.
                GraphicsDevice.SetRenderTarget(null);

                _spriteBatch.Begin(SpriteSortMode.Deferred);

                // Stretches the logical-size target to the device; for example, 1280x720 becomes
                // 1920x1080 on a 1080p device.
                this.SpriteBatch.Draw(_overlayRenderTarget, new Rectangle(0, 0, Settings.xDeviceRes, Settings.yDeviceRes), Color.White);

                _spriteBatch.End();
            }
        }

        /// <summary>
        /// Attaches the screen to this manager and clears IsExiting. Content is loaded immediately
        /// only after Initialize; before that, the manager's LoadContent loop handles it. The new
        /// top screen's gestures replace those on the TouchPanel.
        /// </summary>
        public void AddScreen(GameScreen screen, PlayerIndex? controllingPlayer)
        {
            screen.ControllingPlayer = controllingPlayer;
            screen.ScreenManager = this;
            screen.IsExiting = false;

            // If we have a graphics device, tell the screen to load content.
            if (_isInitialized)
            {
                screen.LoadContent();
            }

            _screens.Add(screen);

            // update the TouchPanel to respond to gestures this screen is interested in
            TouchPanel.EnabledGestures = screen.EnabledGestures;
        }

        /// <summary>
        /// Throws InvalidOperationException on an empty stack, because Last() requires at least one
        /// element. Removing the screen from the scratch list too keeps it from being updated if
        /// this runs during Update.
        /// </summary>
        public void RemoveLastScreen()
        {
            var screen = _screens.Last();

            if (_isInitialized)
            {
                screen.UnloadContent();
            }

            _screens.Remove(screen);
            _screensToUpdate.Remove(screen);

            // The gestures are handed back to the new top screen; when the stack becomes empty,
            // the last gesture setting stays in place.
            if (_screens.Count > 0)
                TouchPanel.EnabledGestures = _screens[_screens.Count - 1].EnabledGestures;
        }

        /// <summary>
        /// Only forwards the language change to every screen; it does not reload fonts, which
        /// ReloadFontsForLanguage does separately.
        /// </summary>
        internal void UpdateLanguage()
        {
            foreach (var screen in _screens)
            {
                screen.UpdateLanguage();
            }
        }

        /// <summary>
        /// Iterates over an array copy from GetScreens, so removing screens while looping does not
        /// change the collection being enumerated. Afterwards, the Android activity is asked to
        /// finish and to remove its task.
        /// </summary>
        public void ExitGame()
        {
            foreach(var screen in GetScreens())
            { 
                RemoveScreen(screen); 
                screen.UnloadContent();
            }
            GameStateManagementGame.AndroidActivity.FinishAndRemoveTask();
        }

        /// <summary>
        /// UnloadContent is called whenever the manager is initialized, even if the screen is not
        /// on the stack; in that case List.Remove simply returns false.
        /// </summary>
        public void RemoveScreen(GameScreen screen)
        {
            // If we have a graphics device, tell the screen to unload content.
            if (_isInitialized)
            {
                screen.UnloadContent();
            }

            _screens.Remove(screen);
            _screensToUpdate.Remove(screen);

            // if there is a screen still in the manager, update TouchPanel
            // to respond to gestures that screen is interested in.
            if (_screens.Count > 0)
            {
                TouchPanel.EnabledGestures = _screens[_screens.Count - 1].EnabledGestures;
            }
        }

        /// <summary>
        /// Returns a copy, so callers can add or remove screens while walking the result.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            return _screens.ToArray();
        }

        /// <summary>
        /// Draws the blank texture over the whole viewport, tinted by Color.Black scaled by alpha;
        /// 0 leaves the frame unchanged, 1 makes it fully black and 0.5 half-darkens it.
        /// </summary>
        public void FadeBackBufferToBlack(float alpha)
        {
            Viewport viewport = GraphicsDevice.Viewport;

            _spriteBatch.Begin(SpriteSortMode.Deferred);
            _spriteBatch.Draw(_blankTexture,
                             new Rectangle(0, 0, viewport.Width, viewport.Height),
                             Color.Black * alpha);
            _spriteBatch.End();
        }

        /// <summary>
        /// There is no clamp here; the counter can go past LoadingStateMax until ResetLoadState
        /// sets it to zero.
        /// </summary>
        public void IncrementLoadState()
        {
            LoadingStateCurrent++;
        }

        public void ResetLoadState()
        {
            LoadingStateCurrent = 0;
        }

        /// <summary>
        /// Reads every level file, finds its code name and metadata, and pairs the file path with
        /// the metadata in LevelData. Content must already be set, because GetScreenTexture loads
        /// through it; InitData ensures this by calling InitTextures first.
        /// </summary>
        public void InitLevelData()
        {
            var levelFiles = PhoneFileSystemHelper.Instance.GetFilesPathsInFolder(Settings.PathToLevels);

            var profileInformationLocal = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();

            List<LevelMetadata> availableLevels = new List<LevelMetadata>();

            if (profileInformationLocal != null)
            {
                var level = LevelManager.Instance.GetLevelMetadataForLevelId(profileInformationLocal.CurrentLevelId);

                // Only levels with a lower sequence number than the saved current level are
                // unlocked here; if the current level has sequence 3, levels 1 and 2 are marked
                // active and level 3 is not.
                int showLevel = level.LevelSequenceNumber;

                availableLevels = LevelManager.Instance.GetAll().Where(x => x.Value.LevelSequenceNumber < showLevel).Select(x => x.Value).ToList();
            }

            // When there is no saved profile, the bonus level counts as locked and availableLevels
            // stays empty.
            bool isBonusLevelUnlocked = profileInformationLocal?.IsBonusLevelUnlocked ?? false;

            var levelData = new List<Tuple<string, LevelMetadata>>();

            foreach (var file in levelFiles)
            {
                XElement doc = null;
                // On phones, the load depends on the platform: Windows Phone PC prefixes the
                // levels path, and Android reads through the helper. Elsewhere, the file value is
                // loaded as it is.
                if (Settings.IsPhone)
                {
                    if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
                    {
                        doc = XElement.Load(Settings.PathToLevels + file);
                    }
                    else if (Settings.PhoneType == PhoneType.Android)
                    {
                        doc = PhoneFileSystemHelper.Instance.GetXmlFile2(file, DataFolders.Fake);
                    }
                }
                else
                {
                    doc = XElement.Load(file);
                }
                string codeName = XmlToLevel.GetLevelCodeName(doc);

                LevelMetadata metadata = LevelManager.Instance.GetLevelMetadataForLevelCodeName(codeName);

                // The metadata objects come from LevelManager and are changed in place. This step
                // only sets IsActive to true, so it never clears a flag that is already set on
                // other levels.
                if (availableLevels.Any(x => x.LevelId == metadata.LevelId))
                {
                    metadata.IsActive = true;
                }

                metadata.ScreenTexture = GetScreenTexture(codeName);

                // The level with id 8 ignores the sequence rule; its flag follows the bonus unlock
                // and overrides the result of the check above.
                if (metadata.LevelId == 8 && isBonusLevelUnlocked)
                {
                    metadata.IsActive = true;
                }
                else if (metadata.LevelId == 8 && !isBonusLevelUnlocked)
                {
                    metadata.IsActive = false;
                }
                levelData.Add(new Tuple<string, LevelMetadata>(file, metadata));
            }

            LevelData = levelData;
        }

        /// <summary>
        /// Returns the first MainMenuScreen on the stack, or null if none is present.
        /// </summary>
        public MainMenuScreen MainMenuScreen
        {
            get
            {
                return _screens.FirstOrDefault(x => x is MainMenuScreen) as MainMenuScreen;
            }
        }

        /// <summary>
        /// Applies the same unlock rules as InitLevelData to the existing LevelData without reading
        /// the files again. InitLevelData must have run first, or the loop throws on a null list.
        /// </summary>
        public void SetActiveLevel()
        {
            var profileInformationLocal = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();

            List<LevelMetadata> availableLevels = new List<LevelMetadata>();

            if (profileInformationLocal != null)
            {
                var lastLevel = LevelManager.Instance.GetLevelMetadataForLevelId(profileInformationLocal.CurrentLevelId);

                availableLevels = LevelManager.Instance.GetAll().Where(x => x.Value.LevelSequenceNumber < lastLevel.LevelSequenceNumber)
                                                                .Select(x => x.Value).ToList();
            }


            bool isBonusLevelUnlocked = profileInformationLocal?.IsBonusLevelUnlocked ?? false;

            foreach (var pair in LevelData)
            {
                LevelMetadata metadata = pair.Item2;

                if (availableLevels.Any(x => x.LevelId == metadata.LevelId))
                {
                    metadata.IsActive = true;
                }

                if (metadata.LevelId == 8 && isBonusLevelUnlocked)
                {
                    metadata.IsActive = true;
                }
                else if (metadata.LevelId == 8 && !isBonusLevelUnlocked)
                {
                    metadata.IsActive = false;
                }
            }
        }

        /// <summary>
        /// The order matters: InitTextures guarantees that Content exists before InitLevelData
        /// loads the level preview textures.
        /// </summary>
        public void InitData()
        {
            InitTextures();
            InitLevelData();
        }
        /// <summary>
        /// If no image exists for a level, the shared Unknown image for the same resolution is
        /// used. A missing Unknown image throws.
        /// </summary>
        private Texture2D GetScreenTexture(string codeName)
        {
            // Builds the path from the platform separator; on Windows the code name Forest at
            // 1080p gives Menu\LevelScreens\Forest_screen_1080p. Resolution kinds other than these
            // four return null without loading anything.
            Texture2D texture;
            if (Settings.ResolutionKind == ResolutionKinds.Other
                || Settings.ResolutionKind == ResolutionKinds.r1080p)
            {
                try
                {
                    texture = Content.Load<Texture2D>(string.Format(@"Menu{0}LevelScreens{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + codeName + @"_screen_1080p");
                }
                catch (ContentLoadException)
                {
                    texture = Content.Load<Texture2D>(string.Format(@"Menu{0}LevelScreens{1}Unknown_screen_1080p", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                }
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r480p
                || Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                try
                {
                    texture = Content.Load<Texture2D>(string.Format(@"Menu{0}LevelScreens{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + codeName + @"_screen_720p");
                }
                catch (ContentLoadException)
                {
                    texture = Content.Load<Texture2D>(string.Format(@"Menu{0}LevelScreens{1}Unknown_screen_720p", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
                }
            }
            else
            {
                return null;
            }
            return texture;
        }

        /// <summary>
        /// Файл с экрана выбора уровней
        /// </summary>
        public Texture2D ChooseLevelBothTexture { get; private set; }

        /// <summary>
        /// Файл с экрана выбора уровней
        /// </summary>
        public Texture2D ChooseLevelLeftTexture { get; private set; }

        /// <summary>
        /// Файл с экрана выбора уровней
        /// </summary>
        public Texture2D ChooseLevelRightTexture { get; private set; }

        public Texture2D ChooseLevelBoundariesTexture { get; private set; }

        /// <summary>
        /// Был ли тач на левой стороне для выбора уровня
        /// </summary>
        public bool WasChooseLevelLeftPanelTouched { get; set; }

        /// <summary>
        /// Был ли тач на правой части для выбора уровня
        /// </summary>
        public bool WasChooseLevelRightPanelTouched { get; set; }

        public bool WasLanguageTouched { get; set; }
        public bool WasConserveBatteryTouched { get; set; }
        public bool WasSoundLevelTouched { get; set; }
        public bool WasMusicLevelTouched { get; set; }
        public bool WasQualityTouched { get; set; }

        public GameStateManagementGame GameStateManagementGame { get; private set; }
    }
}
