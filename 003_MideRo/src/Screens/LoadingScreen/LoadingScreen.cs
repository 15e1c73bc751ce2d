/*
 * Shows a loading screen between sets of screens. Load picks a tip screen, exits every current
 * screen and adds a LoadingScreen. DrawOverlay sets a flag once this screen is active and alone;
 * the next Update then removes it and adds the target screens. For slow loads, a background task
 * redraws the loading animation about every 33 ms while those screens are added on the update
 * thread, then is signalled to stop and awaited. Draw renders at game resolution into an offscreen
 * target and stretches it to the device resolution.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Screens.Manager;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Screens.LoadingScreen
{
    /// <summary>
    /// Describes one loading tip screen: an image, optional tip text lines, and its LoadingScreens
    /// kind, which decides whether DrawOverlay adds control labels.
    /// </summary>
    public class LoadingScreenMetadata
    {
        public Texture2D LoadingScreenTexture;
        public List<string> LinesOfText;
        public LoadingScreens Screen;
    }

    public class LoadingScreen : GameScreen
    {
        /// <summary>
        /// Created only for slow loads; Update treats null as a fast load with no background
        /// redraw.
        /// </summary>
        private Task _backgroundThread;
        /// <summary>
        /// Signalled once by Update to end the worker loop.
        /// </summary>
        private EventWaitHandle _backgroundThreadExit;
        private bool _loadingIsSlow;
        /// <summary>
        /// Set from DrawOverlay when this is the only screen and it is Active; Update waits for it
        /// before swapping screens.
        /// </summary>
        private bool _otherScreensAreGone;
        private GameScreen[] _screensToLoad;
        /// <summary>
        /// Game time at the swap, used by GetGameTime as the base for the worker's synthesized
        /// times.
        /// </summary>
        private GameTime _loadStartTime;

        // letter spacing
        private const int LetterSeparation = 32;

        /// <summary>
        /// Replaced in the constructor with the localized loading text; each character is drawn
        /// separately.
        /// </summary>
        char[] _letters = new char[] { 'L', 'o', 'a', 'd', 'i', 'n', 'g', '.', '.', '.' };

        /// <summary>
        /// Static and set by Load before the instance is created, so the most recent Load decides
        /// what every instance draws.
        /// </summary>
        private static LoadingScreenMetadata _loadingScreenMetadata;
        private static string _loadingTipLineOne;
        private static string _loadingTipLineTwo;
        private SpriteFont _spriteFont;

        /// <summary>
        /// Reached only through Load. The render target uses the game resolution, not the device
        /// resolution, and the event starts unsignalled so the worker loops until Update sets it.
        /// </summary>
        private LoadingScreen(ScreenManager screenManager, bool loadingIsSlow, GameScreen[] screensToLoad)
        {
            _loadingIsSlow = loadingIsSlow;
            _screensToLoad = screensToLoad;
            _spriteFont = screenManager.LoadingScreenFont;
            _letters = LocalizationHelper.GetText(LocalizationStrings.MenuLoading).ToCharArray();
            _overlayRenderTarget = new RenderTarget2D(screenManager.GraphicsDevice, Settings.xRes, Settings.yRes);
            TransitionOnTime = TimeSpan.FromSeconds(0.5);

            if(loadingIsSlow)
            {
                _backgroundThread = new Task(BackgroundWorkerThread);
                _backgroundThreadExit = new ManualResetEvent(false);
            }
        }

        public static void Load(ScreenManager screenManager, bool loadingIsSlow, PlayerIndex? controllingPlayer, params GameScreen[] screensToLoad)
        {
            _loadingScreenMetadata = PersistedBetweenLevels.Instance.LoadingTipScreens.GetLoadingScreen();
            // With tip text present, entries 0 and 1 are both read, so the list needs at least two
            // items; null or empty entries become empty strings.
            if(_loadingScreenMetadata.LinesOfText != null)
            {
                _loadingTipLineOne = String.IsNullOrEmpty(_loadingScreenMetadata.LinesOfText[0])
                                         ? String.Empty
                                         : _loadingScreenMetadata.LinesOfText[0];
                _loadingTipLineTwo = String.IsNullOrEmpty(_loadingScreenMetadata.LinesOfText[1])
                                         ? String.Empty
                                         : _loadingScreenMetadata.LinesOfText[1];
                // A single tip line moves to the lower slot; e.g. ["Jump", ""] yields an empty
                // line one and "Jump" as line two.
                if (_loadingTipLineTwo.Length == 0)
                {
                    _loadingTipLineTwo = _loadingTipLineOne;
                    _loadingTipLineOne = String.Empty;
                }
            }
            else
            {
                _loadingTipLineOne = String.Empty;
                _loadingTipLineTwo = String.Empty;
            }

            // Every screen currently held is asked to exit; the loading screen then waits in
            // DrawOverlay until they are gone.
            screenManager.IsLoading = true;
            foreach (GameScreen screen in screenManager.GetScreens())
            {
                screen.ExitScreen();
            }

            LoadingScreen loadingScreen = new LoadingScreen(screenManager, loadingIsSlow, screensToLoad);
            screenManager.ResetLoadState();
            screenManager.AddScreen(loadingScreen, controllingPlayer);
        }

        public override void UnloadContent()
        {
            // Frees the offscreen target created in the constructor.
            _overlayRenderTarget.Dispose();
            base.UnloadContent();
        }


        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // The base update runs first so that ScreenState and TransitionAlpha are current.
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (_otherScreensAreGone)
            {
                if (_backgroundThread != null)
                {
                    // The start time is stored before Start, since the worker reads it in
                    // GetGameTime.
                    _loadStartTime = gameTime;
                    _backgroundThread.Start();
                }

                // The loading screen removes itself before adding the targets; null entries in the
                // params array are skipped.
                ScreenManager.RemoveScreen(this);

                foreach (GameScreen screen in _screensToLoad)
                {
                    if (screen != null)
                    {
                        ScreenManager.AddScreen(screen, ControllingPlayer);
                    }
                }

                if (_backgroundThread != null)
                {
                    // Set ends the worker loop, and Wait blocks until its last draw returns, so no
                    // redraw overlaps what follows.
                    _backgroundThreadExit.Set();
                    _backgroundThread.Wait();
                }

                // Resets the game's elapsed time so the blocking load is not reported as one long
                // frame.
                ScreenManager.Game.ResetElapsedTime();
            }
        }


        private void BackgroundWorkerThread()
        {
            long lastTime = System.Diagnostics.Stopwatch.GetTimestamp();

            // WaitOne returns false after a 33 ms timeout, giving roughly 30 redraws per second,
            // and returns true once the event is set.
            while (!_backgroundThreadExit.WaitOne(33))
            {
                GameTime gameTime = GetGameTime(ref lastTime);

                // redraw loading screen
                DrawLoadAnimation(gameTime);
            }
        }


        private GameTime GetGameTime(ref long lastTime)
        {
            long thisTime = System.Diagnostics.Stopwatch.GetTimestamp();

            long ticks = thisTime - lastTime;

            lastTime = thisTime;

            // Converts Stopwatch ticks to TimeSpan ticks; with a Frequency of 10,000,000 and
            // 330,000 raw ticks this gives 330,000 ticks, or 33 ms. TotalGameTime is the start
            // time plus only this last interval.
            TimeSpan elapsed = TimeSpan.FromTicks(TimeSpan.TicksPerSecond * ticks / System.Diagnostics.Stopwatch.Frequency);

            return new GameTime(_loadStartTime.TotalGameTime + elapsed, elapsed);
        }


        private void DrawLoadAnimation(GameTime gameTime)
        {
            // Skips the frame when there is no usable graphics device.
            if (ScreenManager.GraphicsDevice == null || ScreenManager.GraphicsDevice.IsDisposed)
            {
                return;
            }

            try
            {
                ScreenManager.GraphicsDevice.Clear(Color.Black);
                Draw(gameTime);
            }
            catch
            {
                // If an error occurs while drawing, it should not interact with main thread.
            }
        }

        /// <summary>
        /// Game-resolution canvas for the whole loading screen, created in the constructor and
        /// disposed in UnloadContent.
        /// </summary>
        private RenderTarget2D _overlayRenderTarget;

        /// <summary>
        /// Draws the loading screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Everything is first drawn into the offscreen target; then the back buffer is
            // restored and the target is stretched over the device resolution.
            ScreenManager.GraphicsDevice.SetRenderTarget(_overlayRenderTarget);
            ScreenManager.GraphicsDevice.Clear(Color.Black);

            // Draw the menu contents on top of it.
            DrawOverlay(gameTime);

            ScreenManager.GraphicsDevice.SetRenderTarget(null);
            ScreenManager.SpriteBatch.Begin();

            // draw the main render target (step 1), scaling from screenResolution to deviceResolution
            ScreenManager.SpriteBatch.Draw(_overlayRenderTarget, new Rectangle(0, 0, Settings.xDeviceRes, Settings.yDeviceRes), Color.White);

            ScreenManager.SpriteBatch.End();
        }


        public void DrawOverlay(GameTime gameTime)
        {
            // This check runs on every draw, slow load or not, and is what lets Update advance.
            if (ScreenState == ScreenState.Active && ScreenManager.GetScreens().Length == 1)
                _otherScreensAreGone = true;

            // Fast loads draw nothing beyond the black clear.
            if (_loadingIsSlow)
            {
                SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
                SpriteFont font = ScreenManager.Font;

                string message = LocalizationHelper.GetText(LocalizationStrings.MenuLoading) + ScreenManager.LoadingStateCurrent.ToString();

                // Center the text in the viewport.
                Viewport viewport = ScreenManager.GraphicsDevice.Viewport;
                Vector2 viewportSize = new Vector2(viewport.Width, viewport.Height);
                Vector2 textSize = font.MeasureString(message);

                // The text fades in with the screen transition, which the constructor sets to 0.5
                // s.
                Color color = Color.White * TransitionAlpha;

                // Draw the text.

                spriteBatch.Begin();

                // render blue background
                spriteBatch.Draw(ScreenManager.BackgroundTexture, new Rectangle(0, 0, Settings.xDeviceRes, Settings.yDeviceRes), Color.White);

                // calculating screenRatio
                float xRatio = (float)Settings.xRes / 1920f;
                float yRatio = (float)Settings.yRes / 1080f;

                // Positions are authored for a 1920x1080 layout and scaled; e.g. 1280x720 gives
                // ratios of about 0.667 and a bar start near (240, 580).
                float startBarX = 360f * xRatio;
                float startBarY = 870f * yRatio;

                // X is 40% of the horizontal space left over by the measured message, and Y is
                // replaced by 770 on the 1080-line layout.
                Vector2 textPosition = (viewportSize - textSize) * 0.4f;
                textPosition.Y = (float)(770 * yRatio);

                // drawing loading animation
                for (int i = 0; i < _letters.Length; i++)
                {
                    spriteBatch.DrawString(font, _letters[i].ToString(), textPosition + new Vector2(LetterSeparation * i, 0), color);
                }

                if (!Settings.IsPhone)
                {
                    // The overlay shifts right in proportion to LoadingStateCurrent out of 9,
                    // across a 1200 px span on the 1920 layout; e.g. state 3 at width 1280 gives
                    // 3/9 × 800 ≈ 267 px.
                    float dy = ScreenManager.LoadingStateCurrent / 9f;
                    spriteBatch.Draw(ScreenManager.LoadingBar, new Vector2(startBarX, startBarY), null, Color.White, 0,
                                            Vector2.Zero, xRatio, SpriteEffects.None, 1f);

                    float pixelsPeriod = dy * (1200 * xRatio);
                    spriteBatch.Draw(ScreenManager.LoadingBarOverlay, new Vector2(startBarX + pixelsPeriod, startBarY), null, Color.White, 0,
                                            Vector2.Zero, xRatio, SpriteEffects.None, 1f);

                    // The border is offset 5 px left and 6 px up from the bar start, and these
                    // offsets are not scaled.
                    spriteBatch.Draw(ScreenManager.LoadingBarBorder, new Vector2(startBarX - 5, startBarY - 6), null, Color.White, 0,
                                            Vector2.Zero, xRatio, SpriteEffects.None, 1f);
                }

                // Integer division: 800x480 and 1280x720 both give factors of 1, so the image
                // origin stays at (68, 34) and only its size changes.
                int xTransformate = Settings.xRes / 800;
                int yTransformate = Settings.yRes / 480;
                Point imageTextureSize = new Point(652, 264);
                if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    imageTextureSize = new Point(980, 400);
                }
                

                spriteBatch.Draw(_loadingScreenMetadata.LoadingScreenTexture, new Rectangle(68 * xTransformate, 34 * yTransformate, imageTextureSize.X, imageTextureSize.Y), Color.White);

                // Tip lines are placed relative to the image bottom. At 480p line one sits at (98,
                // 34 - 45 + 264 = 253), and at 720p at (188, 354), with line two 40 px lower.
                int yOffsetText = 45;
                int xOffsetText = 30;
                int yDeviceOffset = 264;

                if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    yOffsetText = 80;
                    xOffsetText = 120;
                    yDeviceOffset = 400;
                }

                spriteBatch.DrawString(_spriteFont, _loadingTipLineOne,
                           new Vector2(68 * xTransformate + xOffsetText, 34 * yTransformate - yOffsetText + yDeviceOffset), FontColors.DarkGreen2);
                spriteBatch.DrawString(_spriteFont, _loadingTipLineTwo,
                           new Vector2(68 * xTransformate + xOffsetText, 34 * yTransformate - yOffsetText + yDeviceOffset + 40), FontColors.DarkGreen2);

                // Only the Controls tip screen gets labels, at fixed coordinates for each
                // resolution kind; other resolution kinds get none.
                if (_loadingScreenMetadata.Screen == LoadingScreens.Controls)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceMove), new Vector2(264, 125), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceMenu), new Vector2(161, 82), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceStatus), new Vector2(465, 131), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceAttack), new Vector2(390, 187), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceJump), new Vector2(351, 239), FontColors.DarkGreen2);
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceMove), new Vector2(353, 164), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceMenu), new Vector2(221, 103), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceStatus), new Vector2(655, 190), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceAttack), new Vector2(527, 262), FontColors.DarkGreen2);
                        spriteBatch.DrawString(_spriteFont, LocalizationHelper.GetText(LocalizationStrings.LoadingInterfaceJump), new Vector2(483, 350), FontColors.DarkGreen2);
                    }

                }

                spriteBatch.End();
            }
        }
    }
}
