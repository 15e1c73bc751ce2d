/*
 * Runs the credits roll. The constructor splits the localized credits text into lines and wraps
 * each one in a CreditsLine. Update scrolls them all and returns to the main menu once every line
 * is fully transparent, while any touch, key or gamepad button leaves early. On Android the screen
 * is kept awake while the credits run, and input that closes the screen releases it.
 */
using System.Collections.Generic;
using System.Linq;
using MideRo.Localization;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Screens.LoadingScreen;
using MideRo.Screens.Manager;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace MideRo.Screens.Credits
{
    class CreditsScreen : MenuScreen
    {
        private ScreenManager _screenManager;
        private List<CreditsLine> _creditsText;


        public CreditsScreen(ScreenManager screenManager)
            : base(string.Empty)
        {
            // HandleInput reacts only while the current screen stays Credits.
            screenManager.CurrentScreen = Screens.Credits;

            _screenManager = screenManager;

            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
            {
                PhoneHelpersLibrary.Instance.KeepScreenAwakeOn(_screenManager.GameStateManagementGame.AndroidActivity);
            }

            // Trim drops leading and trailing whitespace, and StringSplitOptions.None keeps blank
            // lines so they become empty rows in the roll.
            List<string> lines = LocalizationHelper.GetText(LocalizationStrings.MenuCreditsContent).Trim()
                                         .Split(new[] { "\n", System.Environment.NewLine },
                                                System.StringSplitOptions.None).ToList();

            _creditsText = new List<CreditsLine>();

            // Six empty rows push the first text line to row 6, so it starts 180 px lower, at y
            // 380.
            _creditsText.Add(new CreditsLine(string.Empty, 0));
            _creditsText.Add(new CreditsLine(string.Empty, 1));
            _creditsText.Add(new CreditsLine(string.Empty, 2));
            _creditsText.Add(new CreditsLine(string.Empty, 3));
            _creditsText.Add(new CreditsLine(string.Empty, 4));
            _creditsText.Add(new CreditsLine(string.Empty, 5));

            int counter = 6;
            foreach (string line in lines)
            {
                _creditsText.Add(new CreditsLine(line, counter));
                counter++;
            }
            PrepareLogoPosition();
        }

        public override void Draw(GameTime gameTime)
        {
            _screenManager.SpriteBatch.Begin();
            _screenManager.SpriteBatch.Draw(ScreenManager.LogoTexture, LogoPosition, null, Color.White, 0, Vector2.Zero, Scale, SpriteEffects.None, 0f);
            foreach (var item in _creditsText)
            {
                // AlphaColor scales the white font color, so a line at alpha 0 is drawn invisibly.
                _screenManager.SpriteBatch.DrawString(_screenManager.Font, item.Text, item.Position, FontColors.White * item.AlphaColor);
            }
            _screenManager.SpriteBatch.End();
        }

        public override void HandleInput(InputState input)
        {
            TouchCollection collection = TouchPanel.GetState();
            KeyboardState kbState = Keyboard.GetState();
            GamePadState gpState = GamePad.GetState(PlayerIndex.One);

            if (ScreenManager.CurrentScreen == Screens.Credits)
            {
                // Polls the devices directly rather than reading the passed InputState; any touch
                // point, pressed key or gamepad button counts.
                if (collection.Any() || kbState.GetPressedKeys().Any() || LibraryOthers.IsAnyGamePadButtonPressed(gpState, PlayerIndex.One))
                {
                    if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
                    {
                        // Releases the keep-awake flag set in the constructor before leaving.
                        PhoneHelpersLibrary.Instance.KeepScreenAwakeOff(_screenManager.GameStateManagementGame.AndroidActivity);
                    }
                    this.ExitScreen();
                    ScreenManager.CurrentScreen = Screens.MainMenu;
                    if (ScreenManager.MainMenuScreen != null)
                    {
                        ScreenManager.MainMenuScreen.ResetInputAllowed();
                    }
                }
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Converts milliseconds to seconds, the unit CreditsLine.Update expects for its speed
            // of 10 px per second.
            float timeDifference = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;

            foreach (var menuItem in _creditsText)
            {
                menuItem.Update(timeDifference);
            }

            // The empty padding rows count too, so the roll ends only when every row, blank or
            // not, has alpha 0.
            if (_creditsText.All(x => x.AlphaColor == 0))
            {
                this.ExitScreen();
                ScreenManager.CurrentScreen = Screens.MainMenu;
            }

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }
    }
}
