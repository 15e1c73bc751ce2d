/*
 * Shows one level's preview with a Play entry, plus a Back entry on phones without physical keys.
 * The player steps to the previous or next playable level with the arrow keys, the gamepad's left
 * stick or d-pad, or touches near the screen edges. A step removes the last screen and adds a new
 * ChooseLevelMenuScreen for the neighbouring level id. The constructor stores in
 * ScreenManager.CurrentScreen which directions are open, and Update reads it to choose which
 * inputs to check. Previous keyboard, gamepad and touch states live on the ScreenManager, so press
 * detection carries across instances.
 */
using System.Linq;
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Screens.LoadingScreen;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace MideRo.Screens
{
    /// <summary>
    /// Lets the player browse the available levels and start the selected one.
    /// </summary>
    internal class ChooseLevelMenuScreen : MenuScreen
    {
        /// <summary>
        /// The manager given to the constructor, used there to read level data and to set the
        /// shared CurrentScreen and input states; the other methods use it alongside the inherited
        /// ScreenManager property.
        /// </summary>
        private readonly ScreenManager _screenManager;
        /// <summary>
        /// Sequence number of the shown level. ValidatePrevLevelId and ValidateNextLevelId move it
        /// step by step as a search cursor, so after a call it holds the last number they looked
        /// at, whether or not a level id was returned.
        /// </summary>
        private int _currentLevelSequenceNumber;
        /// <summary>
        /// Preview picture of the level, taken from its LevelData entry and drawn by Draw under the
        /// boundaries overlay.
        /// </summary>
        private readonly Texture2D _screenTexture;
        /// <summary>
        /// Top-left corner of the preview; fixed for each known resolution kind, or a fifth of the
        /// screen size for Other.
        /// </summary>
        private readonly Vector2 _screenTexPosition;
        /// <summary>
        /// Preview scale that Draw uses only for the Other resolution kind; a screen 1920 wide
        /// gives 1.
        /// </summary>
        private readonly float _scale;

        /// <summary>
        /// Edges of the touch panels when the resolution is r1080p or Other. The constructor sets
        /// all four to 0, so those panels only respond to touches on or beyond that edge with Y at
        /// least 0 and below 0.
        /// </summary>
        private readonly int _minX1080p;
        private readonly int _maxX1080p;
        private readonly int _minY1080p;
        private readonly int _maxY1080p;

        /// <summary>
        /// UpdateLanguage checks this for null before touching it.
        /// </summary>
        private MenuEntry _back;
        /// <summary>
        /// The entry that starts the level; it carries the level data that
        /// PlayGameMenuEntrySelected reads back from the sender.
        /// </summary>
        private MenuEntry _playLevelEntry;

        /// <summary>
        /// 480p layout: with a Back entry, Play moves up 17 pixels, from 407 to 390, so Back fits
        /// below it at 445.
        /// </summary>
        private Vector2 _playLevelEntryWithoutBackButtonPosition480p = new Vector2(352, 407);
        private Vector2 _playLevelEntryWithBackButtonPosition480p = new Vector2(352, 390);
        private Vector2 _backButtonPosition480p = new Vector2(352, 445);

        /// <summary>
        /// 720p layout: with Back present, Play rises from 651 to 606 and Back sits below it at
        /// 690.
        /// </summary>
        private Vector2 _playLevelEntryWithoutBackButtonPosition720p = new Vector2(563, 651);
        private Vector2 _playLevelEntryWithBackButtonPosition720p = new Vector2(563, 606);
        private Vector2 _backButtonPosition720p = new Vector2(563, 690);
        
        /// <summary>
        /// levelScreenId is the LevelId of the level to show; keyState is passed by Update when it
        /// replaces this screen with a neighbour.
        /// </summary>
        public ChooseLevelMenuScreen(ScreenManager screenManager, int levelScreenId, KeyboardState? keyState)
            : base(LocalizationHelper.GetText(LocalizationStrings.MenuChooseLevel))
        {
            _screenManager = screenManager;

            _minX1080p = 0;
            _maxX1080p = 0;
            _minY1080p = 0;
            _maxY1080p = 0;

            // Each LevelData item holds the level's metadata in Item2; the item whose metadata has
            // this LevelId supplies the title, the preview and the Play entry data.
            var currentLevelInfo = screenManager.LevelData.Find(e => e.Item2.LevelId == levelScreenId);
            // Replaces the generic title passed to the base constructor; UpdateLanguage later sets
            // the generic text again.
            MenuTitle = currentLevelInfo.Item2.LevelNameFull;
            _screenTexture = currentLevelInfo.Item2.ScreenTexture;

            // True on non-phones and on Android with physical keys. Only then is the Back entry
            // left out, and _back stays null.
            var games = !Settings.IsPhone || Settings.PhoneType == FennoLia.Phone.PhoneType.Android && Settings.PhoneHasPhysicalKeys;
            
            // Back is added first, so when it exists it comes before Play in MenuEntries.
            if (!games)
            {
                _back = new MenuEntry(Screens.ChooseLevelBoth, LocalizationHelper.GetText(LocalizationStrings.MenuBack), true);
                _back.Selected += OnCancel;
                MenuEntries.Add(_back);
            }

            // The Play entry is built from both parts of the level's LevelData item.
            _playLevelEntry = new MenuEntry(Screens.ChooseLevelBoth, LocalizationHelper.GetText(LocalizationStrings.MenuChooseLevelPlayLevel), currentLevelInfo.Item1, currentLevelInfo.Item2);
            _playLevelEntry.Selected += PlayGameMenuEntrySelected;
            
            if (!games)
            {
                // Only 480p and 720p get fixed positions; for 1080p and Other no ForcedPosition is
                // set, and UpdateMenuEntryLocations places the entries.
                if (Settings.ResolutionKind == ResolutionKinds.r480p)
                {
                    _playLevelEntry.ForcedPosition = _playLevelEntryWithBackButtonPosition480p;
                    _back.ForcedPosition = _backButtonPosition480p;
                }
                else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    _playLevelEntry.ForcedPosition = _playLevelEntryWithBackButtonPosition720p;
                    _back.ForcedPosition = _backButtonPosition720p;
                }
            }
            else
            {
                //tablets
                if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        _playLevelEntry.ForcedPosition = _playLevelEntryWithoutBackButtonPosition480p;
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        _playLevelEntry.ForcedPosition = _playLevelEntryWithoutBackButtonPosition720p;
                    }
                }
                //mobiles
                else
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        // Non-Android 720p uses its own spot, 568 by 610, not the shared 720p
                        // field.
                        _playLevelEntry.ForcedPosition = new Vector2(568, 610);
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        _playLevelEntry.ForcedPosition = _playLevelEntryWithoutBackButtonPosition480p;
                    }
                }
            }
            
            // Play is added last, after Back when Back exists.
            MenuEntries.Add(_playLevelEntry);

            // Navigation works on sequence numbers, so the level id is turned into its sequence
            // number through LevelManager.
            _currentLevelSequenceNumber = LevelManager.Instance.GetLevelMetadataForLevelId(levelScreenId).LevelSequenceNumber;

            // When a state is given, it becomes the shared previous keyboard state that the next
            // Update compares against, replacing whatever was stored before.
            if (keyState != null)
            {
                _screenManager.OldKeyboardState = keyState.Value;
            }

            // Highest sequence number among active levels; Max throws if no level is active.
            var maxLevelSequenceNumber = _screenManager.LevelData.Where(x => x.Item2.IsActive).Max(x => x.Item2.LevelSequenceNumber);
            // Counts active levels that are not cutscenes, which tells whether the first level has
            // any neighbour to step to.
            var numberActiveNonCutsceneLevels = _screenManager.LevelData.Where(x => x.Item2.IsActive && x.Item2.LevelKind != LevelKind.CutScene).Count();

            // CurrentScreen tells Update which directions to check. Sequence 1 with 5 playable
            // levels gives ChooseLevelRight, so only right works. Sequence 1 with one playable
            // level gives ChooseLevelSingle, and neither direction works. A number at or above the
            // highest active one gives ChooseLevelLeft. Anything else gives ChooseLevelBoth.
            if (_currentLevelSequenceNumber == 1 && numberActiveNonCutsceneLevels > 1)
            {
                _screenManager.CurrentScreen = Screens.ChooseLevelRight;
            }
            else if (_currentLevelSequenceNumber == 1 && numberActiveNonCutsceneLevels == 1)
            {
                _screenManager.CurrentScreen = Screens.ChooseLevelSingle;
            }
            else if (_currentLevelSequenceNumber >= maxLevelSequenceNumber)
            {
                _screenManager.CurrentScreen = Screens.ChooseLevelLeft;
            }
            else
            {
                _screenManager.CurrentScreen = Screens.ChooseLevelBoth;
            }

            // Fixed preview corners for the known resolution kinds; Draw pairs them with fixed
            // rectangle sizes.
            if (Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                _screenTexPosition = new Vector2(185, 105);
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                _screenTexPosition = new Vector2(258, 133);
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r1080p)
            {
                _screenTexPosition = new Vector2(385, 200);
            }
            else
            {
                // Other places the preview at a fifth of the screen and scales it from 1920
                // wide, e.g. 1280 wide gives 0.667. For the fixed kinds _scale stays 0,
                // but Draw only uses it for Other.
                _screenTexPosition = new Vector2(Settings.xRes / 5.0f, Settings.yRes / 5.0f);

                _scale = Settings.xRes / 1920.0f;
            }
        }

        /// <summary>
        /// Re-reads the entry texts in the current language and re-centres their X through
        /// SetAutomaticPositionX, since the width changes with the text. The title becomes the
        /// generic choose-level text, not the level name.
        /// </summary>
        public override void UpdateLanguage()
        {
            if (_back != null)
            {
                _back.Text = LocalizationHelper.GetText(LocalizationStrings.MenuBack);
                _back.SetAutomaticPositionX(this);
            }
            _playLevelEntry.Text = LocalizationHelper.GetText(LocalizationStrings.MenuChooseLevelPlayLevel);
            _playLevelEntry.SetAutomaticPositionX(this);
            MenuTitle = LocalizationHelper.GetText(LocalizationStrings.MenuChooseLevel);
        }

        /// <summary>
        /// The base class draws the menu first; the preview and its overlay follow in a batch of
        /// their own, so they land on top.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            _screenManager.SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);

            // Other uses the scale computed in the constructor. The fixed kinds stretch into a set
            // rectangle instead, 424x252 by default and 748x436 for r720p.
            if(Settings.ResolutionKind == ResolutionKinds.Other)
            {
                // Color.White * 0.9f scales all four channels, which draws the picture at 90
                // percent opacity.
                _screenManager.SpriteBatch.Draw(_screenTexture, _screenTexPosition, null, Color.White * 0.9f, 0, Vector2.Zero, _scale, SpriteEffects.None, 0);
                _screenManager.SpriteBatch.Draw(_screenManager.ChooseLevelBoundariesTexture, _screenTexPosition, null, Color.White * 0.9f, 0, Vector2.Zero, _scale, SpriteEffects.None, 0);
            }
            else
            {
                var size = new Point(424, 252);
                if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    size = new Point(748, 436);
                }

                // Both textures are stretched into the same rectangle whatever their own sizes,
                // and the boundaries texture is drawn second so it sits over the preview.
                _screenManager.SpriteBatch.Draw(_screenTexture, new Rectangle((int)_screenTexPosition.X, (int)_screenTexPosition.Y, size.X, size.Y), Color.White * 0.9f);
                _screenManager.SpriteBatch.Draw(_screenManager.ChooseLevelBoundariesTexture, new Rectangle((int)_screenTexPosition.X, (int)_screenTexPosition.Y, size.X, size.Y), Color.White * 0.9f);
            }

            _screenManager.SpriteBatch.End();
        }

        /// <summary>
        /// Entries without ForcedPosition are centred and stacked upward from 50 pixels above the
        /// bottom, sliding sideways during transitions. Example: TransitionPosition 0.5 gives an
        /// offset of 0.25, which shifts an entry 64 pixels left while transitioning on and 128
        /// pixels right otherwise.
        /// </summary>
        public override void UpdateMenuEntryLocations()
        {
            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            var transitionOffset = (float)System.Math.Pow(TransitionPosition, 2);

            // start near the bottom of the screen; each X value is generated per entry
            var position = new Vector2(0, Settings.yRes - 50f);

            // update each menu entry's location in turn
            for (var i = 0; i < MenuEntries.Count; i++)
            {
                var menuEntry = MenuEntries[i];

                // Forced entries take their set position with no transition movement, and the
                // continue also skips the Y step, so they take no room in the stack.
                if (menuEntry.ForcedPosition != null)
                {
                    menuEntry.Position = (Vector2)menuEntry.ForcedPosition;
                    continue;
                }

                // each entry is to be centered horizontally
                position.X = ScreenManager.GraphicsDevice.Viewport.Width / 2 - menuEntry.GetWidth(this) / 2;

                if (ScreenState == ScreenState.TransitionOn)
                {
                    position.X -= transitionOffset * 256;
                }
                else
                {
                    position.X += transitionOffset * 512;
                }

                // set the entry's position
                menuEntry.Position = position;

                // move up for the next entry the size of this entry
                position.Y -= menuEntry.GetHeight(this);
            }
        }

        /// <summary>
        /// sender is the Play entry, whose level data picks the level to load. Background logic is
        /// stopped first. The new GameplayScreen is kept in ScreenManager.GamePlayScreen, where
        /// GameOverScreen later finds it to remove it.
        /// </summary>
        void PlayGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            var menuEntry = (MenuEntry)sender;

            ScreenManager.BackgroundScreen.StopLogic();
            ScreenManager.GamePlayScreen = new GameplayScreen(_screenManager, menuEntry.LevelPath, menuEntry.LevelMetadata.LevelKind, false);

            LoadingScreen.LoadingScreen.Load(ScreenManager, true, e.PlayerIndex, ScreenManager.GamePlayScreen);
        }

        /// <summary>
        /// A move counts only on a fresh press: the key or button is down now but was up in the
        /// stored previous state, or a panel is touched now but was not on the last Update. The
        /// local profile is loaded on every Update, so the searches see the current bonus unlock.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            var profileInformationLocal = PersistedBetweenLevels.Instance.FileManager.LoadLocalProfileInformation();
            var keyboardState = Keyboard.GetState();
            var touchState = TouchPanel.GetState();
            var gamePadState = GamePad.GetState(PlayerIndex.One);

            var isLeftPanelTouched = IsLeftPanelTouched(touchState);
            var isRightPanelTouched = IsRightPanelTouched(touchState);
            
            if (_screenManager.CurrentScreen == Screens.ChooseLevelBoth || _screenManager.CurrentScreen == Screens.ChooseLevelRight)
            {
                if ((keyboardState.IsKeyDown(Keys.Right) && _screenManager.OldKeyboardState.IsKeyUp(Keys.Right)) ||
                    (isRightPanelTouched && !_screenManager.WasChooseLevelRightPanelTouched) ||
                    (gamePadState.IsButtonDown(Buttons.LeftThumbstickRight) && _screenManager.OldGamePadState.IsButtonUp(Buttons.LeftThumbstickRight))
                    || (gamePadState.IsButtonDown(Buttons.DPadRight) && _screenManager.OldGamePadState.IsButtonUp(Buttons.DPadRight))
                    )
                {
                    // -1 means no playable active level lies that way, and the screen stays as it
                    // is.
                    var nextLevelId = ValidateNextLevelId(profileInformationLocal);
                    if (nextLevelId != -1)
                    {
                        // This screen is swapped for a new instance for the found level, which
                        // recomputes CurrentScreen and its own layout.
                        ScreenManager.RemoveLastScreen();
                        ScreenManager.AddScreen(new ChooseLevelMenuScreen(ScreenManager, nextLevelId, _screenManager.OldKeyboardState), null);
                    }
                }
            }

            if (_screenManager.CurrentScreen == Screens.ChooseLevelBoth || _screenManager.CurrentScreen == Screens.ChooseLevelLeft)
            {
                if ((keyboardState.IsKeyDown(Keys.Left) && _screenManager.OldKeyboardState.IsKeyUp(Keys.Left)) ||
                    (isLeftPanelTouched && !_screenManager.WasChooseLevelLeftPanelTouched) ||
                    (gamePadState.IsButtonDown(Buttons.LeftThumbstickLeft) && _screenManager.OldGamePadState.IsButtonUp(Buttons.LeftThumbstickLeft))
                    || (gamePadState.IsButtonDown(Buttons.DPadLeft) && _screenManager.OldGamePadState.IsButtonUp(Buttons.DPadLeft))
                    )
                {
                    var prevLevelId = ValidatePrevLevelId(profileInformationLocal);
                    if (prevLevelId != -1)
                    {
                        ScreenManager.RemoveLastScreen();
                        ScreenManager.AddScreen(new ChooseLevelMenuScreen(ScreenManager, prevLevelId, _screenManager.OldKeyboardState), null);
                    }
                }
            }

            // The previous states are saved only after both checks, so each check compares the
            // current input with the last Update's input; saving them earlier would hide every new
            // press.
            _screenManager.OldKeyboardState = keyboardState;
            _screenManager.OldGamePadState = gamePadState;
            _screenManager.WasChooseLevelLeftPanelTouched = isLeftPanelTouched;
            _screenManager.WasChooseLevelRightPanelTouched = isRightPanelTouched;

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// Steps back to the nearest earlier sequence number that is neither a cutscene nor level
        /// id 8 while IsBonusLevelUnlocked is false, and returns that level's id. It returns -1 if
        /// the first step back has no metadata or the level found is not active. Example: from 4,
        /// with 3 a cutscene and 2 playable and active, it returns the id at 2.
        /// </summary>
        private int ValidatePrevLevelId(ProfileInformationLocal info)
        {
            _currentLevelSequenceNumber--;

            if (LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber) == null)
            {
                return -1;
            }

            while (LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber).LevelKind == LevelKind.CutScene ||
                LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber).LevelId == 8 && !info.IsBonusLevelUnlocked)
            {
                _currentLevelSequenceNumber--;
            }

            // A level that LevelManager knows but LevelData does not mark active ends the search
            // with -1 rather than being skipped.
            if (ScreenManager.LevelData.Where(x => x.Item2.IsActive).Any(x => x.Item2.LevelSequenceNumber == _currentLevelSequenceNumber) == false)
            {
                return -1;
            }
            else
            {
                return LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber).LevelId;
            }
        }

        /// <summary>
        /// Works like ValidatePrevLevelId going forward, with a null check inside the loop.
        /// Example: from 2, with 3 a cutscene and 4 active and playable, it returns the id at 4; if
        /// 4 has no metadata, it returns -1.
        /// </summary>
        private int ValidateNextLevelId(ProfileInformationLocal info)
        {
            // The loop stops at the first sequence number without metadata, and the search then
            // ends with -1.
            _currentLevelSequenceNumber++;
            while (LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber) != null &&
                (LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber( _currentLevelSequenceNumber).LevelKind == LevelKind.CutScene ||
                LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber).LevelId == 8 && !info.IsBonusLevelUnlocked))
            {
                _currentLevelSequenceNumber++;
            }

            if (LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber) == null)
            {
                return -1;
            }

            // An inactive level here also ends the search with -1.
            if (ScreenManager.LevelData.Where(x => x.Item2.IsActive).Any(x => x.Item2.LevelSequenceNumber == _currentLevelSequenceNumber) == false)
            {
                return -1;
            }
            else
            {
                return LevelManager.Instance.GetLevelMetadataForLevelSequenceNumber(_currentLevelSequenceNumber).LevelId;
            }
        }

        /// <summary>
        /// Touch positions are compared against fixed-layout coordinates, so on Android they are
        /// first mapped from the real resolution to the fixed one.
        /// </summary>
        private bool IsRightPanelTouched(TouchCollection touchState)
        {
            // Any touch that is pressed or moved counts, and the first one inside the right-edge
            // zone returns true. The zones are X at least 670 with Y from 85 up to but not
            // including 400 at 480p, and X at least 1060 with Y from 130 below 590 at 720p.
            foreach (var touch in touchState)
            {
                if (touch.State == TouchLocationState.Pressed || touch.State == TouchLocationState.Moved)
                {
                    var loc = touch.Position;
                    if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android) loc = loc.TransformRealResolutionToFixed();

                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        if (loc.X >= 670 && loc.Y >= 85 && loc.Y < 400)
                        {
                            return true;
                        }
                    }
                    if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        if (loc.X >= 1060 && loc.Y >= 130 && loc.Y < 590)
                        {
                            return true;
                        }
                    }
                    if (Settings.ResolutionKind == ResolutionKinds.r1080p || Settings.ResolutionKind == ResolutionKinds.Other)
                    {
                        if (loc.X >= _maxX1080p && loc.Y >= _minY1080p && loc.Y < _maxY1080p)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same as IsRightPanelTouched but for the left edge: X at most 128 at 480p and at most 200
        /// at 720p, with the same Y bands.
        /// </summary>
        private bool IsLeftPanelTouched(TouchCollection touchState)
        {
            foreach (var touch in touchState)
            {
                if (touch.State == TouchLocationState.Pressed || touch.State == TouchLocationState.Moved)
                {
                    var loc = touch.Position;
                    if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android) loc = loc.TransformRealResolutionToFixed();

                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        if (loc.X <= 128 && loc.Y >= 85 && loc.Y < 400)
                        {
                            return true;
                        }
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        if (loc.X <= 200 && loc.Y >= 130 && loc.Y < 590)
                        {
                            return true;
                        }
                    }
                    if (Settings.ResolutionKind == ResolutionKinds.r1080p || Settings.ResolutionKind == ResolutionKinds.Other)
                    {
                        if (loc.X <= _minX1080p && loc.Y >= _minY1080p && loc.Y < _maxY1080p)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
