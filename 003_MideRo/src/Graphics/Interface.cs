/*
 * Draws the game's heads-up display and its overlay screens: diamond and life counters, cut-scene
 * subtitles, fade-ins, pause backgrounds, the boss health bar, battery level, phone icons, timed
 * notification balloons, the autorun help screen and an animated game-over loop. The full
 * constructor sizes two render targets and loads the base textures. The boss-bar and autorun
 * textures are loaded only by LoadBossUI and LoadAutorunUI, so those must run before the screens
 * that use them are drawn. DrawPlayerStats renders the counter numbers off-screen, passes them
 * through the dual-texture effect and returns the result. DrawInterface draws everything else into
 * the caller's batch and updates the FPS statistics. Display timers, FPS samples and game-over
 * positions live in fields and carry over between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Logics.CutScene;
using MideRo.Localization;
using MideRo.Others;
using MideRo.Screens;
using MideRo.Screens.Manager;
using MideRo.World;
using MideRo.Logics.Boss;
using MideRo.Player;
using MideRo.Phone;
using MideRo.Logics;
using System.IO;
using FennoLia.Phone;

namespace MideRo.Graphics
{
    //   ReSharper disable once ConvertToAutoProperty
    public class Interface : IDisposable
    {
        /// <summary>
        /// Reference height for scaling: most sizes are multiplied by yRes / Divisor, so yRes 480
        /// gives 0.6, yRes 720 gives 0.9 and yRes 800 gives 1.
        /// </summary>
        private const float Divisor = 800f;
        /// <summary>
        /// Font used by the FPS and console helpers.
        /// </summary>
        private readonly SpriteFont _font;
        /// <summary>
        /// Font used for balloons, subtitles, help text and battery text, and for the width checks
        /// in SplitWords.
        /// </summary>
        private readonly SpriteFont _inGameFont;
        /// <summary>
        /// Loaded by the full constructor and passed to the off-screen counter drawing in
        /// DrawPlayerStats.
        /// </summary>
        private readonly SpriteFont _diamondsLifesNumberFont;
        /// <summary>
        /// Batch owned by this class and used only by the private off-screen DrawInterface, which
        /// calls Begin and End on it itself; the other drawing goes through the caller's batch.
        /// </summary>
        private readonly SpriteBatch _sprite;

        /// <summary>
        /// Frames counted in the current one-second window of CalculateFPS.
        /// </summary>
        private float _fps;
        /// <summary>
        /// Seconds accumulated in the current window; it is reset to 0 once it reaches 1.
        /// </summary>
        private float _totalTime;
        /// <summary>
        /// Frame count of the last completed window; this is the value shown and sampled.
        /// </summary>
        private float _displayFps;

        /// <summary>
        /// Gem animation created in SetInterfaceTextures and advanced by both DrawInterface
        /// overloads while the diamond counter is visible.
        /// </summary>
        private AnimatedSprite _gemAnimatedSprite;
        /// <summary>
        /// Created on the first game-over frame from the _content manager.
        /// </summary>
        private AnimatedSprite _gameOverDwarfLeftAnimatedSprite;
        /// <summary>
        /// Flaming boss animation for the leftward game-over pass, also created lazily.
        /// </summary>
        private AnimatedSprite _bossLeftAnimatedSprite;

        /// <summary>
        /// Time the diamond counter started showing; DateTime.MinValue means no display window is
        /// active.
        /// </summary>
        private DateTime _startShowingDiamondsInterfaceTime;
        /// <summary>
        /// Same as the diamond timer, but for the life counter.
        /// </summary>
        private DateTime _startShowingLifesInterfaceTime;

        private Texture2D _lifeTexture2D;
        private Texture2D _backgroundPauseTexture2D;
        private Texture2D _backgroundPauseSmallTexture2D;
        private Texture2D _dialogueBackgroundTexture2D;
        private Texture2D _batteryIconTexture2D;
        private Texture2D _speakerOnTexture2D;
        private Texture2D _speakerOffTexture2D;
        private Texture2D _facebookTexture2D;
        private Texture2D _instagramTexture2D;
        private Texture2D _googleSignInTexture2D;
        private Texture2D _googleSignOutTexture2D;
        private Texture2D _balloonTexture2D;
        /// <summary>
        /// Shared scale for the speaker, Facebook, Instagram and Google icons and for the balloons;
        /// the constructor sets it to 0.5 or 1.
        /// </summary>
        private float _facebookSpeakerIconScale;
        private Texture2D _bossHealthBarTexture2D;
        private Texture2D _bossFaceTexture2D;
        private Texture2D _bossGameOverSprite;
        private Texture2D _blackRectangleTexture2D;
        private Texture2D _bossHealthBorderTexture2D;
        private Texture2D _speedPowerupTexture2D;
        private Texture2D _jumpPowerupTexture2D;

        /// <summary>
        /// Effect that DrawPlayerStats uses to draw the counter target into the blend target.
        /// </summary>
        private readonly DualTextureEffect _effect;
        /// <summary>
        /// Four corners of a full-screen quad in clip space, drawn as a two-triangle strip; both
        /// texture coordinate sets map (-1,1) to (0,0) and (1,-1) to (1,1).
        /// </summary>
        private readonly VertexPositionDualTexture[] vertexPositionDualTexture;
        /// <summary>
        /// Counters are drawn into the first target, then blended into the second, which
        /// DrawPlayerStats returns; both are created and disposed by this class.
        /// </summary>
        private readonly RenderTarget2D _renderTarget2DInterface, _renderTarget2DBlend;

        /// <summary>
        /// Upper bound on the FPS sample queue; once it is exceeded, the oldest sample is dropped
        /// and the average is computed.
        /// </summary>
        private const int MaxSamples = 100;
        /// <summary>
        /// Counts CalculateFPS calls since the last sample was taken; it wraps at SampleThreshold.
        /// </summary>
        private int _currentSample;

        /// <summary>
        /// One FPS value every SampleThreshold calls, oldest first.
        /// </summary>
        private Queue<int> _sampleBuffer = new Queue<int>();
        /// <summary>
        /// Vertical offset of the counter strip, 20 * yRes / 800; yRes 720 gives 18.
        /// </summary>
        public Vector2 Position { get; private set; }
        /// <summary>
        /// Area in device pixels that corresponds to the counter strip: width is the full device
        /// width and height is 120 * yDeviceRes / 480, so a 1080-pixel-high device gives 270 at y
        /// 27.
        /// </summary>
        public Rectangle AndroidRectanglePosition { get; private set; }

        /// <summary>
        /// Used as the FPS sampling interval, as the first argument of every AnimatedSprite built
        /// here, and as a spacing term in the life counter layout.
        /// </summary>
        private const int SampleThreshold = 30;
        /// <summary>
        /// Battery percentage below which the battery text and icon are drawn.
        /// </summary>
        private const int DrawBatteryThreshold = 50;

        /// <summary>
        /// Stays -1 until more than MaxSamples samples have been taken; after that it is the mean
        /// of the latest 100 samples.
        /// </summary>
        public int AverageFramesPerSecond { get; private set; }
        /// <summary>
        /// Starts at int.MaxValue so the first recorded sample replaces it; it is updated only on
        /// phones and only after 15 seconds of game time.
        /// </summary>
        public int MinFramesPerSecond { get; private set; }
        /// <summary>
        /// Starts at int.MinValue for the same reason as the minimum.
        /// </summary>
        public int MaxFramesPerSecond { get; private set; }

        /// <summary>
        /// Needed by DrawRectangle and by the cut-scene rectangle transform; only the full
        /// constructor sets it.
        /// </summary>
        private GraphicsDevice _device;
        /// <summary>
        /// Set in SetInterfaceTextures and used to load the game-over assets lazily.
        /// </summary>
        private ContentManager _content;
        /// <summary>
        /// X of the dwarf during the rightward game-over pass.
        /// </summary>
        private float _dwarfRightGameOverScreenXPos;
        /// <summary>
        /// X of the dwarf and flaming boss during the leftward game-over pass.
        /// </summary>
        private float _dwarfLeftGameOverScreenXPos;
        /// <summary>
        /// True while the leftward pass is playing.
        /// </summary>
        private bool _dwarfRunLeft;

        /// <summary>
        /// Balloon anchors are derived from the Google button position and are set only on Android;
        /// on other platforms they stay at (0,0).
        /// </summary>
        private Vector2 _balloonRightPosition;
        private Vector2 _balloonLeftPosition;

        /// <summary>
        /// Extra downward shift for the counters and their icons: 40 at 480p and 60 otherwise.
        /// </summary>
        private int _uiPhoneModifierDueToVirtualButton = Settings.ResolutionKind == ResolutionKinds.r480p ? 40 : 60;

        /// <summary>
        /// Full constructor: everything the drawing methods rely on is set here, including the
        /// render targets, the effect, the scales and the textures loaded through
        /// SetInterfaceTextures.
        /// </summary>
        public Interface(GraphicsDevice device, SpriteFont font, 
            SpriteFont inGameFont, 
            DualTextureEffect effect, ContentManager content)
        {
            _device = device;
            // Sentinels ensure that the first recorded FPS sample becomes both the minimum and the
            // maximum.
            MinFramesPerSecond = int.MaxValue;
            MaxFramesPerSecond = int.MinValue;
            _displayFps = 0.0f;

            _sprite = new SpriteBatch(device);
            _font = font;
            _inGameFont = inGameFont;
            _effect = effect;

            // Scale of the counter strip relative to 480 rows; yRes 720 gives 1.5. A zero result
            // falls back to 1 so the render targets keep a nonzero height.
            float proportionY = Settings.yRes / 480f;
            if (proportionY == 0f)
            {
                proportionY = 1f;
            }

            // On Android the icon scale follows the real device height (0.5 up to 480 rows,
            // otherwise 1); elsewhere it follows the configured resolution kind.
            if (Settings.PhoneType == PhoneType.Android)
            {
                if (Settings.yDeviceRes <= 480)
                {
                    _facebookSpeakerIconScale = 0.5f;
                }
                else
                {
                    _facebookSpeakerIconScale = 1.0f;
                }
            }
            else
            {
                _facebookSpeakerIconScale = (Settings.ResolutionKind == ResolutionKinds.r480p) ? 0.5f : 1f;
            }

            // Strip is full width and 120 * proportionY high, so 1280x720 gives a 1280x180 target.
            _renderTarget2DInterface = new RenderTarget2D(device, Settings.xRes, (int) (120f * proportionY));
            // Same size as the interface target, because the effect copies the whole quad one to
            // one.
            _renderTarget2DBlend = new RenderTarget2D(device, Settings.xRes, (int)(120f * proportionY));
            vertexPositionDualTexture = new VertexPositionDualTexture[4];
            vertexPositionDualTexture[0] = new VertexPositionDualTexture(new Vector3(-1, 1, 0), new Vector2(0f, 0f),
                                                                         new Vector2(0f, 0f));
            vertexPositionDualTexture[1] = new VertexPositionDualTexture(new Vector3(1, 1, 0), new Vector2(1f, 0f),
                                                                         new Vector2(1f, 0f));
            vertexPositionDualTexture[2] = new VertexPositionDualTexture(new Vector3(-1, -1, 0), new Vector2(0f, 1f),
                                                                         new Vector2(0f, 1f));
            vertexPositionDualTexture[3] = new VertexPositionDualTexture(new Vector3(1, -1, 0), new Vector2(1f, 1f),
                                                                         new Vector2(1f, 1f));

            // Vertical offset scaled from 20 at 800 rows.
            Position = new Vector2(0, 20 * Settings.yRes / 800);
            AndroidRectanglePosition = new Rectangle(0, 20 * Settings.yDeviceRes / 800, Settings.xDeviceRes, (int)(120.0 * (Settings.yDeviceRes / 480.0)));

            if (Settings.PhoneType == PhoneType.Android)
            {
                // Right balloon is placed 41 pixels left of and 198 pixels above the Google
                // sign-in button, so its position depends on that button having been placed first.
                _balloonRightPosition = new Vector2(PersistedBetweenLevels.Instance.GoogleSignInOutPosition.X - 41f, PersistedBetweenLevels.Instance.GoogleSignInOutPosition.Y - 198);
                // Left balloon shares the right balloon's height but sits at the left screen edge.
                _balloonLeftPosition = new Vector2(0, PersistedBetweenLevels.Instance.GoogleSignInOutPosition.Y - 198);
            }

            // Content paths are built with the platform's directory separator, as in all loads in
            // this class.
            _diamondsLifesNumberFont = content.Load<SpriteFont>(string.Format("Fonts{0}GemsLifesNumber", Path.DirectorySeparatorChar));
            // Also stores the content manager for the lazy game-over loads.
            SetInterfaceTextures(content);
        }

        /// <summary>
        /// Light constructor: it sets only the batch and fonts. _device, _content, the effect, the
        /// render targets and all textures stay null, so Dispose, DrawPlayerStats and every
        /// texture-drawing path need the full constructor.
        /// </summary>
        public Interface(GraphicsDevice device, SpriteFont font,
           SpriteFont inGameFont)
        {
            _displayFps = 0.0f;

            _sprite = new SpriteBatch(device);
            _font = font;
            _inGameFont = inGameFont;
        }

        /// <summary>
        /// Disposes the two render targets and five base textures unconditionally; the boss,
        /// game-over, rectangle and autorun textures are loaded on demand and are disposed only
        /// when set.
        /// </summary>
        public void Dispose()
        {
            _renderTarget2DBlend.Dispose();
            _renderTarget2DInterface.Dispose();
            _lifeTexture2D.Dispose();
            _backgroundPauseSmallTexture2D.Dispose();
            _backgroundPauseTexture2D.Dispose();
            _dialogueBackgroundTexture2D.Dispose();
            _batteryIconTexture2D.Dispose();

            if (_bossGameOverSprite != null)
            {
                _bossGameOverSprite.Dispose();
            }

            if (_bossHealthBarTexture2D != null)
            {
                _bossHealthBarTexture2D.Dispose();
            }

            if (_bossFaceTexture2D != null)
            {
                _bossFaceTexture2D.Dispose();
            }

            if (_blackRectangleTexture2D != null)
            {
                _blackRectangleTexture2D.Dispose();
            }

            if (_bossHealthBorderTexture2D != null)
            {
                _bossHealthBorderTexture2D.Dispose();
            }

            if (_speedPowerupTexture2D != null)
            {
                _speedPowerupTexture2D.Dispose();
            }

            if (_jumpPowerupTexture2D != null)
            {
                _jumpPowerupTexture2D.Dispose();
            }
        }

        private void DrawFps(GameTime gameTime, SpriteBatch sprite)
        {
            // Shows the last completed window's count; on phones " (MAX)" is appended once it
            // reaches Settings.LimitFps.
            string fps = _displayFps.ToString() + "FPS";
            if (Settings.IsPhone && _displayFps >= Settings.LimitFps)
            {
                fps += " (MAX)";
            }

            string info = string.Empty;

            // Yellow line is drawn near the top right and the red FPS text 70 pixels left of the
            // yRes value on the x axis, 20 rows down.
            sprite.DrawString(_font, info, new Vector2(Settings.xRes - 170, 40), Color.Yellow);
            sprite.DrawString(_font, fps, new Vector2(Settings.yRes - 70, 20), Color.Red);
        }

        /// <summary>
        /// Writes console lines top-down, 20 pixels apart, in blue: on phones from the GameConsole
        /// singleton, otherwise from the given output. Each line first goes through
        /// LibraryOthers.RemovePolishChars.
        /// </summary>
        private void DrawConsole(SpriteBatch sprite, ConsoleOutput output)
        {
            int yOffset = 0;

            if (Settings.IsPhone)
            {
                foreach (string s in GameConsole.Instance.GetLastMessages())
                {
                    sprite.DrawString(_font, LibraryOthers.RemovePolishChars(s), new Vector2(0, yOffset), Color.Blue);
                    yOffset += 20;
                }
            }
            else
            {
                foreach (string s in output.GetLastMessages())
                {
                    sprite.DrawString(_font, LibraryOthers.RemovePolishChars(s), new Vector2(0, yOffset), Color.Blue);
                    yOffset += 20;
                }
            }
        }

        /// <summary>
        /// Loads the assets needed from the start: a 59-frame gem animation (files numbered 1 to 59
        /// in parentheses) plus the static HUD, menu and icon textures.
        /// </summary>
        private void SetInterfaceTextures(ContentManager content)
        {
            _content = content;

            List<Texture2D> playerRunRight = new List<Texture2D>();
            for (int i = 1; i <= 59; i++)
            {
                playerRunRight.Add(content.Load<Texture2D>(string.Format("Interface{0}gem{1}bluegem (", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + i + ")"));
            }

            var spritePosition = Vector2.Zero;

            // Gem scale is yRes / 800 (0.9 at 720 rows); on Android the device height is used, so
            // a 1080-row device gives 1.35.
            var spriteDrawScale = Settings.yRes / Divisor;
            if (Settings.PhoneType == PhoneType.Android)
            {
                spriteDrawScale = ((float)Settings.yDeviceRes / Divisor);
            }

            // Depth 1 places the gem at the back under the default SpriteBatch sort mode only if
            // the caller sorts by depth; with deferred mode draw order decides.
            _gemAnimatedSprite = new AnimatedSprite(SampleThreshold, spritePosition, spriteDrawScale, 0, playerRunRight);
            _gemAnimatedSprite.Depth = 1.0f;

            _lifeTexture2D = content.Load<Texture2D>(string.Format("Interface{0}dwarfFace", Path.DirectorySeparatorChar));
            _backgroundPauseTexture2D = content.Load<Texture2D>(string.Format("Menu{0}pauseBackground", Path.DirectorySeparatorChar));
            _backgroundPauseSmallTexture2D = content.Load<Texture2D>(string.Format("Menu{0}pauseBackgroundSmall", Path.DirectorySeparatorChar));
            _dialogueBackgroundTexture2D = content.Load<Texture2D>(string.Format("Interface{0}black", Path.DirectorySeparatorChar));
            _batteryIconTexture2D = content.Load<Texture2D>(string.Format("Interface{0}batteryIcon", Path.DirectorySeparatorChar));
            _speakerOffTexture2D = content.Load<Texture2D>(string.Format("Menu{0}speakerOff", Path.DirectorySeparatorChar));
            _speakerOnTexture2D = content.Load<Texture2D>(string.Format("Menu{0}speakerOn", Path.DirectorySeparatorChar));
            _facebookTexture2D = content.Load<Texture2D>(string.Format("Menu{0}fb", Path.DirectorySeparatorChar));
            _instagramTexture2D = content.Load<Texture2D>(string.Format("Menu{0}instagram", Path.DirectorySeparatorChar));
            _googleSignInTexture2D = content.Load<Texture2D>(string.Format("Menu{0}GoogleSignIn", Path.DirectorySeparatorChar));
            _googleSignOutTexture2D = content.Load<Texture2D>(string.Format("Menu{0}GoogleSignOut", Path.DirectorySeparatorChar));
            _balloonTexture2D = content.Load<Texture2D>(string.Format("Menu{0}balloon_720p", Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Loads the boss health bar, face and border. This must run before DrawInterface reaches
        /// the boss bar, which is drawn for level 11 only.
        /// </summary>
        internal void LoadBossUI(ContentManager content)
        {
            _bossHealthBarTexture2D = content.Load<Texture2D>(string.Format("Menu{0}loadingBar", Path.DirectorySeparatorChar));
            _bossFaceTexture2D = content.Load<Texture2D>(string.Format("Interface{0}bossFace2", Path.DirectorySeparatorChar));
            _bossHealthBorderTexture2D = content.Load<Texture2D>(string.Format("Interface{0}bossHealthBorder", Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Two-pass render: the counters are drawn into _renderTarget2DInterface, which then
        /// becomes the effect's texture and is drawn as a full-screen quad into
        /// _renderTarget2DBlend. The caller receives that second target and owns its placement, for
        /// example via AndroidRectanglePosition.
        /// </summary>
        public RenderTarget2D DrawPlayerStats(GraphicsDevice graphicsDevice, ConsoleOutput output,
           GameTime gameTime, Player.Player player, Level level)
        {
            // Prepare render targets

            graphicsDevice.SetRenderTarget(_renderTarget2DInterface);
            // Cleared to transparent so last frame's numbers vanish and the strip composites over
            // the scene.
            graphicsDevice.Clear(Color.Transparent);

            // With no player the strip stays empty but still passes through the effect, so the
            // returned target is transparent.
            if (player != null)
            {
                // Uses the private overload with the class-owned _sprite, which begins and ends
                // its own batch.
                DrawInterface(_diamondsLifesNumberFont, player, gameTime, graphicsDevice, _effect, level);
            }

            // Target is unbound before it is assigned as a texture, because a bound render target
            // cannot be sampled in the same pass.
            graphicsDevice.SetRenderTarget(null);
            _effect.Texture = _renderTarget2DInterface;

            graphicsDevice.SetRenderTarget(_renderTarget2DBlend);
            graphicsDevice.Clear(Color.Transparent);
            // Each pass of the effect's current technique draws the two triangles of the strip
            // quad.
            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _effect.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, vertexPositionDualTexture, 0, 2);
            }

            // Back-buffer restored so the caller's next draws go to the screen.
            graphicsDevice.SetRenderTarget(null);
            return _renderTarget2DBlend;
        }

        /// <summary>
        /// Per-frame entry for everything drawn through the caller's batch, which must already be
        /// between Begin and End. Order matters: help screen, phone icons, then either the in-game
        /// overlay or the game-over screen. Later draws appear on top in deferred mode.
        /// </summary>
        public void DrawInterface(GraphicsDevice graphicsDevice, SpriteBatch sprite, ConsoleOutput output,
           GameTime gameTime, Player.Player player, bool drawBackground, bool drawPauseBackground, bool drawGameOverScreen, Level level, bool drawSpeaker, bool drawAutorunInformation, bool drawFbIconAndSigningIcon)
        {
            // FPS bookkeeping runs on every call regardless of the flags, so the statistics count
            // calls to this method.
            CalculateFPS(gameTime);
            if (drawAutorunInformation)
            {
                DrawAutorunInformation(sprite);
            }
            if (Settings.IsPhone)
            {              
                // Battery text is skipped entirely when the platform reports no level.
                if (Settings.BatteryLevel != null)
                {
                    DrawBatteryLevel(sprite);
                }
                // Balloons are drawn before the icons, so the icons appear above them in deferred
                // mode.
                if (drawFbIconAndSigningIcon)
                {
                    DrawBalloonInfo(sprite);
                    DrawFacebookIcon(sprite);
                    DrawInstagramIcon(sprite);
                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        DrawGoogleSignInOutIcon(sprite);
                    }
                }
                
                if (drawSpeaker)
                {
                    DrawSpeaker(sprite);
                }
            }

            // Game-over screen replaces the in-game overlay; both are never drawn together.
            if (player != null && !drawGameOverScreen)
            {
                DrawInterface(sprite, player, gameTime, drawBackground, drawPauseBackground, level);
            }

            if (drawGameOverScreen)
            {
                DrawGameOverScreen(sprite, graphicsDevice, gameTime);
            }
        }

        /// <summary>
        /// Counts calls per second of game time. With 60 calls per second, _totalTime passes 1 on
        /// the 60th call, _displayFps becomes 60, and the counter restarts. The current call is
        /// counted in the new window, so that window starts at 1.
        /// </summary>
        private void CalculateFPS(GameTime gameTime)
        {
            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            _totalTime += deltaTime;
            if (_totalTime >= 1.0f)
            {
                _displayFps = _fps;
                _fps = 0.0f;
                _totalTime = 0.0f;
            }
            _fps++;

            if (Settings.IsPhone)
            {
                int currentFramesPerSecond = (int)_displayFps;
                // Minimum and maximum ignore the first 15 seconds of total game time.
                if (gameTime.TotalGameTime.TotalSeconds > 15)
                {
                    if (currentFramesPerSecond > MaxFramesPerSecond)
                    {
                        MaxFramesPerSecond = currentFramesPerSecond;
                    }
                    if (currentFramesPerSecond < MinFramesPerSecond)
                    {
                        MinFramesPerSecond = currentFramesPerSecond;
                    }
                }

                // Every 30th call enqueues the current displayed value. While the queue holds 100
                // or fewer samples the average reads -1. The 101st sample (about 3030 calls,
                // roughly 50 seconds at 60 calls per second) drops the oldest and averages the
                // remaining 100.
                _currentSample++;
                if (_currentSample == SampleThreshold)
                {
                    _currentSample = 0;
                    _sampleBuffer.Enqueue(currentFramesPerSecond);

                    if (_sampleBuffer.Count > MaxSamples)
                    {
                        _sampleBuffer.Dequeue();
                        AverageFramesPerSecond = (int)_sampleBuffer.Average(i => i);
                    }
                    else
                    {
                        AverageFramesPerSecond = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Draws up to four timed balloons from the nullable expiry times held on ScreenManager,
        /// and clears each one once it has passed. The achievement and right no-internet balloons
        /// share the right spot: whichever expires later clears the other, and equal times keep
        /// both. The two left balloons are handled independently.
        /// </summary>
        private void DrawBalloonInfo(SpriteBatch sprite)
        {
            if (ScreenManager.NotifyAchievements != null)
            {
                if (ScreenManager.NotifyNoInternetRight != null)
                {
                    // Achievement expiry is later than the no-internet one, so the right
                    // no-internet balloon is dropped.
                    if (ScreenManager.NotifyAchievements.Value > ScreenManager.NotifyNoInternetRight.GetValueOrDefault())
                    {
                        ScreenManager.NotifyNoInternetRight = null;
                    }
                }
                // Still before its expiry time: draw it, fading over the final 1.5 seconds.
                if (DateTime.Now < ScreenManager.NotifyAchievements)
                {
                    float transparency = 1;
                    var timeLeft = ScreenManager.NotifyAchievements - DateTime.Now;
                    if (timeLeft.Value.TotalMilliseconds < 1500)
                    {
                        // Simplifies to alpha = timeLeft / 1500: with 750 ms left, 1 - (1 - 0.5) =
                        // 0.5, so the balloon is drawn at 0.7 * 0.5 = 0.35 and the text at 0.5.
                        transparency -= (float)(1f - (timeLeft.Value.TotalMilliseconds / 1500));
                    }

                    // Achievement balloon is drawn 10% larger than the other balloons; the four
                    // text lines are offset by hand, 26 pixels apart.
                    sprite.Draw(_balloonTexture2D, _balloonRightPosition, null, Color.White * (0.7f * transparency), 0.0f, Vector2.Zero, _facebookSpeakerIconScale * 1.1f, SpriteEffects.None, 0f);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyAchievement1),
                                      new Vector2(_balloonRightPosition.X + 60, _balloonRightPosition.Y + 42), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyAchievement2),
                                      new Vector2(_balloonRightPosition.X + 40, _balloonRightPosition.Y + 68), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyAchievement3),
                                      new Vector2(_balloonRightPosition.X + 110, _balloonRightPosition.Y + 94), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyAchievement4),
                                      new Vector2(_balloonRightPosition.X + 67, _balloonRightPosition.Y + 120), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                }
                else
                {
                    // Expired: clearing it stops further checks and lets the no-internet balloon
                    // survive the comparison below.
                    ScreenManager.NotifyAchievements = null;
                }
            }
            
            if (ScreenManager.NotifyNoInternetRight != null)
            {
                if (ScreenManager.NotifyAchievements != null)
                {
                    // Runs after the achievement balloon may already have drawn this frame, so the
                    // cleared balloon disappears from the next frame on.
                    if (ScreenManager.NotifyNoInternetRight.Value > ScreenManager.NotifyAchievements.GetValueOrDefault())
                    {
                        ScreenManager.NotifyAchievements = null;
                    }
                }
                if (DateTime.Now < ScreenManager.NotifyNoInternetRight)
                {
                    float transparency = 1;
                    var timeLeft = ScreenManager.NotifyNoInternetRight - DateTime.Now;
                    if (timeLeft.Value.TotalMilliseconds < 1500)
                    {
                        transparency -= (float)(1f - (timeLeft.Value.TotalMilliseconds / 1500));
                    }

                    // Two text lines, 40 pixels apart, at the same fade as the balloon.
                    sprite.Draw(_balloonTexture2D, _balloonRightPosition, null, Color.White * (0.7f * transparency), 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyNoInternet1),
                                      new Vector2(_balloonRightPosition.X + 45, _balloonRightPosition.Y + 60), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyNoInternet2),
                                      new Vector2(_balloonRightPosition.X + 65, _balloonRightPosition.Y + 100), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                }
                else
                {
                    ScreenManager.NotifyNoInternetRight = null;
                }
            }

            // Same fade logic at the left anchor, with the no-internet text.
            if (ScreenManager.NotifyNoInternetLeft != null)
            {
                if (DateTime.Now < ScreenManager.NotifyNoInternetLeft)
                {
                    float transparency = 1;
                    var timeLeft = ScreenManager.NotifyNoInternetLeft - DateTime.Now;
                    if (timeLeft.Value.TotalMilliseconds < 1500)
                    {
                        transparency -= (float)(1f - (timeLeft.Value.TotalMilliseconds / 1500));
                    }

                    sprite.Draw(_balloonTexture2D, _balloonLeftPosition, null, Color.White * (0.7f * transparency), 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyNoInternet1),
                                      new Vector2(_balloonLeftPosition.X + 45, _balloonLeftPosition.Y + 60), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyNoInternet2),
                                      new Vector2(_balloonLeftPosition.X + 65, _balloonLeftPosition.Y + 100), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                }
                else
                {
                    ScreenManager.NotifyNoInternetLeft = null;
                }
            }

            // Facebook notice at the left anchor, with four text lines; the expiry time is cleared
            // when it passes.
            if (ScreenManager.NotifyFacebookLeft != null)
            {
                if (DateTime.Now < ScreenManager.NotifyFacebookLeft)
                {
                    float transparency = 1;
                    var timeLeft = ScreenManager.NotifyFacebookLeft - DateTime.Now;
                    if (timeLeft.Value.TotalMilliseconds < 1500)
                    {
                        transparency -= (float)(1f-(timeLeft.Value.TotalMilliseconds / 1500));
                    }

                    sprite.Draw(_balloonTexture2D, _balloonLeftPosition, null, Color.White * (0.7f * transparency), 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyFacebook1),
                                      new Vector2(_balloonLeftPosition.X + 55, _balloonLeftPosition.Y + 40), FontColors.Black*transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyFacebook2),
                                      new Vector2(_balloonLeftPosition.X + 45, _balloonLeftPosition.Y + 66), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyFacebook3),
                                      new Vector2(_balloonLeftPosition.X + 60, _balloonLeftPosition.Y + 92), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    sprite.DrawString(_inGameFont,
                                      LocalizationHelper.GetText(LocalizationStrings.MenuNotifyFacebook4),
                                      new Vector2(_balloonLeftPosition.X + 82, _balloonLeftPosition.Y + 118), FontColors.Black * transparency, 0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                }
                else
                {
                    ScreenManager.NotifyFacebookLeft = null;
                }
            }
        }

        private void DrawFacebookIcon(SpriteBatch sprite)
        {
               // Drawn at the shared position stored on PersistedBetweenLevels, with the shared
               // icon scale.
               sprite.Draw(_facebookTexture2D,
            PersistedBetweenLevels.Instance.FacebookIconPosition,
                null, Color.White, 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
        }

        private void DrawInstagramIcon(SpriteBatch sprite)
        {
            sprite.Draw(_instagramTexture2D,
                        PersistedBetweenLevels.Instance.InstagramIconPosition,
                         null, Color.White, 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
        }

        private void DrawGoogleSignInOutIcon(SpriteBatch sprite)
        {
            // Signed-out players see the sign-in texture; signed-in players see the sign-out
            // texture.
            sprite.Draw(PhoneAchievements.Instance.SignedOut ? _googleSignInTexture2D : _googleSignOutTexture2D,
                PersistedBetweenLevels.Instance.GoogleSignInOutPosition,
                null, Color.White, 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Full-screen autorun help: a dimmed background, the speed and jump power-up icons with
        /// captions, two heading lines and a tap or press hint. The layout is written in 800x480
        /// coordinates and multiplied by positionRatio. The ratio stays 1 on non-Android
        /// resolutions other than 720p, so the coordinates are used as they are. The power-up
        /// textures come from LoadAutorunUI.
        /// </summary>
        private void DrawAutorunInformation(SpriteBatch sprite)
        {
            Vector2 powerupSpeedPosition = new Vector2(56, 156);
            Vector2 powerupInfoSpeedPosition = new Vector2(206, 189);
            Vector2 powerupJumpPosition = new Vector2(56, 280);
            Vector2 powerupInfoJumpPosition = new Vector2(206, 310);
            Vector2 infoLine1Position = new Vector2(191, 50);
            Vector2 infoLine2Position = new Vector2(151, 97);
            Vector2 positionRatio = new Vector2(1);
            // Hint sits about 21% above the bottom: yRes 480 gives 480 - 99.98, truncated to 380,
            // and x is half the width minus 100, so 300 at 800 wide.
            var posY = (int)(Settings.yRes - 0.2083 * Settings.yRes);
            var posX = (int)(Settings.xRes / 2.0 - 100);
            Point backgroundRectangleSize = new Point(Settings.xRes, Settings.yRes);

            if (Settings.PhoneType == PhoneType.Android)
            {
                // Device ratio against 800x480, so a 1920x1080 device gives 2.4 by 2.25; every
                // layout point is multiplied by it.
                positionRatio = new Vector2((float)(Settings.xDeviceRes / 800f), (float)((Settings.yDeviceRes) / 480f));
                backgroundRectangleSize = new Point(Settings.xDeviceRes, Settings.yDeviceRes);

                powerupSpeedPosition *= positionRatio;
                powerupInfoSpeedPosition *= positionRatio;
                powerupJumpPosition *= positionRatio;
                powerupInfoJumpPosition *= positionRatio;
                infoLine1Position *= positionRatio;
                infoLine2Position *= positionRatio;
            }
            else
            {
                if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    // On 720p the 800x480 layout is scaled to the current resolution, so 1280x720
                    // gives a ratio of 1.6 by 1.5.
                    positionRatio = new Vector2((float)(Settings.xRes / 800f), (float)(Settings.yRes / 480f));
                    // The hint below is scaled by the same ratio, so its place is taken in 800x480
                    // units as well.
                    posX = (int)(800 / 2.0 - 100);
                    posY = (int)(480 - 0.2083 * 480);

                    powerupSpeedPosition *= positionRatio;
                    powerupInfoSpeedPosition *= positionRatio;
                    powerupJumpPosition *= positionRatio;
                    powerupInfoJumpPosition *= positionRatio;
                    infoLine1Position *= positionRatio;
                    infoLine2Position *= positionRatio;
                }
            }

            // Final hint position: at 480p off Android this is (300, 380); at 720p it is (300,
            // 380) scaled by 1.6 and 1.5, giving (480, 570).
            var buttonInformationPosition = new Vector2(posX * positionRatio.X, posY*positionRatio.Y);

            // Dialogue background stretched over the whole screen at half opacity dims whatever is
            // behind the help text.
            sprite.Draw(_dialogueBackgroundTexture2D, new Rectangle(0, 0, backgroundRectangleSize.X, backgroundRectangleSize.Y), null, Color.White * 0.5f);
            
            // Icons take the ratio as a non-uniform scale, so they stretch with the screen's
            // aspect.
            sprite.Draw(_speedPowerupTexture2D, powerupSpeedPosition, null, Color.White, 0f, Vector2.Zero, positionRatio, SpriteEffects.None, 0f);
            sprite.Draw(_jumpPowerupTexture2D, powerupJumpPosition, null, Color.White, 0f, Vector2.Zero, positionRatio, SpriteEffects.None, 0f);

            // Text scales use only the horizontal ratio, so a 2.4 ratio gives 0.6 * 2.4 = 1.44 for
            // the captions and 0.96 for the heading lines.
            sprite.DrawString(_inGameFont, LocalizationHelper.GetText(LocalizationStrings.InfoAutorunSpeed), powerupInfoSpeedPosition,
                              FontColors.White, 0f, Vector2.Zero, 0.6f * positionRatio.X, SpriteEffects.None, 0f);
            sprite.DrawString(_inGameFont, LocalizationHelper.GetText(LocalizationStrings.InfoAutorunJump), powerupInfoJumpPosition,
                              FontColors.White, 0f, Vector2.Zero, 0.6f * positionRatio.X, SpriteEffects.None, 0f);
            var tapText = LocalizationHelper.GetText(LocalizationStrings.MenuTapTheScreen);
            var pressText = LocalizationHelper.GetText(LocalizationStrings.MenuPressAnyKey);
            // Phones show the tap prompt; other platforms show the press-any-key prompt.
            sprite.DrawString(_inGameFont,
                              (Settings.IsPhone) ? tapText : pressText,
                              buttonInformationPosition,
                              FontColors.Gray, 0f, Vector2.Zero, 0.6f * positionRatio.X, SpriteEffects.None, 0f);

            sprite.DrawString(_inGameFont, LocalizationHelper.GetText(LocalizationStrings.InfoAutorunFirstLine), infoLine1Position,
                              FontColors.White, 0f, Vector2.Zero, 0.4f * positionRatio.X, SpriteEffects.None, 0f);
            sprite.DrawString(_inGameFont, LocalizationHelper.GetText(LocalizationStrings.InfoAutorunSecondLine), infoLine2Position,
                              FontColors.White, 0f, Vector2.Zero, 0.4f * positionRatio.X, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Chooses the on or off speaker texture from Settings.IsSoundEnabled and draws it at the
        /// persisted speaker position.
        /// </summary>
        private void DrawSpeaker(SpriteBatch sprite)
        {
            if (Settings.IsSoundEnabled)
            {
                sprite.Draw(_speakerOnTexture2D,
                            PersistedBetweenLevels.Instance.SpeakerPosition,
                            null, Color.White, 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
            }
            else
            {
                sprite.Draw(_speakerOffTexture2D,
                            PersistedBetweenLevels.Instance.SpeakerPosition,
                            null, Color.White, 0.0f, Vector2.Zero, _facebookSpeakerIconScale, SpriteEffects.None, 0f);
            }
        }

        /// <summary>
        /// Game-over loop over a black screen. In the rightward pass the flipped dwarf runs right
        /// with a static boss picture one texture width ahead of it. Once past xRes + width, the
        /// leftward pass starts at xRes + 300 with the dwarf and flaming boss animated. Once the
        /// dwarf passes -2 * width, the loop returns to the rightward pass from -width. Assets are
        /// loaded on the first call.
        /// </summary>
        private void DrawGameOverScreen(SpriteBatch sprite, GraphicsDevice device, GameTime gameTime)
        {
            // Sprite spacing and the row above the bottom: 300 and 350 by default, 400 and 450 at
            // 720p. At 480 rows this puts the sprites at y 130.
            float texturesWidth = 300;
            float texturesDistanceToBottom = 350;
            if (Settings.ResolutionKind == ResolutionKinds.r720p)
            {
                texturesWidth = 400;
                texturesDistanceToBottom = 450;
            }
            var deltaTimeInSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Opaque black over the whole device area, drawn first so the sprites are painted over
            // it.
            DrawRectangle(sprite,
                new Rectangle(0, 0, Settings.xDeviceRes, Settings.yDeviceRes),
                    Color.Black, 1);

            // Boss Sprite
            if (_bossGameOverSprite == null)
            {
                // Runs on the first call, but the dwarf block below also runs then and overwrites
                // this with xRes + 300. The dwarf therefore starts beyond the right edge and the
                // first visible pass is leftward: immediately at 480p, and after about a third of
                // a second at 720p, where 100 more pixels must be covered.
                _dwarfRightGameOverScreenXPos = -texturesWidth;
                _bossGameOverSprite =
                        _content.Load<Texture2D>(string.Format("Interface{0}gameOver{1}bossSprite",
                            Path.DirectorySeparatorChar, Path.DirectorySeparatorChar));
            }

            // Hero
            if (_gameOverDwarfLeftAnimatedSprite == null)
            {
                List<Texture2D> runningGameOverScreenMan = new List<Texture2D>();
                // Frames are loaded from files numbered 7 to 36 with four-digit zero padding, so
                // 30 frames.
                for (int i = 7; i <= 36; i++)
                {
                    runningGameOverScreenMan.Add(_content.Load<Texture2D>(string.Format("Interface{0}gameOver{1}left", 
                                    Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + i.ToString("0000")));
                }

                var spritePosition = Vector2.Zero;
                var spriteDrawScale = Settings.yRes / Divisor;
                if (Settings.PhoneType == PhoneType.Android)
                {
                    spriteDrawScale = ((float)Settings.yDeviceRes / Divisor);
                }

                _gameOverDwarfLeftAnimatedSprite = new AnimatedSprite(SampleThreshold, spritePosition, spriteDrawScale, 0, runningGameOverScreenMan);
                _gameOverDwarfLeftAnimatedSprite.Depth = 1.0f;
                _dwarfRightGameOverScreenXPos = Settings.xRes + 300;
            }

            // Flaming boss
            if (_bossLeftAnimatedSprite == null)
            {
                List<Texture2D> bossFlammingScreenSprites = new List<Texture2D>();
                for (int i = 0; i <= 35; i++)
                {
                    bossFlammingScreenSprites.Add(_content.Load<Texture2D>(string.Format("Interface{0}gameOver{1}flaming",
                                    Path.DirectorySeparatorChar, Path.DirectorySeparatorChar) + i.ToString("0000")));
                }

                var spritePosition = Vector2.Zero;
                // Flaming boss is drawn 1.5 times larger than the dwarf: 1.35 at 720 rows.
                var spriteDrawScale = 1.5f * (Settings.yRes / Divisor);
                if (Settings.PhoneType == PhoneType.Android)
                {
                    spriteDrawScale = 1.5f * ((float)Settings.yDeviceRes / Divisor);
                }

                _bossLeftAnimatedSprite = new AnimatedSprite(SampleThreshold, spritePosition, spriteDrawScale, 0, bossFlammingScreenSprites);
                _bossLeftAnimatedSprite.Depth = 1.0f;
            }

            if (_dwarfRunLeft)
            {
                _gameOverDwarfLeftAnimatedSprite.Play();
                _bossLeftAnimatedSprite.Play();

                _gameOverDwarfLeftAnimatedSprite.UpdateFrame(deltaTimeInSeconds);
                _bossLeftAnimatedSprite.UpdateFrame(deltaTimeInSeconds);

                // Both passes move at 300 pixels per second of game time, so a 30 ms frame moves 9
                // pixels.
                const float speed = 300; // pixels/second
                _dwarfLeftGameOverScreenXPos -= deltaTimeInSeconds * speed;

                var characterPosition = new Vector2(_dwarfLeftGameOverScreenXPos, Settings.yRes - texturesDistanceToBottom);
                // Flaming boss follows one texture width to the right of the dwarf as both move
                // left.
                var bossCharacterPosition = new Vector2(_dwarfLeftGameOverScreenXPos + texturesWidth, Settings.yRes - texturesDistanceToBottom);

                if (Settings.PhoneType == PhoneType.Android)
                {
                    // On Android the fixed-resolution positions are converted to device pixels
                    // before drawing.
                    characterPosition = LibraryOthers.TransformFixedResolutionToReal(characterPosition);
                    bossCharacterPosition = LibraryOthers.TransformFixedResolutionToReal(bossCharacterPosition);
                }

                _gameOverDwarfLeftAnimatedSprite.DrawFrame(sprite, characterPosition, SpriteEffects.None);
                _bossLeftAnimatedSprite.DrawFrame(sprite, bossCharacterPosition, SpriteEffects.None);

                // Once the dwarf is two widths past the left edge, both sprites are off screen, so
                // the rightward pass restarts just off the left edge at -width.
                if (_dwarfLeftGameOverScreenXPos < -(texturesWidth * 2))
                {
                    _dwarfRightGameOverScreenXPos = -texturesWidth;
                    _dwarfRunLeft = false;
                }
            }
            else
            {
                // Flaming animation is paused in this pass because the static boss picture is
                // drawn instead.
                _bossLeftAnimatedSprite.Pause();
                _gameOverDwarfLeftAnimatedSprite.UpdateFrame(deltaTimeInSeconds);
                const float speed = 300; // pixels/second
                _dwarfRightGameOverScreenXPos += deltaTimeInSeconds * speed;
                var characterPosition = new Vector2(_dwarfRightGameOverScreenXPos, Settings.yRes - texturesDistanceToBottom);
                var bossCharacterPosition = new Vector2(_dwarfRightGameOverScreenXPos + texturesWidth, Settings.yRes - texturesDistanceToBottom);

                if (Settings.PhoneType == PhoneType.Android)
                {
                    characterPosition = LibraryOthers.TransformFixedResolutionToReal(characterPosition);
                    bossCharacterPosition = LibraryOthers.TransformFixedResolutionToReal(bossCharacterPosition);
                }

                _gameOverDwarfLeftAnimatedSprite.DrawFrame(sprite, characterPosition, SpriteEffects.FlipHorizontally);

                // Boss picture scale: yDeviceRes / 480 on Android (2.25 at 1080 rows), 1.45 at
                // non-480p resolutions, and otherwise 1.
                float drawScale = 1f;
                if (Settings.PhoneType == PhoneType.Android)
                {
                    drawScale = (float) Settings.yDeviceRes/480;
                }
                else if (Settings.ResolutionKind != ResolutionKinds.r480p)
                {
                    drawScale = 1.45f;
                }

                sprite.Draw(_bossGameOverSprite, bossCharacterPosition, null, Color.White, 0f, Vector2.Zero, drawScale, SpriteEffects.None, 1);

                // Leftward pass restarts at xRes + 300, just off the right edge.
                if (_dwarfRightGameOverScreenXPos > Settings.xRes + texturesWidth)
                {
                    _dwarfLeftGameOverScreenXPos = Settings.xRes + 300;
                    _dwarfRunLeft = true;
                }
            }
        }

        /// <summary>
        /// Loads the two power-up icons drawn by DrawAutorunInformation; it must be called before
        /// that screen is shown.
        /// </summary>
        internal void LoadAutorunUI(ContentManager content)
        {
            _speedPowerupTexture2D = content.Load<Texture2D>(string.Format("Interface{0}autorunSpeed", Path.DirectorySeparatorChar));
            _jumpPowerupTexture2D = content.Load<Texture2D>(string.Format("Interface{0}autorunJump", Path.DirectorySeparatorChar));
        }

        #region Private

        /// <summary>
        /// Draws the diamond and life numbers into the currently bound render target using the
        /// class-owned batch. Each number is shown for 2000 ms after it first appears or after the
        /// player raises its Update flag. The player's Show flag is then cleared and the timer
        /// reset. A LifeCount of -1 or less hides both.
        /// </summary>
        private void DrawInterface(SpriteFont inGameFont, Player.Player player, GameTime gameTime, GraphicsDevice device, Effect effect, Level level)
        {
            _sprite.Begin();

            // Numbers sit at -25 plus the virtual-button shift, so at y 15 at 480p and at y 35
            // otherwise, in strip coordinates.
            int heightPositionOfDiamondsLifesUi = -25 + _uiPhoneModifierDueToVirtualButton;

            if (player.ShowDiamondsInterface && player.LifeCount > -1)
            {
                // First visible frame of a display window starts the timer.
                if (_startShowingDiamondsInterfaceTime == DateTime.MinValue)
                {
                    _startShowingDiamondsInterfaceTime = DateTime.Now;
                }

                // A fresh pickup restarts the two seconds and consumes the player's flag.
                if (player.UpdateDiamondsInterfaceTime)
                {
                    _startShowingDiamondsInterfaceTime = DateTime.Now;
                    player.UpdateDiamondsInterfaceTime = false;
                }

                var passedInterval = DateTime.Now - _startShowingDiamondsInterfaceTime;

                // After two seconds the window closes. The number is still drawn this frame, and
                // the flag change takes effect on the next one.
                if (passedInterval.TotalMilliseconds >= 2000)
                {
                    player.ShowDiamondsInterface = false;
                    _startShowingDiamondsInterfaceTime = DateTime.MinValue;
                }

                float deltaTimeInSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (_gemAnimatedSprite != null)
                {
                    if (_gemAnimatedSprite.IsPaused)
                    {
                        _gemAnimatedSprite.Play();
                    }
                    _gemAnimatedSprite.UpdateFrame(deltaTimeInSeconds);

                    // Diamond count is drawn only when the gem animation exists, at x 140 * yRes /
                    // 800 with scale 1.5 * yRes / 800; at 720 rows this gives x 126 and scale
                    // 1.35.
                    _sprite.DrawString(inGameFont,
                    player.DiamondCount.ToString(),
                    new Vector2(140 * Settings.yRes / Divisor,
                            heightPositionOfDiamondsLifesUi),
                    Color.White, 0f, Vector2.Zero, 1.5f * Settings.yRes / Divisor, SpriteEffects.None, 1.0f);
                }
            }

            if (player.ShowLifesInterface && player.LifeCount > -1)
            {
                if (_startShowingLifesInterfaceTime == DateTime.MinValue)
                {
                    _startShowingLifesInterfaceTime = DateTime.Now;
                }

                if (player.UpdateLifesInterfaceTime)
                {
                    _startShowingLifesInterfaceTime = DateTime.Now;
                    player.UpdateLifesInterfaceTime = false;
                }

                var passedInterval = DateTime.Now - _startShowingLifesInterfaceTime;

                if (passedInterval.TotalMilliseconds >= 2000)
                {
                    player.ShowLifesInterface = false;
                    _startShowingLifesInterfaceTime = DateTime.MinValue;
                }

                // Life count sits two scaled spacing units and 5 pixels left of the right edge:
                // 1280x720 gives 1280 - 27 - 27 - 5 = 1221.
                _sprite.DrawString(inGameFont,
                            player.LifeCount.ToString(),
                            new Vector2(Settings.xRes - SampleThreshold*Settings.yRes/Divisor - SampleThreshold*Settings.yRes/Divisor - 5,
                                heightPositionOfDiamondsLifesUi),
                            Color.White, 0f, Vector2.Zero, 1.5f * Settings.yRes/Divisor, SpriteEffects.None, 1.0f);
            }

            _sprite.End();
        }

        /// <summary>
        /// Overlay drawn through the caller's batch: cut-scene subtitle box and fades, level
        /// fade-in, the gem icon and life face, pause backgrounds, the level 11 boss bar and the
        /// low-battery icon. Draw order sets stacking in deferred mode. Positions use Settings.xRes
        /// and yRes and are converted on Android.
        /// </summary>
        private void DrawInterface(SpriteBatch sprite,
            Player.Player player, GameTime gameTime, bool drawBackground, bool drawPauseBackground, Level level)
        {
            Vector2 posRatio;

            if (level.LevelKind == LevelKind.CutScene)
            {
                if (!string.IsNullOrEmpty(CutSceneController.Instance.CurrentTextDisplayed))
                {
                    // Box top is computed with a height of 100 before the 720p height of 115 is
                    // set, so at 720 rows the top is 720 - 100 - 36 = 584 and the box is 115 high.
                    int cutSceneBackgroundHeight = 100;
                    var posY = (int)(Settings.yRes - cutSceneBackgroundHeight - 0.05 * Settings.yRes);
                    if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        cutSceneBackgroundHeight = 115;
                    }
                    var rectanglePosition = new Rectangle(0,
                                                          posY,
                                                          Settings.xRes,
                                                          cutSceneBackgroundHeight);

                    // Text starts at 10% of the width with equal margins, so 1280 wide leaves 1024
                    // pixels for text.
                    Vector2 textPosition = new Vector2(0.1f * Settings.xRes, posY + 5);
                    float drawScale = 1f * Settings.yRes / Divisor;

                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        rectanglePosition = LibraryOthers.TransformFixedResolutionToReal(_device, rectanglePosition);
                        drawScale = (float)Settings.yDeviceRes / Divisor;
                    }
                    
                    sprite.Draw(_dialogueBackgroundTexture2D, rectanglePosition, null, Color.White * 0.8f, 0.0f, Vector2.Zero, SpriteEffects.None, 1.0f);

                    // Measured width is scaled by yRes / 800 to match the draw scale. If it
                    // exceeds the free width, the text is wrapped by SplitWords and only the first
                    // two entries are drawn, the second 50 pixels lower.
                    if (_inGameFont.MeasureString(CutSceneController.Instance.CurrentTextDisplayed).X * Settings.yRes / Divisor > Settings.xRes - 2 * textPosition.X)
                    {
                        var words = SplitWords(CutSceneController.Instance.CurrentTextDisplayed,
                                               Settings.xRes - 2*textPosition.X);

                        if (Settings.PhoneType == PhoneType.Android)
                        {
                            // Android converts each text position to device pixels and uses the
                            // device-based draw scale.
                            sprite.DrawString(_inGameFont,
                                              words[0],
                                              LibraryOthers.TransformFixedResolutionToReal(textPosition),
                                              CutSceneController.Instance.CurrentTextColor,
                                              0.0f, Vector2.Zero,
                                              drawScale,
                                              SpriteEffects.None, 1.0f);
                            sprite.DrawString(_inGameFont,
                                              words[1],
                                              LibraryOthers.TransformFixedResolutionToReal(new Vector2(
                                                  textPosition.X,
                                                  textPosition.Y + 50)),
                                              CutSceneController.Instance.CurrentTextColor,
                                              0.0f, Vector2.Zero,
                                              drawScale,
                                              SpriteEffects.None, 1.0f);
                        }
                        else
                        {
                            sprite.DrawString(_inGameFont,
                                              words[0],
                                              textPosition,
                                              CutSceneController.Instance.CurrentTextColor,
                                              0.0f, Vector2.Zero,
                                              drawScale,
                                              SpriteEffects.None, 1.0f);
                            sprite.DrawString(_inGameFont,
                                              words[1],
                                              new Vector2(
                                                  textPosition.X,
                                                  textPosition.Y + 50),
                                              CutSceneController.Instance.CurrentTextColor,
                                              0.0f, Vector2.Zero,
                                              drawScale,
                                              SpriteEffects.None, 1.0f);
                        }
                    }
                    else
                    {
                        if (Settings.PhoneType == PhoneType.Android)
                        {
                            sprite.DrawString(_inGameFont,
                                              CutSceneController.Instance.CurrentTextDisplayed,
                                              LibraryOthers.TransformFixedResolutionToReal(textPosition),
                                              CutSceneController.Instance.CurrentTextColor, 0.0f, Vector2.Zero, drawScale,
                                              SpriteEffects.None, 1.0f);
                        }
                        else
                        {
                            sprite.DrawString(_inGameFont,
                                              CutSceneController.Instance.CurrentTextDisplayed,
                                              textPosition,
                                              CutSceneController.Instance.CurrentTextColor, 0.0f, Vector2.Zero, drawScale,
                                              SpriteEffects.None, 1.0f);
                        }
                    }
                }

                // Cut-scene fade is drawn over the subtitle whenever the controller's transparency
                // is nonzero.
                if (CutSceneController.Instance.Transparency != 0)
                {
                    BlendInScene(sprite, CutSceneController.Instance.Transparency);
                }
            }

            // Fade in level
            if (!level.IsBlendInFinished && level.LevelKind != LevelKind.CutScene)
            {
                // Ordinary levels fade in with the level's own transparency until the level
                // reports the fade finished.
                BlendInScene(sprite, level.TransparencyInLevel);
            }

            if (player.ShowDiamondsInterface && player.LifeCount > -1)
            {
                float deltaTimeInSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (_gemAnimatedSprite != null)
                {
                    if (_gemAnimatedSprite.IsPaused)
                    {
                        _gemAnimatedSprite.Play();
                    }
                    _gemAnimatedSprite.UpdateFrame(deltaTimeInSeconds);
                    // Gem icon is placed partly off the left edge: at 720 rows this is (-27, 60 -
                    // 54) = (-27, 6).
                    var position = new Vector2(-30 * Settings.yRes / Divisor, _uiPhoneModifierDueToVirtualButton + -60 * Settings.yRes / Divisor);

                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        position = LibraryOthers.TransformFixedResolutionToReal(position);
                    }
                    _gemAnimatedSprite.DrawFrame(sprite, position, SpriteEffects.None);
                }
            }

            if (player.ShowLifesInterface && player.LifeCount > -1)
            {
                // Life face sits left of the right edge: 1280x720 gives x 1280 - 180 - 27 = 1073
                // and y 60 + 18 = 78.
                var position =
                    new Vector2( Settings.xRes - 200 * Settings.yRes / Divisor - SampleThreshold * Settings.yRes / Divisor,
                            _uiPhoneModifierDueToVirtualButton + 20*Settings.yRes/Divisor);

                float drawScale = Settings.yRes / Divisor;

                if (Settings.PhoneType == PhoneType.Android)
                {
                    position = LibraryOthers.TransformFixedResolutionToReal(position);
                    drawScale = (float) Settings.yDeviceRes/Divisor;
                }

                sprite.Draw(_lifeTexture2D,
                            position,
                            null, Color.White, 0.0f, Vector2.Zero, drawScale, SpriteEffects.None, 1.0f);
            }

            // Pause backgrounds are scaled by the device resolution against 800x480 on every
            // platform: a 1280x720 device gives 1.6 by 1.5.
            posRatio = new Vector2((float)Settings.xDeviceRes / 800, (float)(Settings.yDeviceRes) / 480);
            if (drawBackground)
            {
                sprite.Draw(_backgroundPauseTexture2D,
                            new Vector2(0,0),
                            null, Color.White * 0.9f, 0.0f, Vector2.Zero, posRatio, SpriteEffects.None, 1.0f);
            }

            if (drawPauseBackground)
            {
                sprite.Draw(_backgroundPauseSmallTexture2D,
                            new Vector2(0, 0),
                            null, Color.White * 0.9f, 0.0f, Vector2.Zero, posRatio, SpriteEffects.None, 1.0f);
            }

            // Boss health
            if (level.Metadata.LevelId == 11 && !drawPauseBackground && BossController.Instance.BossCurrentHealth > 0f)
            {
                // Layout is written in 1920x1080 units, so 1280x720 gives a factor of 2/3 on each
                // axis. Phones use (590, 120) near the top and other platforms (360, 870) near the
                // bottom.
                Vector2 positionDivisor = new Vector2((float)(Settings.xRes / 1920.0), (float)(Settings.yRes / 1080.0));

                Vector2 position = Settings.IsPhone ? new Vector2(590, 120) : new Vector2(360, 870);

                float barX = position.X * positionDivisor.X;
                float barY = position.Y * positionDivisor.Y;

                int offset = 0;
                if (Settings.ResolutionKind == ResolutionKinds.r720p)
                {
                    // At 720p the fill is shifted 3 pixels lower inside its border.
                    offset = 3;
                }

                // Border sits 2 pixels left of and 4 pixels above the fill.
                var borderPosition = new Vector2(barX - 2, barY - 4);
                var healthPosition = new Vector2(barX, barY + offset);

                if (Settings.PhoneType == PhoneType.Android)
                {
                    // On Android the scale is switched to device units, while the positions
                    // computed from Settings are converted separately.
                    positionDivisor = new Vector2((float)(Settings.xDeviceRes / 1920.0), (float)(Settings.yDeviceRes / 1080.0));
                    borderPosition = LibraryOthers.TransformFixedResolutionToReal(borderPosition);
                    healthPosition = LibraryOthers.TransformFixedResolutionToReal(healthPosition);                    
                }

                sprite.Draw(_bossHealthBorderTexture2D, borderPosition,
                    null, Color.White * 0.7f, 0.0f, Vector2.Zero, positionDivisor, SpriteEffects.None, 1.0f);
                sprite.Draw(_bossHealthBarTexture2D, healthPosition, null, Color.White * 0.7f, 0.0f, Vector2.Zero,
                            positionDivisor, SpriteEffects.None, 1.0f);

                // Health is measured against 6. Below that, a black rectangle at 70% covers the
                // missing part from the right: health 3 gives a ratio of 0.5, so the cover starts
                // halfway along the bar and spans half its width plus one pixel.
                if (BossController.Instance.BossCurrentHealth < 6)
                {
                    float healthBarWidth = _bossHealthBarTexture2D.Width * positionDivisor.X;
                    var healthBarPositionCoordinates = new Vector2(barX + healthBarWidth, barY);

                    var ratiBetweenHealths = BossController.Instance.BossCurrentHealth / 6f;
                    var destinationRegionToRemoveFromHealthBar = new Rectangle(
                        (int)(barX + (healthBarWidth * ratiBetweenHealths)),
                        (int)healthBarPositionCoordinates.Y,
                        (int)((1f - ratiBetweenHealths) * healthBarWidth) + 1,
                        (int)(_bossHealthBarTexture2D.Height * positionDivisor.Y + 1f));

                    if (Settings.PhoneType == PhoneType.Android)
                    {
                        // Android recomputes the cover from the device-scaled position rather than
                        // from the converted bar position.
                        var barPositionX = position.X * positionDivisor.X;
                        var barPositionY = position.Y * positionDivisor.Y;

                        healthBarPositionCoordinates = new Vector2(barPositionX + healthBarWidth, barPositionY);
                        destinationRegionToRemoveFromHealthBar = new Rectangle(
                        (int)(barPositionX + (healthBarWidth * ratiBetweenHealths)),
                        (int)healthBarPositionCoordinates.Y,
                        (int)((1f - ratiBetweenHealths) * healthBarWidth) + 1,
                        (int)(_bossHealthBarTexture2D.Height * positionDivisor.Y + 1f));
                    }

                    DrawRectangle(sprite, destinationRegionToRemoveFromHealthBar,
                        Color.Black, 0.7f);
                }

                // Face is placed to the bar's left, overlapping it by 40 scaled pixels and centred
                // vertically on the bar's top edge.
                var bossFacePosition = new Vector2(barX - _bossFaceTexture2D.Width * positionDivisor.X + 40 * positionDivisor.X,
                    barY - _bossFaceTexture2D.Height * positionDivisor.Y * 0.5f);
                var boosFacePositionDrawScale = positionDivisor;

                if (Settings.PhoneType == PhoneType.Android)
                {
                    var barPositionX = position.X * positionDivisor.X;
                    var barPositionY = position.Y * positionDivisor.Y;

                    bossFacePosition = new Vector2(barPositionX - _bossFaceTexture2D.Width * positionDivisor.X + 40 * positionDivisor.X,
                        barPositionY - _bossFaceTexture2D.Height * positionDivisor.Y * 0.5f);
                }

                sprite.Draw(_bossFaceTexture2D, bossFacePosition,
                    null, Color.White * 0.7f, 0.0f, Vector2.Zero, boosFacePositionDrawScale, SpriteEffects.None, 1.0f);
            }

            // Battery icon is shown on phones only when a level is known and below 50%.
            if (Settings.IsPhone && Settings.BatteryLevel != null && Settings.BatteryLevel.Value < DrawBatteryThreshold)
            {
                if (Settings.PhoneType != PhoneType.Android)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        // Fixed spots for 480p and 720p, scaled by xRes / 800: 1.6 at 1280 wide.
                        sprite.Draw(_batteryIconTexture2D, new Vector2(735, 5), null, Color.White, 0.0f, Vector2.Zero, Settings.xRes / Divisor, SpriteEffects.None, 1.0f);
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        sprite.Draw(_batteryIconTexture2D, new Vector2(1176, 7), null, Color.White, 0.0f, Vector2.Zero, Settings.xRes / Divisor, SpriteEffects.None, 1.0f);
                    }
                }
                else
                {
                    float batteryProportion = 1f;
                    if (Settings.yDeviceRes < 720)
                    {
                        batteryProportion = 1f;
                    }
                    else
                    {
                        batteryProportion = 1.6f;
                    }

                    // Android anchors the icon 104 pixels from the device's right edge, scaled 1.6
                    // on devices at least 720 pixels high.
                    sprite.Draw(_batteryIconTexture2D, new Vector2(Settings.xDeviceRes - 104, 7), null, Color.White, 0.0f, Vector2.Zero, batteryProportion, SpriteEffects.None, 1.0f);
                }
            }
        }

        /// <summary>
        /// Covers the whole screen with the dialogue background at the given opacity, so 1 hides
        /// the scene and 0 shows it fully. The device size is used on Android.
        /// </summary>
        private void BlendInScene(SpriteBatch sprite, float transparencyLevel)
        {
            Rectangle rect;
            if (Settings.PhoneType == PhoneType.Android)
            {
                rect = new Rectangle(0, 0, Settings.xDeviceRes, Settings.yDeviceRes);
            }
            else
            {
                rect = new Rectangle(0, 0, Settings.xRes, Settings.yRes);
            }

            sprite.Draw(_dialogueBackgroundTexture2D, rect, null,
                                        Color.White * transparencyLevel, 0.0f, Vector2.Zero,
                                        SpriteEffects.None, 1.0f);
        }

        /// <summary>
        /// Needs a non-null Settings.BatteryLevel, which the caller checks. It prints the
        /// percentage below 50 in very dark gray, switching to dim red below 20.
        /// </summary>
        private void DrawBatteryLevel(SpriteBatch sprite)
        {
            int batteryLevel = Settings.BatteryLevel.Value;
            if (batteryLevel < DrawBatteryThreshold)
            {
                string text = batteryLevel.ToString() + "%";
                Color textColor = FontColors.VeryDarkGray;
                if (batteryLevel < 20)
                {
                    textColor = FontColors.DimRed;
                }

                if (Settings.PhoneType != PhoneType.Android)
                {
                    if (Settings.ResolutionKind == ResolutionKinds.r480p)
                    {
                        // At 480p, one-digit values start 6 pixels further right than two-digit
                        // ones.
                        if (batteryLevel >= 10)
                        {
                            sprite.DrawString(_inGameFont, text, new Vector2(744f, 13f), textColor,
                                              0, Vector2.Zero, 0.25f, SpriteEffects.None, 0);
                        }
                        else
                        {
                            sprite.DrawString(_inGameFont, text, new Vector2(750f, 13f), textColor,
                                              0, Vector2.Zero, 0.25f, SpriteEffects.None, 0);
                        }
                    }
                    else if (Settings.ResolutionKind == ResolutionKinds.r720p)
                    {
                        sprite.DrawString(_inGameFont, text, new Vector2(1192f, 19f), textColor,
                                    0, Vector2.Zero, 0.4f, SpriteEffects.None, 0);
                    }
                }
                else
                {
                    // Android text is placed 88 pixels from the device's right edge; the scale and
                    // row depend on whether the device is at least 720 pixels high.
                    float batteryProportion = 1f;
                    int yPos = 0;
                    if (Settings.yDeviceRes < 720)
                    {
                        batteryProportion = 0.25f;
                        yPos = 13;
                    }
                    else
                    {
                        batteryProportion = 0.4f;
                        yPos = 19;
                    }
                    sprite.DrawString(_inGameFont, text, new Vector2(Settings.xDeviceRes - 88, yPos), textColor,
                                              0, Vector2.Zero, batteryProportion, SpriteEffects.None, 0);
                }
            }
        }

        /// <summary>
        /// Greedy wrap: characters are appended one at a time, and `word` remembers the text up to
        /// the latest space. When the scaled width reaches `length`, that prefix is emitted and
        /// only the rest is kept. For "Hello big world" with the limit reached at the "w", "Hello
        /// big " is emitted and "w" continues to build "world", which is added last. Entries keep
        /// their trailing space.
        /// </summary>
        private List<string> SplitWords(string currentText, float length)
        {
            var list = new List<string>();
            var word = string.Empty;
            var textWithWord = string.Empty;

            for(int i = 0; i < currentText.Length; ++i)
            {
                var c = currentText[i];
                textWithWord += c;

                if (c == ' ')
                {
                    word = textWithWord;
                }

                // Width is scaled by yRes / 800 to match the caller's comparison and draw scale.
                if ((_inGameFont.MeasureString(textWithWord).X * Settings.yRes / Divisor) >= length)
                {
                    list.Add(word);
                    textWithWord = textWithWord.Substring(word.Length);
                }
            }

            // Whatever remains after the last break is always added, so the result has at least
            // one entry.
            list.Add(textWithWord);
            return list;
        }

        /// <summary>
        /// Fills a rectangle by stretching a lazily created 1x1 white texture tinted by color *
        /// alpha. The texture is made on _device, so this path needs the full constructor; Dispose
        /// releases it when it exists.
        /// </summary>
        private void DrawRectangle(SpriteBatch sprite, Rectangle coords, Color color, float alpha)
        {
            if (_blackRectangleTexture2D == null)
            {
                _blackRectangleTexture2D = new Texture2D(_device, 1, 1);
                _blackRectangleTexture2D.SetData(new[] { Color.White });
            }

            sprite.Draw(_blackRectangleTexture2D, coords, color * alpha);
        }

        #endregion
    }
}
