/*
 * Game-over menu with a single quit entry. Choosing it removes the stored gameplay screen, loads a
 * new background and main menu through the loading screen, and clears the stored gameplay
 * reference.
 */
using MideRo.Localization;
using MideRo.Screens.LoadingScreen;
using Microsoft.Xna.Framework;

namespace MideRo.Screens
{
    /// <summary>
    /// Shown when the game is over; leads back to the main menu.
    /// </summary>
    internal class GameOverScreen : MenuScreen
    {
        private MenuEntry _quitGameMenuEntry;

        public GameOverScreen()
            : base(LocalizationHelper.GetText(LocalizationStrings.MenuGameOver))
        {
            _quitGameMenuEntry = new MenuEntry(Screens.GameOverScreen, LocalizationHelper.GetText(LocalizationStrings.MenuGameOverQuit), true);
            _quitGameMenuEntry.Selected += QuitGameMenuEntrySelected;
            MenuEntries.Add(_quitGameMenuEntry);

            // Only 480p and 720p get a fixed spot; other resolution kinds leave ForcedPosition
            // unset, and the base menu layout places the entry.
            if (Settings.ResolutionKind == Others.ResolutionKinds.r480p)
            {
                _quitGameMenuEntry.ForcedPosition = new Vector2(304, 407);
            }
            else if (Settings.ResolutionKind == Others.ResolutionKinds.r720p)
            {
                _quitGameMenuEntry.ForcedPosition = new Vector2(524, 630);
            }
        }

        void QuitGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // The gameplay screen is removed through the stored reference, which is cleared only
            // after the load call.
            ScreenManager.RemoveScreen(ScreenManager.GamePlayScreen);
            
            LoadingScreen.LoadingScreen.Load(ScreenManager, true, e.PlayerIndex,
                                                    new BackgroundScreen(ScreenManager),
                                                    new MainMenuScreen(ScreenManager, true));
            ScreenManager.GamePlayScreen = null;
        }

        /// <summary>
        /// Refreshes the entry text and the title after a language change, and re-centres the
        /// entry's X for the new text width.
        /// </summary>
        public override void UpdateLanguage()
        {
            _quitGameMenuEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuGameOverQuit);
            _quitGameMenuEntry.SetAutomaticPositionX(this);
            MenuTitle = LocalizationHelper.GetText(LocalizationStrings.MenuGameOver);
        }
    }
}
