/*
 * Builds a notice screen that shows a three-line localized restart message in dark red under a
 * localized attention title. Every line is an active entry whose selection calls the base
 * OnCancel, so choosing any line dismisses the notice the same way. Positions are forced only at
 * 720p. UpdateLanguage rebuilds the same texts and recomputes their X positions when the language
 * changes.
 */
using MideRo.Localization;
using MideRo.Others;
using MideRo.Screens.Manager;
using Microsoft.Xna.Framework;

namespace MideRo.Screens
{
    internal class OptionsRestartMenuScreen : MenuScreen
    {
        #region Private fields

        private MenuEntry _resumeGameMenuEntry;

        private MenuEntry _resumeGameMenuEntry2;

        private MenuEntry _resumeGameMenuEntry3;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="screenManager">Instance of screenManager</param>
        public OptionsRestartMenuScreen(ScreenManager screenManager)
            : base(LocalizationHelper.GetText(LocalizationStrings.MenuOptionsAttention))
        {
            // The current screen is set first because each entry below is created with that value.
            screenManager.CurrentScreen = Screens.OptionsRestart;

            string topLineText = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsRestartLine1);
            // The second and third lines get a leading space; UpdateLanguage repeats the same
            // prefix so the lines keep their spacing after a language change.
            string secondLineText = " " + LocalizationHelper.GetText(LocalizationStrings.MenuOptionsRestartLine2);
            string thirdLineText = " " + LocalizationHelper.GetText(LocalizationStrings.MenuOptionsRestartLine3);
            _resumeGameMenuEntry = new MenuEntry(screenManager.CurrentScreen, topLineText, true, FontColors.DarkRed);
            _resumeGameMenuEntry2 = new MenuEntry(screenManager.CurrentScreen, secondLineText, true, FontColors.DarkRed);
            _resumeGameMenuEntry3 = new MenuEntry(screenManager.CurrentScreen, thirdLineText, true, FontColors.DarkRed);

            // At 720p the three lines get fixed coordinates, with the second line furthest left
            // and the third furthest right. At other resolutions no position is forced here.
            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                _resumeGameMenuEntry.ForcedPosition = new Vector2(343, 239);
                _resumeGameMenuEntry2.ForcedPosition = new Vector2(276, 329);
                _resumeGameMenuEntry3.ForcedPosition = new Vector2(420, 424);
            }

            _resumeGameMenuEntry.Selected += OnCancel;
            _resumeGameMenuEntry2.Selected += OnCancel;
            _resumeGameMenuEntry3.Selected += OnCancel;

            MenuEntries.Add(_resumeGameMenuEntry);
            MenuEntries.Add(_resumeGameMenuEntry2);
            MenuEntries.Add(_resumeGameMenuEntry3);

            // The title offset is reset to zero and is raised to 45 only at 720p.
            MenuTitleChangePosition = new Vector2(0, 0);
            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                MenuTitleChangePosition.Y = 45;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Method updates language without restart.
        /// </summary>
        public override void UpdateLanguage()
        {
            string topLineText = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsRestartLine1);
            string secondLineText = " " + LocalizationHelper.GetText(LocalizationStrings.MenuOptionsRestartLine2);
            string thirdLineText = " " + LocalizationHelper.GetText(LocalizationStrings.MenuOptionsRestartLine3);
            _resumeGameMenuEntry.Text = topLineText;
            // Each new text can have a different width, so its X is recomputed against this screen
            // right after the text is set.
            _resumeGameMenuEntry.SetAutomaticPositionX(this);
            _resumeGameMenuEntry2.Text = secondLineText;
            _resumeGameMenuEntry2.SetAutomaticPositionX(this);
            _resumeGameMenuEntry3.Text = thirdLineText;
            _resumeGameMenuEntry3.SetAutomaticPositionX(this);
            MenuTitle = LocalizationHelper.GetText(LocalizationStrings.MenuOptionsAttention);
        }

        public override void HandleInput(InputState input)
        {
            base.HandleInput(input);
            // Runs after the base input handling; the second flag is true here but false on the
            // pause menu.
            ProcessSpeakerFacebookInstagram(input, true, true);
        }

        #endregion
    }
}
