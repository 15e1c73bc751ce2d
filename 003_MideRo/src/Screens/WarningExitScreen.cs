#region File Description
//-----------------------------------------------------------------------------
// WarningExitScreen.cs
//
//-----------------------------------------------------------------------------
#endregion

#region Using Statements
using Microsoft.Xna.Framework;

using MideRo.Others;
using MideRo.Screens.Manager;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Localization;
#endregion

namespace MideRo.Screens
{
    /// <summary>
    /// The warning exit screen asks the player to confirm leaving the game.
    /// </summary>
    public class WarningExitScreen : MenuScreen 
    {
        #region Fields
        /// <summary>
        /// Kept from the constructor argument and used by the constructor, the back handler and
        /// Draw.
        /// </summary>
        private ScreenManager _screenManager;
        private Texture2D _warningBackground;

        private MenuEntry _confirmMenuEntry;
        private MenuEntry _backMenuEntry;

        /// <summary>
        /// Forced positions for the two entries, one set per supported resolution; both entries
        /// share one row, the confirm entry on the left.
        /// </summary>
        private Vector2 _confirmMenuEntryPostion480p = new Vector2(160, 207);
        private Vector2 _backMenuEntryPosition480p = new Vector2(480, 207);

        private Vector2 _continueMenuEntryPostion720p = new Vector2(380, 247);
        private Vector2 _backMenuEntryPosition720p = new Vector2(740, 247);
        #endregion

        #region Methods
        public WarningExitScreen(ScreenManager screenManager)
            : base(string.Empty)
        {
            _screenManager = screenManager;
            // The menu entries below take CurrentScreen as an argument, so it has to be updated
            // first.
            _screenManager.CurrentScreen = Screens.WarningExit;

            // Only the 480p background is loaded; the 720p branch of Draw scales it up by 1.1
            // instead.
            _warningBackground = screenManager.Content.Load<Texture2D>("Interface\\warningBackground_480p"); 
            
            _confirmMenuEntry = new MenuEntry(_screenManager.CurrentScreen, LocalizationHelper.GetText(LocalizationStrings.MenuYes), true, FontColors.DarkRed);
            _confirmMenuEntry.WholeRow = false;
            _confirmMenuEntry.Selected += continueMenuEntry_Selected;
            MenuEntries.Add(_confirmMenuEntry);
            
            _backMenuEntry = new MenuEntry(_screenManager.CurrentScreen, LocalizationHelper.GetText(LocalizationStrings.MenuNo), true, FontColors.DarkRed);  
            _backMenuEntry.Selected += backMenuEntry_Selected;
            _backMenuEntry.WholeRow = false;
            MenuEntries.Add(_backMenuEntry);

            // For resolutions other than 480p and 720p, no forced positions are set.
            SetTextPositions();
        }

        private void SetTextPositions()
        {
            if (Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                _confirmMenuEntry.ForcedPosition = _confirmMenuEntryPostion480p;
                _backMenuEntry.ForcedPosition = _backMenuEntryPosition480p;
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                _confirmMenuEntry.ForcedPosition = _continueMenuEntryPostion720p;
                _backMenuEntry.ForcedPosition = _backMenuEntryPosition720p;
            }
        }

        /// <summary>
        /// Removes the top screen and marks the main menu as current again.
        /// </summary>
        void backMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
        {
            _screenManager.RemoveLastScreen();
            _screenManager.CurrentScreen = Screens.MainMenu;
        }

        /// <summary>
        /// Confirming ends the game through the ScreenManager property inherited from GameScreen.
        /// </summary>
        void continueMenuEntry_Selected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.ExitGame();
        }

        /// <summary>
        /// Draws the background and the prompt in their own sprite batch and ends it before
        /// base.Draw, so the menu entries are drawn on top.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            _screenManager.SpriteBatch.Begin();

            string warningText = LocalizationHelper.GetText(LocalizationStrings.MenuExitSure);
            if (Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                _screenManager.SpriteBatch.Draw(_warningBackground, new Vector2(65, 77), Color.White);
                _screenManager.SpriteBatch.DrawString(_screenManager.Font, warningText, new Vector2(100, 105 + 5), FontColors.DarkRed);
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                // Same texture as at 480p, drawn at 1.1 times its size with no rotation or
                // effects.
                _screenManager.SpriteBatch.Draw(_warningBackground, new Vector2(280, 116), null, Color.White, 0f, Vector2.Zero, 1.1f, SpriteEffects.None, 0f);
                _screenManager.SpriteBatch.DrawString(_screenManager.Font, warningText, new Vector2(335, 150 + 5), FontColors.DarkRed);
            }

            _screenManager.SpriteBatch.End();

            base.Draw(gameTime);
        }
        #endregion
    }
}
