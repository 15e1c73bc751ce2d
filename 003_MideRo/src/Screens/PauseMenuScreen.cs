/*
 * Builds the in-game pause menu with a localized resume entry and a localized quit entry. Resume
 * calls the base OnCancel. Quit leaves the game at once: it removes the gameplay screen and loads
 * a background plus a main menu through the loading screen. Positions are fixed for 720p and for
 * every other resolution, and UpdateLanguage refreshes the texts and X positions after a language
 * change.
 */
using MideRo.Localization;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Screens.LoadingScreen;
using MideRo.Screens.Manager;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace MideRo.Screens
{
    internal class PauseMenuScreen : MenuScreen
    {
        #region Private fields

        private MenuEntry _resumeGameMenuEntry;

        private MenuEntry _quitGameMenuEntry;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="device">Instance of device</param>
        public PauseMenuScreen(GraphicsDevice device)
            : base(LocalizationHelper.GetText(LocalizationStrings.MenuPause))
        {
            // Both entries are tied to PauseScreen directly rather than to the manager's current
            // screen.
            _resumeGameMenuEntry = new MenuEntry(Screens.PauseScreen,
                LocalizationHelper.GetText(LocalizationStrings.MenuPauseResumeGame), true);
            _quitGameMenuEntry = new MenuEntry(Screens.PauseScreen,
                LocalizationHelper.GetText(LocalizationStrings.MenuPauseQuitGame), true);

            _resumeGameMenuEntry.Selected += OnCancel;

            // Selecting quit calls the exit handler directly.
            _quitGameMenuEntry.Selected += ConfirmQuitMessageBoxAccepted;

            MenuEntries.Add(_resumeGameMenuEntry);
            MenuEntries.Add(_quitGameMenuEntry);

            // At 720p both entries sit at x 478, 140 pixels apart. Any other resolution uses x 325
            // with the entries 80 pixels apart, and a smaller title offset.
            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                MenuTitleChangePosition.Y = 55;
                _resumeGameMenuEntry.ForcedPosition = new Vector2(478, 250);
                _quitGameMenuEntry.ForcedPosition = new Vector2(478, 390);
            }
            else
            {
                MenuTitleChangePosition.Y = 10;
                _resumeGameMenuEntry.ForcedPosition = new Vector2(325, 170);
                _quitGameMenuEntry.ForcedPosition = new Vector2(325, 250);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Method updates language without restart.
        /// </summary>
        public override void UpdateLanguage()
        {
            _resumeGameMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuPauseResumeGame);
            // X is recomputed after each text change because the new string can differ in width.
            _resumeGameMenuEntry.SetAutomaticPositionX(this);
            _quitGameMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuPauseQuitGame);
            _quitGameMenuEntry.SetAutomaticPositionX(this);
            MenuTitle = LocalizationHelper.GetText(LocalizationStrings.MenuPause);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Method confirms quit message box event.
        /// </summary>
        /// <param name="sender">Reference to object that calls event.</param>
        /// <param name="e">Index of player.</param>
        private void ConfirmQuitMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
        {

            // The gameplay screen is removed while ScreenManager.GamePlayScreen still refers to
            // it. The reference is cleared only afterwards, so RemoveScreen is never handed null.
            ScreenManager.RemoveScreen(ScreenManager.GamePlayScreen);
            // The true flag and the quitting player's index go to the loading screen, which brings
            // up a new background and a main menu created with true.
            LoadingScreen.LoadingScreen.Load(this.ScreenManager, true, e.PlayerIndex,
                new BackgroundScreen(ScreenManager),
                new MainMenuScreen(ScreenManager, true));

            ScreenManager.GamePlayScreen = null;
        }

        /// <summary>
        /// Handles user input.
        /// </summary>
        /// <param name="input">Instance of input.</param>
        public override void HandleInput(InputState input)
        {
            base.HandleInput(input);
            // The second flag is false here, unlike on the restart notice and promo screens.
            ProcessSpeakerFacebookInstagram(input, true, false);
        }

        #endregion
    }
}
