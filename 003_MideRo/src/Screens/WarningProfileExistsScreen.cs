/*
 * Shows a warning that a saved profile already exists: a localized two-line message drawn over a
 * background texture, plus Continue and Back entries. Continue removes this screen and tells the
 * main menu passed in to start a new game. Back removes it and restores MainMenu as the current
 * screen. Layout is fixed for 480p and 720p only; at other resolutions the entries get no forced
 * position and Draw paints only the base menu.
 */
using System;
using MideRo.Others;
using MideRo.Localization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Screens.Manager;

namespace MideRo.Screens
{
    internal class WarningProfileExistsScreen : MenuScreen
    {
        #region Private fields

        private ScreenManager _screenManager;

        /// <summary>
        /// The main menu that opened this warning. Continue calls StartNewGame on it, so it must
        /// still be usable after this screen is removed.
        /// </summary>
        private MainMenuScreen _mainMenuScreen;

        private Texture2D _warningBackground;

        private MenuEntry _continueMenuEntry;

        private MenuEntry _backMenuEntry;

        private Vector2 _continueMenuEntryPostion480p = new Vector2(160, 207);

        private Vector2 _backMenuEntryPosition480p = new Vector2(480, 207);

        private Vector2 _continueMenuEntryPostion720p = new Vector2(380, 247);

        private Vector2 _backMenuEntryPosition720p = new Vector2(740, 247);

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="screenManager">Instance of screen manager</param>
        /// <param name="mainMenuScreen">Reference to main menu screen.</param>
        public WarningProfileExistsScreen(ScreenManager screenManager, MainMenuScreen mainMenuScreen)
            : base(string.Empty)
        {
            _screenManager = screenManager;
            _screenManager.CurrentScreen = Screens.WarningProfileExists;

            _mainMenuScreen = mainMenuScreen;

            // The same 480p texture is used at 720p too; Draw scales it by 1.1 in both cases.
            _warningBackground = screenManager.Content.Load<Texture2D>("Interface\\warningBackground_480p");

            _continueMenuEntry = new MenuEntry(_screenManager.CurrentScreen,
                LocalizationHelper.GetText(LocalizationStrings.MenuContinue), true, FontColors.DarkRed);
            // WholeRow is turned off on both entries, which are then given fixed coordinates with
            // the same Y and different X.
            _continueMenuEntry.WholeRow = false;
            _continueMenuEntry.Selected += continueMenuEntry_Selected;

            _backMenuEntry = new MenuEntry(_screenManager.CurrentScreen,
                LocalizationHelper.GetText(LocalizationStrings.MenuBack), true, FontColors.DarkRed);
            _backMenuEntry.WholeRow = false;
            _backMenuEntry.Selected += backMenuEntry_Selected;

            MenuEntries.Add(_continueMenuEntry);
            MenuEntries.Add(_backMenuEntry);

            // Positions are set only after both entries exist, because SetTextPositions writes to
            // both.
            SetTextPositions();
        }

        private void SetTextPositions()
        {
            // At 480p the entries sit 320 pixels apart at y 207; at 720p they sit 360 pixels apart
            // at y 247.
            if (Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                _continueMenuEntry.ForcedPosition = _continueMenuEntryPostion480p;
                _backMenuEntry.ForcedPosition = _backMenuEntryPosition480p;
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                _continueMenuEntry.ForcedPosition = _continueMenuEntryPostion720p;
                _backMenuEntry.ForcedPosition = _backMenuEntryPosition720p;
            }
        }

        #endregion

        #region Event handler

        /// <summary>
        /// Method decides that you are back in game.
        /// </summary>
        /// <param name="sender">Object which calles event.</param>
        /// <param name="e">Player index.</param>
        void backMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
        {
            // Removes this screen, the last one added, and hands control back to the main menu.
            _screenManager.RemoveLastScreen();
            _screenManager.CurrentScreen = Screens.MainMenu;
        }

        /// <summary>
        /// Method removes last screen and starts new game.
        /// </summary>
        /// <param name="sender">Object which calles event.</param>
        /// <param name="e">Reference to the player.</param>
        void continueMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
        {
            // This screen is removed before StartNewGame runs, so the new game does not start
            // beneath the warning.
            _screenManager.RemoveLastScreen();
            _mainMenuScreen.StartNewGame();
        }

        #endregion

        /// <summary>
        /// Method draws the screen.
        /// </summary>
        /// <param name="gameTime">Current game time.</param>
        public override void Draw(GameTime gameTime)
        {
            _screenManager.SpriteBatch.Begin();
            // The warning strings are fetched each frame, so a language change shows immediately.
            string warning1 = LocalizationHelper.GetText(LocalizationStrings.MenuWarningSave1);
            string warning2 = LocalizationHelper.GetText(LocalizationStrings.MenuWarningSave2);
            if (Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                // At 480p the background sits at (65, 77) with text lines at y 90 and 130. At 720p
                // it sits at (280, 116) with lines at y 140 and 170.
                _screenManager.SpriteBatch.Draw(_warningBackground, new Vector2(65, 77), null,
                    Color.White, 0, Vector2.Zero, 1.1f, SpriteEffects.None, 0);
                _screenManager.SpriteBatch.DrawString(_screenManager.Font, warning1,
                    new Vector2(100f, 90), FontColors.DarkRed);
                _screenManager.SpriteBatch.DrawString(_screenManager.Font, warning2,
                    new Vector2(100f, 130), FontColors.DarkRed);
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                _screenManager.SpriteBatch.Draw(_warningBackground, new Vector2(280, 116), null,
                    Color.White, 0, Vector2.Zero, 1.1f, SpriteEffects.None, 0);
                _screenManager.SpriteBatch.DrawString(_screenManager.Font, warning1,
                    new Vector2(305, 140), FontColors.DarkRed);
                _screenManager.SpriteBatch.DrawString(_screenManager.Font, warning2,
                    new Vector2(305, 170), FontColors.DarkRed);
            }
            // This batch is ended before base.Draw runs, so whatever the base draws appears over
            // the background and text.
            _screenManager.SpriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
