/*
 * Provides a base for menu screens that stacks their entries down the screen, turns touch releases
 * into entry selections and handles the back button by changing ScreenManager.CurrentScreen before
 * cancelling. Draw first calls UpdateMenuEntryLocations, so the positions that HandleInput tests
 * touches against are the ones from the most recent frame. The touch fields are shared by
 * HandleInput and ProcessSpeakerFacebookInstagram, so a touch one of them processed is the
 * "previous" touch the other sees. On the high-score confirmation screen, Draw also counts the
 * result figures up frame by frame and polls two background lookups for the best stored results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using FennoLia.Phone;
using MideRo.Phone;
using MideRo.Others;
using MideRo.Logics;
using MideRo.Localization;
using PlatformerServicesMono.Repository;
using MideRo.Screens.Manager;
using System.Threading.Tasks;

namespace MideRo.Screens
{
    /// <summary>
    /// Base class for screens that contain a menu of options. The user can
    /// move up and down to select an entry, or cancel to back out of the screen.
    /// </summary>
    public abstract class MenuScreen : GameScreen
    {
        #region Fields





        /// <summary>
        /// Index that Update and Draw compare against to pass isSelected to one entry; nothing in
        /// this class assigns it, so it keeps its default of 0.
        /// </summary>
        int _selectedEntry;
        string _menuTitle;
        List<MenuEntry> _menuEntries = new List<MenuEntry>();
        /// <summary>
        /// Running values shown on the high-score confirmation screen; each draw moves them toward
        /// the level's final figures and sets them equal to a figure once they reach it.
        /// </summary>
        int _pointsAnimatedIncrease;
        int _timeAnimatedIncrease;
        int _diamondsAnimatedIncrease;
        /// <summary>
        /// Offset added to the computed title position in Draw, in both the level-chooser and the
        /// default title branches.
        /// </summary>
        public Vector2 MenuTitleChangePosition = new Vector2(0, 0);
        /// <summary>
        /// Stays 1 except on 720p layouts, where it becomes yRes / 1080, e.g. 720 / 1080 = 0.667.
        /// </summary>
        private float _scale;
        /// <summary>
        /// Started on demand by Draw on Android while the high-score confirmation screen is shown,
        /// polled on each later draw, and set back to null on any other screen so the next visit
        /// queries again.
        /// </summary>
        private Task<List<int>> _bestPointResultsTask;
        private Task<List<long>> _bestTimeResultsTask;
        /// <summary>
        /// The last touch handled by HandleInput or ProcessSpeakerFacebookInstagram, kept across
        /// calls so a Released touch can check the state that came before it.
        /// </summary>
        private TouchLocation _oldTouch;
        private TouchLocation _currentTouch;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the title of the menu.
        /// </summary>
        public string MenuTitle
        {
            get { return _menuTitle; }
            set { _menuTitle = value; }
        }

        /// <summary>
        /// Gets the list of menu entries, so derived classes can add
        /// or change the menu contents.
        /// </summary>
        public IList<MenuEntry> MenuEntries
        {
            get { return _menuEntries; }
        }


        #endregion

        #region Initialization


        /// <summary>
        /// Constructor.
        /// </summary>
        public MenuScreen(string menuTitle)
        {
            // Both transitions take half a second, which sets how long the slide in
            // UpdateMenuEntryLocations and the title slide in Draw last.
            _menuTitle = menuTitle;
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            _scale = 1;
            // Only 720p changes the scale; every other resolution kind keeps 1.
            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                _scale = Settings.yRes / 1080f;
            }
        }


        #endregion

        #region Handle Input
        /// <summary>
        /// Handles taps on the Facebook, Instagram, Google sign-in and speaker icons at positions
        /// stored in PersistedBetweenLevels. A tap counts only when a Released touch's previous
        /// location was Pressed, so a press that moved before lifting does nothing. The icon checks
        /// are independent ifs, so overlapping icon areas would each react to the same tap.
        /// </summary>
        protected void ProcessSpeakerFacebookInstagram(InputState input, bool processSpeaker, bool processFacebook)
        {
            var ts = input.TouchState;

            var googleSignInOutPosition = PersistedBetweenLevels.Instance.GoogleSignInOutPosition;
            var facebookIconPosition = PersistedBetweenLevels.Instance.FacebookIconPosition;
            var speakerPosition = PersistedBetweenLevels.Instance.SpeakerPosition;
            var instagramIconPosition = PersistedBetweenLevels.Instance.InstagramIconPosition;


            // Each hit area starts at the icon's top-left position and is 100 by 100 pixels,
            // except the Google one, which is 82 pixels wide.
            var facebookRectangle = new Rectangle((int)facebookIconPosition.X, (int)facebookIconPosition.Y, 100, 100);
            var speakerRectangle = new Rectangle((int)speakerPosition.X, (int)speakerPosition.Y, 100, 100);
            var googleRectangle = new Rectangle((int)googleSignInOutPosition.X, (int)googleSignInOutPosition.Y, 82, 100);
            var instagramRectangle = new Rectangle((int)instagramIconPosition.X, (int)instagramIconPosition.Y, 100, 100);


            // The previous-touch field is only overwritten when at least one touch exists this
            // frame.
            if (ts.Any())
            {
                foreach (var touch in ts)
                {
                    // skip resolution transformation here because input browsing is separate and we want the real coordinates
                    switch (touch.State)
                    {
                        case TouchLocationState.Released:
                            _currentTouch = touch;
                            TouchLocation t;
                            // The previous location tells whether the finger went straight from
                            // Pressed to Released without a Moved state in between.
                            if (touch.TryGetPreviousLocation(out t))
                            {
                                if (t.State == TouchLocationState.Pressed)
                                {

                                    Point p = new Point((int)_currentTouch.Position.X, (int)_currentTouch.Position.Y);
                                    if (facebookRectangle.Contains(p))
                                    {
                                        // With no connection, the site is not opened; instead a
                                        // deadline five seconds from now is stored on
                                        // ScreenManager.
                                        if (PhoneHelpersLibrary.Instance.IsInternetAccess())
                                        {
                                            PhoneHelpersLibrary.Instance.OpenFacebookSite();

                                        }
                                        else
                                        {
                                            ScreenManager.NotifyNoInternetLeft = DateTime.Now.AddSeconds(5);
                                        }
                                    }
                                    if (instagramRectangle.Contains(p))
                                    {
                                        if (PhoneHelpersLibrary.Instance.IsInternetAccess())
                                        {
                                            PhoneHelpersLibrary.Instance.OpenInstagramSite();

                                        }
                                        else
                                        {
                                            ScreenManager.NotifyNoInternetLeft = DateTime.Now.AddSeconds(5);
                                        }
                                    }
                                    if (googleRectangle.Contains(p))
                                    {
                                        // The Google icon toggles: it signs in when signed out and
                                        // a connection exists, and otherwise signs out. Signing
                                        // out needs no connection check.
                                        if (PhoneAchievements.Instance.SignedOut)
                                        {
                                            if (PhoneHelpersLibrary.Instance.IsInternetAccess())
                                            {
                                                PhoneAchievements.Instance.SignIn();
                                            }
                                            else
                                            {
                                                ScreenManager.NotifyNoInternetRight = DateTime.Now.AddSeconds(5);
                                            }
                                        }
                                        else
                                        {
                                            PhoneAchievements.Instance.SignOut();
                                        }

                                    }

                                    if (speakerRectangle.Contains(p))
                                    {
                                        // The speaker icon flips the global sound setting with
                                        // each tap.
                                        Settings.IsSoundEnabled = !Settings.IsSoundEnabled;
                                    }
                                }
                            }



                            break;
                    }
                }
                // _currentTouch is only assigned on Released touches here, so if no touch was
                // released this frame, this copies whatever touch the last assignment left, which
                // may have come from HandleInput.
                _oldTouch = _currentTouch;
            }

        }

        /// <summary>
        /// Builds the rectangle a touch must land in to select an entry. A whole-row entry spans
        /// the full viewport width. Any other entry gets a box that starts 10 pixels left of and
        /// above its position. For example, an entry at (300, 175) that is 200 wide and 60 high
        /// gives (290, 165, 210, 60); the height is not padded, so the box's bottom edge sits 10
        /// pixels above the entry's.
        /// </summary>
        protected virtual Rectangle GetMenuEntryHitBounds(MenuEntry entry)
        {

            if (entry.WholeRow)
            {
                return new Rectangle(
                     0,
                     (int)entry.Position.Y - 10,
                     ScreenManager.GraphicsDevice.Viewport.Width,
                     entry.GetHeight(this));
            }
            return new Rectangle(
                 (int)entry.Position.X - 10,
                (int)entry.Position.Y - 10,
                entry.GetWidth(this) + 10,
                entry.GetHeight(this));

        }

        /// <summary>
        /// Responds to user input, changing the selected entry and accepting
        /// or cancelling the menu. touch here!!
        /// </summary>
        public override void HandleInput(InputState input)
        {
            // The flag is set when the back button sends a sub-screen to the main menu, so the
            // main-menu check below still cancels instead of opening the exit warning.
            bool isTransitionToShowChooseScreen = false;
            bool doCancelAndReturn = false;
            PlayerIndex player;
            // Traced cases: from Pause, the screen becomes Game and the menu is cancelled. From a
            // level chooser, Options or StartNewGame, the screen becomes MainMenu and the menu is
            // cancelled. On MainMenu, the exit warning is pushed. On HighScoresConfirmation,
            // nothing happens. On any other screen, the menu is cancelled.
            if (input.IsNewButtonPress(Buttons.Back, ControllingPlayer, out player))
            {
                if (ScreenManager.CurrentScreen == Screens.PauseScreen)
                {
                    ScreenManager.CurrentScreen = Screens.Game;
                }
                else if (ScreenManager.CurrentScreen == Screens.ChooseLevelBoth || ScreenManager.CurrentScreen == Screens.ChooseLevelLeft || ScreenManager.CurrentScreen == Screens.ChooseLevelRight || ScreenManager.CurrentScreen == Screens.ChooseLevelSingle || ScreenManager.CurrentScreen == Screens.Options)
                {
                    ScreenManager.CurrentScreen = Screens.MainMenu;
                    isTransitionToShowChooseScreen = true;
                }
                else if (ScreenManager.CurrentScreen == Screens.StartNewGameScreen)
                {
                    ScreenManager.CurrentScreen = Screens.MainMenu;
                    isTransitionToShowChooseScreen = true;
                }
                // This is tested after the reassignments above, so a screen switched from Pause to
                // Game is cancelled as well.
                if (((ScreenManager.CurrentScreen != Screens.MainMenu && ScreenManager.CurrentScreen != Screens.HighScoresConfirmation) || isTransitionToShowChooseScreen))
                {
                    OnCancel(player);
                    doCancelAndReturn = true;
                }


                // doCancelAndReturn keeps the exit warning from opening when OnCancel has just
                // turned a WarningExit screen into MainMenu. Touch handling below still runs in
                // the same call.
                if (ScreenManager.CurrentScreen == Screens.MainMenu && !doCancelAndReturn)
                {

                    ScreenManager.AddScreen(new WarningExitScreen(ScreenManager), PlayerIndex.One);
                }

            }

            var ts = input.TouchState;

            foreach (var touch in ts)
            {
                _currentTouch = touch;
                var p = new Point((int)_currentTouch.Position.X, (int)_currentTouch.Position.Y);
                // On Android, main-menu touches outside the horizontal band accepted by
                // ValidatePosition are skipped. All remaining touches are converted from device
                // pixels to the fixed layout resolution before hit-testing.
                if (Settings.PhoneType == PhoneType.Android)
                {
                    if (this is MainMenuScreen && !ValidatePosition(touch.Position.X, Settings.xDeviceRes))
                    {
                        continue;
                    }
                    p = LibraryOthers.TransformRealResolutionToFixed(p);
                }

                switch (touch.State)
                {
    
                        // A release selects an entry only if the touch processed before it was
                        // Pressed or Moved, so a drag that ends on an entry also selects it.
                        case TouchLocationState.Released:
                        // mouse button lifted
              
                        if (_oldTouch.State == TouchLocationState.Moved || _oldTouch.State == TouchLocationState.Pressed)
                        {
                            // determine entered menu item

                            for (int i = 0;
                                i < _menuEntries.Count;
                                i++)
                            {
                                var entry = _menuEntries[i];
                                // Every entry whose hit box contains the point is selected, so
                                // overlapping boxes can fire more than one entry per release. The
                                // player index is always One, whichever player touched.
                                if (GetMenuEntryHitBounds(entry).Contains(p))
                                {
                                    OnSelectEntry(i, PlayerIndex.One);

                                }
                            }
                        }
                        break;

                }
                // Updated for every touch, including Pressed and Moved ones, so the next Released
                // touch sees the state just before it.
                _oldTouch = _currentTouch;
            }
        }

        /// <summary>
        /// Returns true only when the x coordinate lies strictly inside a band that excludes a
        /// margin at each side, scaled from a 1280-wide layout to the device width. Windows Phone
        /// and PC always pass.
        /// </summary>
        protected bool ValidatePosition(float xTouchPos, int xDeviceRes)
        {
            if (Settings.PhoneType == PhoneType.WindowsPhone_Pc)
            {
                return true;
            }

            double unwantedMargin = 0;

            // Screens other than Options and MainMenu keep a margin of 0, which accepts every x
            // above 0 and below the device width.
            if (this is OptionsMenuScreen)
            {
                unwantedMargin = 240;
            }
            if (this is MainMenuScreen)
            {
                unwantedMargin = 400;
            }


            // Example: on the main menu with a device width of 1920, unwanted = 400 / 1280 × 1920
            // = 600 and topAllowed = 880 / 1280 × 1920 = 1320, so touches from 601 to 1319 pass.
            double unwanted = (unwantedMargin / 1280d) * xDeviceRes;
            double topAllowed = ((1280d - unwantedMargin) / 1280d) * xDeviceRes;

            if (xTouchPos > unwanted && xTouchPos < topAllowed)

            {
                return true;
            }

            return false;


        }

        /// <summary>
        /// Handler for when the user has chosen a menu entry.
        /// </summary>
        protected virtual void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            // Does nothing when the menu has no entries; otherwise it forwards to the entry's own
            // selection handler.
            if (_menuEntries.Any())
            {
                _menuEntries[entryIndex].OnSelectEntry(playerIndex);
            }

        }
        /// <summary>
        /// Handler for when the user has cancelled the menu.
        /// </summary>
        protected virtual void OnCancel(PlayerIndex playerIndex)
        {
            // Leaving the exit warning returns the state to MainMenu before this screen is
            // removed.
            if (ScreenManager.CurrentScreen == Screens.WarningExit)
            {
                ScreenManager.CurrentScreen = Screens.MainMenu;
            }
            ExitScreen();
        }

        /// <summary>
        /// Helper overload makes it easy to use OnCancel as a MenuEntry event handler.
        /// </summary>
        protected void OnCancel(object sender, PlayerIndexEventArgs e)
        {
            // The main menu is not exited from here. For other screens, the checks below read
            // CurrentScreen after OnCancel, which may already have changed it from WarningExit to
            // MainMenu.
            if (ScreenManager.CurrentScreen != Screens.MainMenu)
            {
                OnCancel(e.PlayerIndex);
            }
            if (ScreenManager.CurrentScreen == Screens.PauseScreen)
            {
                ScreenManager.CurrentScreen = Screens.Game;
                // Returning from Pause restarts the current level's timer along with switching
                // back to Game.
                ScreenManager.CurrentLevel.Timer.Start();
            }
            else if (ScreenManager.CurrentScreen == Screens.ChooseLevelBoth || ScreenManager.CurrentScreen == Screens.ChooseLevelLeft || ScreenManager.CurrentScreen == Screens.ChooseLevelRight || ScreenManager.CurrentScreen == Screens.ChooseLevelSingle
                || ScreenManager.CurrentScreen == Screens.Options || ScreenManager.CurrentScreen == Screens.OptionsRestart || ScreenManager.CurrentScreen == Screens.Promotional || ScreenManager.CurrentScreen == Screens.WarningProfileExists || ScreenManager.CurrentScreen == Screens.WarningExit)
            {
                ScreenManager.CurrentScreen = Screens.MainMenu;
            }
            else if (ScreenManager.CurrentScreen == Screens.MainMenu && Settings.PhoneType == PhoneType.Android && !Settings.PhoneHasPhysicalKeys)
            {
                ScreenManager.AddScreen(new WarningExitScreen(ScreenManager), PlayerIndex.One);

            }





        }


        #endregion

        #region Update and Draw


        /// <summary>
        /// Updates the locations of the menu entries, spinning them into place.
        /// </summary>
        public virtual void UpdateMenuEntryLocations()
        {

            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // Entries stack downward from y = 175; each non-forced entry advances y by its own
            // height.
            Vector2 position = new Vector2(0f, 175f);

            for (int i = 0; i < _menuEntries.Count; i++)
            {
                // each entry is to be centered horizontally
                MenuEntry menuEntry = _menuEntries[i];
                // An entry with a forced position is placed there and does not push later entries
                // down.
                if (menuEntry.ForcedPosition != null)
                {
                    menuEntry.Position = (Vector2)menuEntry.ForcedPosition;
                    continue;
                }
                // The centering uses integer division, so a 1280-wide viewport and a 301-wide
                // entry give 640 - 150 = 490.
                position.X = ScreenManager.GraphicsDevice.Viewport.Width / 2 - menuEntry.GetWidth(this) / 2;

                // With TransitionPosition 0.5 the offset is 0.25, so entries sit 64 pixels left
                // while transitioning on and 128 pixels right otherwise; the squared curve shrinks
                // the shift quickly near the end.
                if (ScreenState == ScreenState.TransitionOn)
                    position.X -= transitionOffset * 256;
                else
                    position.X += transitionOffset * 512;

                // set the entry's position
                menuEntry.Position = position;

                // move down for the next entry the size of this entry
                position.Y += menuEntry.GetHeight(this);
            }
        }

        /// <summary>
        /// Updates the menu.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {

            // The base update runs first, so IsActive and the transition values are current before
            // the entries update.
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Update each nested MenuEntry object.
            for (int i = 0; i < _menuEntries.Count; i++)
            {
                // An entry is marked selected only while this screen is active.
                bool isSelected = IsActive && (i == _selectedEntry);

                _menuEntries[i].Update(this, isSelected, gameTime);
            }
        }

        /// <summary>
        /// Draws the menu.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // make sure our entries are in the right place before we draw them
            UpdateMenuEntryLocations();

            // Positions were recomputed just above, so drawing and the next input pass use the
            // same layout.
            GraphicsDevice graphics = ScreenManager.GraphicsDevice;
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.Font;

            // Everything in this method goes through one batch opened with default settings, which
            // draws in call order. This means the 0.7-alpha chooser textures drawn after the
            // entries and title cover them.
            spriteBatch.Begin();

            // Draw each menu entry in turn.
            for (int i = 0; i < _menuEntries.Count; i++)
            {
                MenuEntry menuEntry = _menuEntries[i];

                bool isSelected = IsActive && (i == _selectedEntry);

                menuEntry.Draw(this, isSelected, gameTime);
            }

            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // Draw the menu title centered on the screen
            Vector2 titlePosition = new Vector2(graphics.Viewport.Width / 2, 80);
            // The origin is half of the title's size measured with ScreenManager.Font, which
            // centers the title on its position; this font is used for the origin in both drawing
            // branches below.
            Vector2 titleOrigin = font.MeasureString(_menuTitle) / 2;
            Color titleColor;
            // The title is orange on the high-score confirmation and pause screens, white on game
            // over and blue elsewhere, each faded by the transition alpha.
            if (ScreenManager.CurrentScreen == Screens.HighScoresConfirmation || ScreenManager.CurrentScreen == Screens.PauseScreen)
            {
                titleColor = FontColors.Orange * TransitionAlpha;
            }
            else if (ScreenManager.CurrentScreen == Screens.GameOverScreen)
            {
                titleColor = FontColors.White * TransitionAlpha;
            }
            else
            {
                titleColor = FontColors.Blue * TransitionAlpha;
            }





            // The scale is 1.25, rising to 1.875 at 720p; game over overrides either value with 2.
            float titleScale = 1.25f;
            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                titleScale *= 1.5f;
            }

            if (ScreenManager.CurrentScreen == Screens.GameOverScreen)
            {
                titleScale = 2;
            }

            // The title rises with the transition curve, up to 100 pixels, e.g. from y = 80 to y =
            // -20 at full offset.
            titlePosition.Y -= transitionOffset * 100;

            if (ScreenManager.CurrentScreen == Screens.ChooseLevelBoth || ScreenManager.CurrentScreen == Screens.ChooseLevelLeft || ScreenManager.CurrentScreen == Screens.ChooseLevelRight || ScreenManager.CurrentScreen == Screens.ChooseLevelSingle)
            {
                // Level-chooser titles use the level-name font and are lifted a further 20 pixels.
                Vector2 fix = MenuTitleChangePosition + new Vector2(0, -20);

                spriteBatch.DrawString(ScreenManager.LevelNameFont, _menuTitle, titlePosition + fix, titleColor, 0,
                    titleOrigin, titleScale, SpriteEffects.None, 0);
            }
            else
            {



                if (Settings.PhoneType == PhoneType.Android)
                {

                    // On Android at 480p, the Options title moves down 15 pixels.
                    if (ScreenManager.CurrentScreen == Screens.Options && Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        if (ScreenManager.CurrentScreen == Screens.Options)
                        {
                            titlePosition.Y += 15;
                        }
                        else if (ScreenManager.CurrentScreen == Screens.HighScoresConfirmation)
                        {
                            titlePosition.Y += 5;
                        }

                    }
                }

                spriteBatch.DrawString(font, _menuTitle, titlePosition + MenuTitleChangePosition, titleColor, 0,
                    titleOrigin, titleScale, SpriteEffects.None, 0);
            }

            // Clearing the lookups whenever another screen is drawn means a later visit to the
            // high-score screen starts fresh queries.
            if (ScreenManager.CurrentScreen != Screens.HighScoresConfirmation)
            {
                _bestPointResultsTask = null;
                _bestTimeResultsTask = null;
            }

            if (ScreenManager.CurrentScreen == Screens.ChooseLevelBoth)
            {
                spriteBatch.Draw(ScreenManager.ChooseLevelBothTexture, new Rectangle(0, 0, Settings.xRes, Settings.yRes), Color.White * 0.7f);
            }
            else if (ScreenManager.CurrentScreen == Screens.ChooseLevelLeft)
            {
                spriteBatch.Draw(ScreenManager.ChooseLevelLeftTexture, new Rectangle(0, 0, Settings.xRes, Settings.yRes), Color.White * 0.7f);

            }
            else if (ScreenManager.CurrentScreen == Screens.ChooseLevelRight)
            {
                spriteBatch.Draw(ScreenManager.ChooseLevelRightTexture, new Rectangle(0, 0, Settings.xRes, Settings.yRes), Color.White * 0.7f);
            }
            else if (ScreenManager.CurrentScreen == Screens.HighScoresConfirmation)
            {
                // diamonds, time, points
                if (_diamondsAnimatedIncrease < ScreenManager.Player.DiamondCount)
                {
                    _diamondsAnimatedIncrease++;
                }
                else
                {
                    _diamondsAnimatedIncrease = ScreenManager.Player.DiamondCount;
                }

                // At 720p, the result rows move 61 pixels down instead of 11 and are drawn 1.4
                // times larger.
                int yOtherOffset = 11;
                if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    yOtherOffset = 61;
                }

                float other = 1;
                if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    other = 1.4f;
                }

                // The three result rows sit 10%, 20% and 30% of the screen height below the top of
                // the high-score rectangle, indented 10% of the screen width from its left edge.
                spriteBatch.DrawString(font, LocalizationHelper.GetText(LocalizationStrings.HighScoreDiamonds) + " " + _diamondsAnimatedIncrease + "/" + ScreenManager.CurrentLevel.MaxPointsPossible, new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes), ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset), FontColors.DarkRed, 0, Vector2.Zero, other, SpriteEffects.None, 0);
                // The step per draw grows with the total time. For 90 seconds, timeMul = 90000 /
                // 60000 = 1.5 and the step is 448 ms, so the count reaches 90000 after about 201
                // draws. The last step can overshoot, and the next draw sets the count to the
                // exact time.
                float timeMul = (int)ScreenManager.CurrentLevel.EndLevel.Time.TotalMilliseconds / 60000.0f;
                if (_timeAnimatedIncrease < ScreenManager.CurrentLevel.EndLevel.Time.TotalMilliseconds)
                {
                    _timeAnimatedIncrease += (int)(299 * timeMul);
                }
                else
                {
                    _timeAnimatedIncrease = (int)ScreenManager.CurrentLevel.EndLevel.Time.TotalMilliseconds;
                }
                spriteBatch.DrawString(font, LocalizationHelper.GetText(LocalizationStrings.HighScoreTime) + " " + LibraryOthers.PrepareTime(_timeAnimatedIncrease), new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes), ScreenManager.HighScoresRectangle.Top + (int)(0.2 * Settings.yRes) + yOtherOffset), FontColors.DarkRed, 0, Vector2.Zero, other, SpriteEffects.None, 0);

                // For 8000 points, pointsMul = 2 and the step is 42 per draw; Math.Max keeps the
                // step at least 1 for small scores, so the count always advances.
                float pointsMul = ScreenManager.CurrentLevel.EndLevel.Points / 4000.0f;
                if (_pointsAnimatedIncrease < ScreenManager.CurrentLevel.EndLevel.Points)
                {
                    _pointsAnimatedIncrease += Math.Max(1, (int)(21 * pointsMul));

                }
                else
                {
                    _pointsAnimatedIncrease = ScreenManager.CurrentLevel.EndLevel.Points;
                }
                spriteBatch.DrawString(font, LocalizationHelper.GetText(LocalizationStrings.HighScorePoints) + " " + _pointsAnimatedIncrease, new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes), ScreenManager.HighScoresRectangle.Top + (int)(0.3 * Settings.yRes) + yOtherOffset), FontColors.DarkRed, 0, Vector2.Zero, other, SpriteEffects.None, 0);

                if (Settings.PhoneType == PhoneType.Android)
                {
                    // The lookups are started once per visit and then polled on each draw;
                    // creating a new task every frame would fire a query on every frame.
                    // The repository fetches its key when first made, which blocks and throws when offline:
                    // on a pool task that failure faults the lookup instead of the draw.
                    if (_bestPointResultsTask == null)
                    {
                        _bestPointResultsTask = Task.Run(() => EndLevelStatsRepository.Instance.GetTopResultsByPoints(3,
                            ScreenManager.CurrentLevel.Metadata.LevelId));
                    }
                    if (_bestTimeResultsTask == null)
                    {
                        _bestTimeResultsTask = Task.Run(() => EndLevelStatsRepository.Instance.GetTopResultsByTime(3,
                            ScreenManager.CurrentLevel.Metadata.LevelId));
                    }

                    // The best-results panel is drawn only when both lookups ran to completion and
                    // the points list is non-empty; a faulted or pending lookup leaves the panel
                    // out, since its Result is never read.
                    if (_bestPointResultsTask.IsCompleted && _bestPointResultsTask.Status == TaskStatus.RanToCompletion
                        && _bestPointResultsTask.Result.Any() && _bestTimeResultsTask.IsCompleted && _bestTimeResultsTask.Status == TaskStatus.RanToCompletion)
                    {
                        // At 480p the panel starts 250 pixels right of the first column with
                        // 32-pixel rows, instead of 400 and 40. The time column is 200 pixels
                        // right of the points column.
                        int xOffset = 400;
                        int yAdd = 40;
                        int timeOffset = 200;
                        if (Settings.ResolutionKind == ResolutionKinds.r480p)
                        {
                            xOffset = 250;
                            yAdd = 32;
                        }

                        //top results
                        spriteBatch.DrawString(font, LocalizationHelper.GetText(LocalizationStrings.HighScoreBestResults),
                            new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset,
                                ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset),
                            FontColors.DarkRed, 0, Vector2.Zero, other, SpriteEffects.None, 0);

                        //top results points/time
                        spriteBatch.DrawString(font, LocalizationHelper.GetText(LocalizationStrings.HighScorePoints),
                            new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset,
                                ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);
                        // The header sits one row down from the title line, and result n is drawn
                        // n + 1 rows down.
                        spriteBatch.DrawString(font, LocalizationHelper.GetText(LocalizationStrings.HighScoreTime),
                          new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset + timeOffset,
                              ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);

                        //first result
                        spriteBatch.DrawString(font, _bestPointResultsTask.Result[0].ToString(),
                            new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset,
                                ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd * 2), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);

                        spriteBatch.DrawString(font,
                            LibraryOthers.PrepareTime(_bestTimeResultsTask.Result[0]),
                            new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset + timeOffset,
                                ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd * 2), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);

                        //second result
                        if (_bestPointResultsTask.Result.Count > 1)
                        {
                            spriteBatch.DrawString(font, _bestPointResultsTask.Result[1].ToString(),
                            new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset,
                                ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd * 3), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);
                        }

                        if (_bestTimeResultsTask.Result.Count > 1)
                        {
                            spriteBatch.DrawString(font,
                       LibraryOthers.PrepareTime(_bestTimeResultsTask.Result[1]),
                       new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset + timeOffset,
                           ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd * 3), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);
                        }

                        //third result
                        if (_bestPointResultsTask.Result.Count > 2)
                        {
                            spriteBatch.DrawString(font, _bestPointResultsTask.Result[2].ToString(),
                            new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset,
                                ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd * 4), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);
                        }
                        if (_bestTimeResultsTask.Result.Count > 2)
                        {
                            spriteBatch.DrawString(font,
                       LibraryOthers.PrepareTime(_bestTimeResultsTask.Result[2]),
                       new Vector2(ScreenManager.HighScoresRectangle.Left + (int)(0.1 * Settings.xRes) + xOffset + timeOffset,
                           ScreenManager.HighScoresRectangle.Top + (int)(0.1 * Settings.yRes) + yOtherOffset + yAdd * 4), FontColors.DarkRed, 0, Vector2.Zero, other * 0.75f, SpriteEffects.None, 0);
                        }
                    }
                }
            }


            // Ends the batch opened at the top of Draw, which submits all the queued entries,
            // title, backgrounds and results.
            spriteBatch.End();
        }

        /// <summary>
        /// Replaces the list with a new one that has no null entries. A list obtained earlier
        /// through MenuEntries still refers to the old list, nulls included.
        /// </summary>
        public void CleanNullMenuEntries()
        {
            _menuEntries = this._menuEntries.Where(x => x != null).ToList();
        }
        #endregion
    }
}
