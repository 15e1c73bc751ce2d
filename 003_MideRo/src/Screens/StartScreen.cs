/*
 * Shows the title screen: the logo fades in over 2.5 seconds, then a localized prompt fades in
 * over 5 seconds below it ("tap the screen" text on phones, "press any key" text elsewhere). Any
 * touch, key or gamepad button replaces it with the main menu, but only while the manager's
 * current screen is the start screen. At construction a background task downloads promotional
 * text. Once the start screen has left the screen list, and only if the launch counter is a
 * positive multiple of three, the task pushes a PromotionalScreen over whatever is showing.
 * LoadContent must run before Draw because it caches the sprite batch that Draw uses.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FennoLia.Phone;
using MideRo.Localization;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Screens.LoadingScreen;
using MideRo.Screens.Manager;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace MideRo.Screens
{
    public class StartScreen : MenuScreen
    {
        #region Private fields

        private ScreenManager _screenManager;

        /// <summary>
        /// Top-left of the prompt text, computed once in the constructor from resolution, language
        /// and device kind.
        /// </summary>
        private Vector2 _textPosition;
        
        private delegate void MyDelegate();

        private SpriteBatch _spriteBatch;

        /// <summary>
        /// Time of the first Draw call; DateTime.MinValue means the logo fade has not started yet.
        /// </summary>
        private DateTime _startedLogoShowTime = DateTime.MinValue;

        /// <summary>
        /// Time the logo reached full opacity. It stays DateTime.MinValue until then, and Draw uses
        /// that to keep the prompt hidden.
        /// </summary>
        private DateTime _startedTextShowTime = DateTime.MinValue;

        #region Positions of text

        /// <summary>
        /// Prompt X positions for non-phone builds, per resolution and language; the phone values
        /// follow. Each one replaces the centred default only for its exact resolution and language
        /// pair.
        /// </summary>
        private const int _xTextPosition480pPLPc = 232;

        private const int _xTextPosition480pFRPc = 138;

        private const int _xTextPosition480pENPc = 298;

        private const int _xTextPosition720pPLPc = 455;

        private const int _xTextPosition720pFRPc = 370;

        private const int _xTextPosition720pENPc = 540;

        private const int _xTextPosition480PLPhone = 310;

        private const int _xTextPosition480ENPhone = 290;

        private const int _xTextPosition480FRPhone = 260;

        private const int _xTextPosition720PLPhone = 548;

        private const int _xTextPosition720ENPhone = 535;

        private const int _xTextPosition720FRPhone = 515;

        /// <summary>
        /// Promotional text source used when PhoneType is WindowsPhone_Pc; the next constant is
        /// used for every other phone type.
        /// </summary>
        private const string _promoAddressWP = "http://lanrevo.example";
        
        private const string _promoAddressAndroid = "http://lanrevo2.example";

        /// <summary>
        /// Both prompt strings are read once in the constructor, so a later language change does
        /// not alter them here.
        /// </summary>
        private readonly String TitleTextPhone;

        private readonly String TitleTextPc;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public StartScreen(ScreenManager screenManager)
            : base(string.Empty)
        {

// Only on WindowsPhone_Pc, the internet check runs on its own task so the constructor does not
// wait for it.
if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
{
new Task(new Action(() =>
            {
                PhoneHelpersLibrary.Instance.CheckInternetAccess();
            })).Start();
}
// The promo download runs on a pool thread after the empty DoSomething step. The callback receives
// null, which GetPromoTextAndDisplayScreen never reads.
MyDelegate TestDelegate = new MyDelegate(DoSomething);
                AsyncCallback TestCallBack = new AsyncCallback(GetPromoTextAndDisplayScreen);
                // Delegate.BeginInvoke does not exist on .NET (Core); a pool task runs the same two steps.
                Task.Run(() => { TestDelegate(); TestCallBack(null); });

            // HandleInput checks this value before closing the screen, so input only takes effect
            // once it is set.
            screenManager.CurrentScreen = Screens.StartScreen;
            _screenManager = screenManager;

            TitleTextPhone = LocalizationHelper.GetText(LocalizationStrings.MenuTapTheScreen);
            TitleTextPc = LocalizationHelper.GetText(LocalizationStrings.MenuPressAnyKey);

            PrepareLogoPosition();
            // Default prompt placement is about 79% down the screen and 100 pixels left of centre.
            // For example, xRes 800 and yRes 480 give (300, 380), and 1280 by 720 gives (540,
            // 570).
            int y = (int)(Settings.yRes - (Settings.yRes * 0.2083));
            int x = (int)(Settings.xRes / 2.0 - 100);

            // The tables below override only X. Languages or resolutions not listed keep the
            // centred default.
            if (Settings.IsPhone)
            {
                if (Settings.Language == LocalizationLanguages.Polish)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        x = _xTextPosition480PLPhone;
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        x = _xTextPosition720PLPhone;
                    }
                }
                else if (Settings.Language == LocalizationLanguages.English)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        x = _xTextPosition480ENPhone;
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        x = _xTextPosition720ENPhone;
                    }
                }
                else if (Settings.Language == LocalizationLanguages.French)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        x = _xTextPosition480FRPhone;
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        x = _xTextPosition720FRPhone;
                    }
                }
            }
            else
            {
                if (Settings.Language == LocalizationLanguages.Polish)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        x = _xTextPosition480pPLPc;
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        x = _xTextPosition720pPLPc;
                    }
                }
                else if (Settings.Language == LocalizationLanguages.French)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        x = _xTextPosition480pFRPc;
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        x = _xTextPosition720pFRPc;
                    }
                }
                else if (Settings.Language == LocalizationLanguages.English)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        x = _xTextPosition480pENPc;
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        x = _xTextPosition720pENPc;
                    }
                }
            }

            _textPosition = new Vector2(x, y);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs on a pool thread. It blocks on the download, then, if any text came back, polls
        /// every 100 ms until no StartScreen remains in the manager's list, so the promo is never
        /// pushed beneath the title screen.
        /// </summary>
        private void GetPromoTextAndDisplayScreen(IAsyncResult ar)
        {
            string promoAddress = string.Empty;
            if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
            {
                promoAddress = _promoAddressWP;
            }
            else
            {
                promoAddress = _promoAddressAndroid;
            }

            Task<string> task = PhoneHelpersLibrary.Instance.DownloadText(promoAddress);
            // Wait blocks only this background thread, not the game loop.
            task.Wait();
            string promoText = task.Result;

            if (promoText.Any())
            {
                while (ScreenManager.GetScreens().Any(x => x is StartScreen))
                {
                    Thread.Sleep(100);
                }
                // Shown on every third launch only: a Launched value of 3, 6 or 9 pushes the
                // screen, while 0, 4 or 5 do not.
                if (Settings.Instance.Configuration.Launched > 0
                    && Settings.Instance.Configuration.Launched % 3 == 0)
                {
                    ScreenManager.AddScreen(new PromotionalScreen(ScreenManager, promoText), PlayerIndex.One);
                }
            }
        }

        private void DoSomething()
        {

        }

        /// <summary>
        /// Load graphics content
        /// </summary>
        public override void LoadContent()
        {
            // Caches the manager's sprite batch for Draw and has the manager prepare level data
            // while the title is showing.
            base.LoadContent();
            _spriteBatch = ScreenManager.SpriteBatch;
            ScreenManager.InitLevelData();
        }

        /// <summary>
        /// Handles user input.
        /// </summary>
        /// <param name="input">Instance of input.</param>
        public override void HandleInput(InputState input)
        {
            // Reads touch, keyboard and player one's gamepad directly instead of the InputState
            // argument, so any contact at all counts, not only menu actions.
            TouchCollection touchCollection = TouchPanel.GetState();
            KeyboardState keyboardState = Keyboard.GetState();
            GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);

            // Input is ignored unless the manager still reports the start screen as current.
            if (ScreenManager.CurrentScreen == Screens.StartScreen)
            {
                if (touchCollection.Any() || keyboardState.GetPressedKeys().Any() ||
                    LibraryOthers.IsAnyGamePadButtonPressed(gamePadState, PlayerIndex.One))
                {
                    ProcessCloseScreen();
                }
            }
        }

        private void ProcessCloseScreen()
        {
            // The start screen is removed before the main menu is added. That removal is also what
            // releases the waiting promo thread. The pause menu's quit path passes true here where
            // this passes false.
            ScreenManager.RemoveScreen(ScreenManager.StartScreen);
            ScreenManager.AddScreen(new MainMenuScreen(ScreenManager, false), PlayerIndex.One);
        }

        /// <summary>
        /// Method draws the screen.
        /// </summary>
        /// <param name="gameTime">Current game time.</param>
        public override void Draw(GameTime gameTime)
        {
            // The fade clock starts on the first frame drawn rather than at construction, so
            // loading time does not shorten the fade.
            if (_startedLogoShowTime == DateTime.MinValue)
            {
                _startedLogoShowTime = DateTime.Now;
            }

            // Logo opacity is elapsed milliseconds over 2500, so 1250 ms gives 0.5. Values above 1
            // are clamped and mark the start of the prompt fade.
            float alpha = ((float)(DateTime.Now - _startedLogoShowTime).TotalMilliseconds) / 2500;

            if (alpha > 1) 
            {
                alpha = 1;
                if (_startedTextShowTime == DateTime.MinValue)
                {
                    _startedTextShowTime = DateTime.Now;
                } 
            }

            // Prompt opacity is milliseconds since the logo finished, over 5000, so 2500 ms gives
            // 0.5. Before that start time exists, the subtraction from DateTime.MinValue gives a
            // huge value, so opacity is forced to 0.
            float alpha2 = ((float)(DateTime.Now - _startedTextShowTime).TotalMilliseconds) / 5000;

            if (_startedTextShowTime == DateTime.MinValue)
            {
                alpha2 = 0;
            }

            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, null, null);
            _spriteBatch.Draw(ScreenManager.LogoTexture, LogoPosition, null, Color.White * alpha, 0.0f, Vector2.Zero,
                    Scale, SpriteEffects.None, 0.0f);
            _spriteBatch.DrawString(ScreenManager.Font, (Settings.IsPhone ? TitleTextPhone : TitleTextPc), _textPosition, Color.LightGray * alpha2);
            _spriteBatch.End();
        }

        #endregion
    }
}
