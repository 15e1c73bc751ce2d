/*
 * Shows a level-completed menu with a single Continue entry. Choosing it removes the gameplay
 * screen. In campaign mode it then hands the next cutscene or level to LoadingScreen.Load;
 * otherwise it loads the background and main menu screens.
 */
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Screens.LoadingScreen;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;

namespace MideRo.Screens.HighScores
{
    class HighScoresConfirmationScreen : MenuScreen
    {
        private bool _isCampaignMode;
        private int _nextLevelId;
        public HighScoresConfirmationScreen(bool isCampaignMode, int nextLevelId)
            : base(LocalizationHelper.GetText(LocalizationStrings.HighScoreLevelCompleted))
        {
            _nextLevelId = nextLevelId;
            MenuEntry continueEntry = new MenuEntry(Screens.HighScoresConfirmation, LocalizationHelper.GetText(LocalizationStrings.HighScoreContinue), true);
            continueEntry.Selected += ConfirmQuitMessageBoxAccepted;

            MenuEntries.Add(continueEntry);
            // Continue sits at 40% of the width and 75% of the height, e.g. (320, 360) on 800x480.
            continueEntry.ForcedPosition = new Vector2(0.4f * Settings.xRes, 0.75f * Settings.yRes);

            // The title starts 10 px down for heights up to 480; above that it uses a sixth of the
            // extra height, e.g. 720 gives (720 - 480) / 6 = 40.
            int yStart = 10;
            if (Settings.yRes > 480)
            {
                yStart = (Settings.yRes - 480) / 6;
            }

            MenuTitleChangePosition = new Vector2(0, yStart);

            // korekta pozycji o 25 px dla 720p w poziomie
            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                MenuTitleChangePosition += new Vector2(0, 25);
            }

            _isCampaignMode = isCampaignMode;
        }

        /// <summary>
        /// Event handler for when the Continue menu entry is selected.
        /// </summary>
        private void ConfirmQuitMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
        {
            // The finished level's gameplay screen is removed before any replacement is built.
            ScreenManager.RemoveScreen(ScreenManager.GamePlayScreen);

            if (_isCampaignMode)
            {
                // When no local profile is returned, no next level is loaded.
                if (PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation() != null)
                {
                    // The next id is treated as a LevelEnum. Cutscenes get a path from
                    // LibraryOthers, while regular levels look up their URI by matching LevelId in
                    // ScreenManager.LevelData.
                    if (LibraryOthers.IsCutScene((LevelEnum)_nextLevelId))
                    {
                        ScreenManager.GamePlayScreen = new GameplayScreen(ScreenManager, LibraryOthers.PrepareCutScenePath((LevelEnum)_nextLevelId), LevelKind.CutScene, true);
                    }
                    else
                    {
                        LevelMetadata levelMeta = LevelManager.Instance.GetLevelMetadataForLevelId(_nextLevelId);
                        string lvlUri = ScreenManager.LevelData.Find(s => s.Item2.LevelId == levelMeta.LevelId).Item1;

                        // For regular levels, the background screen's logic is stopped first.
                        ScreenManager.BackgroundScreen.StopLogic();
                        ScreenManager.GamePlayScreen = new GameplayScreen(ScreenManager, lvlUri, LevelKind.Regular, true);
                    }
                    LoadingScreen.LoadingScreen.Load(ScreenManager, true, PlayerIndex.One, ScreenManager.GamePlayScreen);
                }
            }
            else
            {
                LoadingScreen.LoadingScreen.Load(ScreenManager, true, e.PlayerIndex, new BackgroundScreen(ScreenManager), new MainMenuScreen(ScreenManager, true));
                // The gameplay reference is cleared once the main menu load is queued.
                ScreenManager.GamePlayScreen = null;
            }
        }

    }
}
