/*
 * Draws an on-screen touch gamepad over a level and turns touches into a GamePadState. The
 * constructor loads the textures and sizes every rectangle from the device resolution in Settings.
 * Draw shows only a skip button during cut scenes; otherwise it shows the pad, the options button
 * and a touch marker. GetState is called each frame: it maps every touch through the inverted
 * global transformation into fixed layout coordinates and hit-tests direction and button zones,
 * then merges the real gamepad's buttons. _lastTimeJoyTouched and the marker rectangle carry over
 * between calls, and Level must be set before any touch reaches GetState.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MideRo.Localization;
using MideRo.Others;
using MideRo.Player;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;


namespace MideRo.Phone
{
    class VirtualGamePad
    {
        /// <summary>
        /// Base layout size, the divisor for horScaling and verScaling.
        /// </summary>
        readonly Vector2 _baseScreenSize;
        /// <summary>
        /// Holds the inverse of the matrix passed in, so each touch maps from device pixels back
        /// into the layout coordinates the hit zones use.
        /// </summary>
        Matrix _globalTransformation;
        readonly Texture2D _virtualGamepadTex;
        readonly Rectangle _virtualGamepadTexRectangle;
        readonly Texture2D _touchTex;
        readonly Texture2D _skipButtonTexEn;
        readonly Texture2D _skipButtonTexPl;
        readonly Texture2D _skipButtonTexFr;
        readonly Rectangle _optionsButtonTexRectangle;
        readonly Texture2D _optionsButtonTexEnFr;
        readonly Texture2D _optionsButtonTexPl;

        readonly Rectangle _skipButtonTexRectangle;

        /// <summary>
        /// Draw skips everything while this is null, but GetState reads Level.LevelKind for every
        /// pressed or moved touch without a null check.
        /// </summary>
        public Level Level { get; set; }
        /// <summary>
        /// Picks the skip texture by Settings.Language on every read; any language not listed falls
        /// back to English.
        /// </summary>
        private Texture2D _skipButtonTex
        {
            get
            {
                switch (Settings.Language)
                {
                    case LocalizationLanguages.English:
                        return _skipButtonTexEn;
                    case LocalizationLanguages.French:
                        return _skipButtonTexFr;
                    case LocalizationLanguages.Polish:
                        return _skipButtonTexPl;
                    default:
                        return _skipButtonTexEn;
                }
            }
        }

        /// <summary>
        /// Polish has its own options texture; every other language shares the EnFr one.
        /// </summary>
        private Texture2D _optionsButtonTex
        {
            get
            {
                if (Settings.Language == LocalizationLanguages.Polish)
                    return _optionsButtonTexPl;
                else
                    return _optionsButtonTexEnFr;
            }
        }

        /// <summary>
        /// Current marker rectangle in screen pixels. GetState moves it to the touch point and puts
        /// it back at _defaultPositionRectangle when nothing is pressed.
        /// </summary>
        private Rectangle _touchTexRectagle;
        /// <summary>
        /// Resting centre of the stick marker in an 800x480 layout. The constructor scales it to
        /// the device on Android.
        /// </summary>
        private Point _defaultPosition480 = new Point(115, 335);
        /// <summary>
        /// Marker width and height in pixels, set to 104 by 104 in the constructor; it is not a
        /// ratio.
        /// </summary>
        Point _touchTexScaling;
        readonly Color _color;
        const float Opacity = 0.55f;
        readonly PresentationParameters _presentationParameters;
        /// <summary>
        /// Marker rectangle at rest, computed once in the constructor and restored by GetState.
        /// </summary>
        readonly Rectangle _defaultPositionRectangle;
        float _secondsSinceLastInput;
        float horScaling;
        float verScaling;

        /// <summary>
        /// Settings must already hold the device resolution, phone type and language, because the
        /// rectangles and the language-picked textures are fixed here.
        /// </summary>
        public VirtualGamePad(PresentationParameters pp, Vector2 baseScreenSize, Matrix globalTransformation, ContentManager content)
        {
            _baseScreenSize = baseScreenSize;
            // Inverted once here, so each touch needs only one Transform call.
            _globalTransformation = Matrix.Invert(globalTransformation);
            _virtualGamepadTex = content.Load<Texture2D>("Interface/virtualGamepad");
            _touchTex = content.Load<Texture2D>("Interface/ui_touchplace");
            _skipButtonTexEn = content.Load<Texture2D>("Interface/skip/skipButton");
            _skipButtonTexPl = content.Load<Texture2D>("Interface/skip/skipButtonPl");
            _skipButtonTexFr = content.Load<Texture2D>("Interface/skip/skipButtonFr");
            _optionsButtonTexEnFr = content.Load<Texture2D>("Interface/options/optionsEnFr");
            _optionsButtonTexPl = content.Load<Texture2D>("Interface/options/optionsPl");
            // Starts at float.MaxValue to mean no input yet; adding frame times leaves it there
            // until NotifyPlayerIsMoving resets it.
            _secondsSinceLastInput = float.MaxValue;
            _presentationParameters = pp;

            // Ratios from base coordinates to device pixels, used to place the touch marker on
            // other phone types.
            horScaling = Settings.xDeviceRes / _baseScreenSize.X;
            verScaling = Settings.yDeviceRes / _baseScreenSize.Y;

            // The pad texture is stretched over the whole device screen.
            _virtualGamepadTexRectangle = new Rectangle(0, 0, Settings.xDeviceRes, Settings.yDeviceRes);


            // Ratio of the device to an 800x480 layout: a 1280x720 device gives (1.6, 1.5).
            var currResolutionScaling = new Vector2(Settings.xDeviceRes / 800.0f, Settings.yDeviceRes / 480.0f);

            // The options button sits at x 0, y 50 unscaled. Its size is the texture picked for
            // the language at construction times the ratio above, so a 200x60 texture becomes
            // 320x90 on 1280x720.
            _optionsButtonTexRectangle = new Rectangle(0, 50, (int)(_optionsButtonTex.Width * currResolutionScaling.X), (int)(_optionsButtonTex.Height * currResolutionScaling.Y));

            _touchTexScaling = new Point(104, 104);

            // Color.Multiply scales all four channels, alpha included, by 0.55, so each texture is
            // drawn tinted at about 55 percent.
            _color = Color.Multiply(Color.White, Opacity);
            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
            {
                // Multiplies before dividing so the integer maths keeps precision. On 1280x720: X
                // = 115*1280/800 - 52 = 132 and Y = 335*720/480 - 52 = 502 - 52 = 450, which
                // centres the 104-pixel marker on the scaled point.
                _defaultPositionRectangle = new Rectangle(new Point(_defaultPosition480.X * Settings.xDeviceRes / 800 - _touchTexScaling.X / 2, _defaultPosition480.Y * Settings.yDeviceRes / 480 - _touchTexScaling.Y / 2), _touchTexScaling);
            }
            else if (Settings.ResolutionKind == ResolutionKinds.r480p)
            {
                // At 480p the layout point is used as is, giving a corner of (63, 283).
                _defaultPositionRectangle = new Rectangle(new Point(_defaultPosition480.X - _touchTexScaling.X / 2, _defaultPosition480.Y - _touchTexScaling.Y / 2), _touchTexScaling);
            }
            else
            {
                // Fixed anchor for other resolutions; unlike the Android branch it is not scaled
                // by the device size.
                _defaultPositionRectangle = new Rectangle(new Point(190 - _touchTexScaling.X / 2, 534 - _touchTexScaling.Y / 2), _touchTexScaling);
            }

            // Fixed at (15, 65) and enlarged 1.6 times whatever the resolution; the casts truncate
            // the size.
            _skipButtonTexRectangle = new Rectangle(15, 65, (int)(_skipButtonTex.Width * 1.6), (int)(_skipButtonTex.Height * 1.6));
            _touchTexRectagle = _defaultPositionRectangle;
        }

        /// <summary>
        /// Resets the counter that Update grows each frame.
        /// </summary>
        public void NotifyPlayerIsMoving()
        {
            _secondsSinceLastInput = 0;
        }

        /// <summary>
        /// Adds the frame's elapsed seconds; from float.MaxValue the sum stays at float.MaxValue.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _secondsSinceLastInput += dt;
        }

        /// <summary>
        /// Expects the caller to have begun the sprite batch. The marker is drawn last, so it lies
        /// over the pad.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            if (Level != null)
            {
                if (Level.LevelKind == LevelKind.CutScene)
                {
                    spriteBatch.Draw(_skipButtonTex, _skipButtonTexRectangle, _color);
                }
                else
                {
                    spriteBatch.Draw(_virtualGamepadTex, _virtualGamepadTexRectangle, _color);
                    spriteBatch.Draw(_optionsButtonTex, _optionsButtonTexRectangle, _color);
                    spriteBatch.Draw(_touchTex, _touchTexRectagle, _color);
                }
            }

        }
        /// <summary>
        /// Whether the previous call ended with a stick zone touched; it picks the wide or the
        /// narrow zone set in GetState.
        /// </summary>
        bool _lastTimeJoyTouched;
        /// <summary>
        /// Returns a synthetic GamePadState from touches plus the real pad. When a cut-scene touch
        /// hits the skip button, player is dereferenced, so it must be non-null then.
        /// </summary>
        public GamePadState GetState(TouchCollection touchState, GamePadState gpState, Player.Player player)
        {
            Buttons buttons = 0;
            var directions = new List<Buttons>();
            bool wasMoveTouched = false;

            // With no touches at all the stick is released, so the next touch must hit the narrow
            // zones again.
            if (!touchState.Any())
                _lastTimeJoyTouched = false;
            // Snapshot, so every touch in this call is tested against the same zone set even after
            // the loop changes _lastTimeJoyTouched.
            bool joyTouchedBefore = _lastTimeJoyTouched;

            foreach (TouchLocation tl in touchState)
            {
                // Released touches are skipped; only pressed or moved ones count.
                if ((tl.State == TouchLocationState.Pressed || tl.State == TouchLocationState.Moved))
                {
                    var position = tl.Position;
                    Vector2.Transform(ref position, ref _globalTransformation, out position);
                    if (Level.LevelKind != LevelKind.CutScene)
                    {
                        // While the stick is held, a wider area keeps it active
                        if (joyTouchedBefore)
                        {
                            // Wide zones: up is x 0..311 with y 151..321, down y 386..480, left x
                            // 0..94, right x 144..311. They overlap, so (50, 200) sets both up and
                            // left for a diagonal.
                            if (position.X >= 0 && position.X <= 311 && position.Y >= 151 && position.Y <= 151 + 170)
                            {
                                buttons |= Buttons.DPadUp;
                                directions.Add(Buttons.DPadUp);
                                wasMoveTouched = true;
                            }
                            if (position.X >= 0 && position.X <= 311 && position.Y >= 480 - 94 && position.Y <= 480)
                            {
                                buttons |= Buttons.DPadDown;
                                directions.Add(Buttons.DPadDown);
                                wasMoveTouched = true;
                            }
                            if (position.X >= 0 && position.X <= 311 - 217 && position.Y >= 151 && position.Y <= 480)
                            {
                                buttons |= Buttons.DPadLeft;
                                directions.Add(Buttons.DPadLeft);
                                wasMoveTouched = true;
                            }
                            if (position.X >= 144 && position.X <= 311 && position.Y >= 151 && position.Y <= 480)
                            {
                                buttons |= Buttons.DPadRight;
                                directions.Add(Buttons.DPadRight);
                                wasMoveTouched = true;
                            }
                        }
                        else
                        {
                            // Narrow zones: up y 251..321, down y 386..460, left x 21..94, right x
                            // 144..211. A touch at the stick centre, such as (100, 350), hits
                            // none, gives no movement and clears _lastTimeJoyTouched.
                            if (position.X >= 21 && position.X <= 211 && position.Y >= 251 && position.Y <= 321)
                            {
                                buttons |= Buttons.DPadUp;
                                directions.Add(Buttons.DPadUp);
                                wasMoveTouched = true;
                            }
                            if (position.X >= 21 && position.X <= 211 && position.Y >= 386 && position.Y <= 460)
                            {
                                buttons |= Buttons.DPadDown;
                                directions.Add(Buttons.DPadDown);
                                wasMoveTouched = true;
                            }
                            if (position.X >= 21 && position.X <= 21 + 73 && position.Y >= 251 && position.Y <= 460)
                            {
                                buttons |= Buttons.DPadLeft;
                                directions.Add(Buttons.DPadLeft);
                                wasMoveTouched = true;
                            }
                            if (position.X >= 211 - 67 && position.X <= 211 && position.Y >= 251 && position.Y <= 460)
                            {
                                buttons |= Buttons.DPadRight;
                                directions.Add(Buttons.DPadRight);
                                wasMoveTouched = true;
                            }
                        }

                        // wasMoveTouched is never cleared inside the loop. After one touch hits
                        // the stick, later touches in the same call also take this branch and move
                        // the marker to their own point.
                        if (wasMoveTouched)
                        {
                            _lastTimeJoyTouched = true;
                            // On other phones, with a base of 800x480 and a 1280x720 device, the
                            // layout point (100, 300) puts the marker corner at ((100-52)*1.6,
                            // (300-52)*1.5) = (76, 372).
                            if (Settings.PhoneType == FennoLia.Phone.PhoneType.Android)
                            {
                                // Android phones place the marker at the raw device touch point;
                                // others convert the layout position back with horScaling and
                                // verScaling.
                                _touchTexRectagle = new Rectangle(new Point((int)(tl.Position.X - _touchTexScaling.X / 2), (int)(tl.Position.Y - _touchTexScaling.Y / 2)), _touchTexScaling);
                            }
                            else
                                _touchTexRectagle = new Rectangle(new Point((int)((position.X - _touchTexScaling.X / 2) * horScaling), (int)((position.Y - _touchTexScaling.Y / 2) * verScaling)), _touchTexScaling);
                        }
                        else
                        {
                            // Touched outside the stick - the stick has to be touched again
                            _lastTimeJoyTouched = false;
                        }

                        // X
                        if (position.X >= 641 && position.X <= 732 && position.Y >= 250 && position.Y <= 345)
                        {
                            // Button zones are tested for every touch whatever the stick result,
                            // so one finger can steer while another presses a button.
                            buttons |= Buttons.X;
                        }

                        // Y
                        if (position.X >= 680 && position.X <= 771 && position.Y >= 366 && position.Y <= 460)
                        {
                            buttons |= Buttons.Y;
                        }

                        // Start
                        if (position.X >= 0 && position.X <= 175 && position.Y >= 50 && position.Y <= 98)
                        {
                            buttons |= Buttons.Start;
                        }

                        // A
                        if (position.X >= 553 && position.X <= 645 && position.Y >= 346 && position.Y <= 441)
                        {
                            // A lies left of X and below it; their x ranges meet at 641..645 but
                            // their y ranges do not, so one touch cannot press both.
                            buttons |= Buttons.A;
                        }

                        // B
                        if (position.X >= 800 - 184 && position.X <= 800 && position.Y >= 0 && position.Y <= 48)
                        {
                            // B covers the strip across the top right corner, x 616..800 and y
                            // 0..48.
                            buttons |= Buttons.B;
                        }
                    }
                    else if (_skipButtonTexRectangle.Contains(tl.Position))
                    {
                        // The skip test uses the untransformed tl.Position, unlike the other
                        // zones. It only sets PostponedEndLevel; touches elsewhere in a cut scene
                        // do nothing.
                        player.PostponedEndLevel = true;
                    }
                }

            }
            // ORs in the hardware pad's buttons, so a press from either source counts; hardware
            // d-pad presses get into the result only through these flags.
            buttons |=
                (gpState.Buttons.A == ButtonState.Pressed ? Buttons.A : 0)
                | (gpState.Buttons.B == ButtonState.Pressed ? Buttons.B : 0)
                | (gpState.Buttons.X == ButtonState.Pressed ? Buttons.X : 0)
                | (gpState.Buttons.Y == ButtonState.Pressed ? Buttons.Y : 0)
                | (gpState.Buttons.Start == ButtonState.Pressed ? Buttons.Start : 0)
                | (gpState.Buttons.Back == ButtonState.Pressed ? Buttons.Back : 0)
                | (gpState.IsButtonDown(Buttons.DPadDown) ? Buttons.DPadDown : 0)
                | (gpState.IsButtonDown(Buttons.DPadLeft) ? Buttons.DPadLeft : 0)
                | (gpState.IsButtonDown(Buttons.DPadRight) ? Buttons.DPadRight : 0)
                | (gpState.IsButtonDown(Buttons.DPadUp) ? Buttons.DPadUp : 0)
                | (gpState.Buttons.BigButton == ButtonState.Pressed ? Buttons.BigButton : 0)
                | (gpState.Buttons.LeftShoulder == ButtonState.Pressed ? Buttons.LeftShoulder : 0)
                | (gpState.Buttons.RightShoulder == ButtonState.Pressed ? Buttons.RightShoulder : 0)
                | (gpState.Buttons.LeftStick == ButtonState.Pressed ? Buttons.LeftStick : 0)
                | (gpState.Buttons.RightStick == ButtonState.Pressed ? Buttons.RightStick : 0);

            var newButton = new GamePadButtons(buttons);

            // DPad is filled only from directions collected from touches.
            var newDpad = new GamePadDPad(
                directions.Contains(Buttons.DPadUp) ? ButtonState.Pressed : ButtonState.Released,
                directions.Contains(Buttons.DPadDown) ? ButtonState.Pressed : ButtonState.Released,
                directions.Contains(Buttons.DPadLeft) ? ButtonState.Pressed : ButtonState.Released,
                directions.Contains(Buttons.DPadRight) ? ButtonState.Pressed : ButtonState.Released
                );



            // The marker goes back to rest only when no button from any source is held. Releasing
            // the stick while holding A leaves the marker at its last point until A is also
            // released.
            if (buttons == 0)
            {
                _touchTexRectagle = _defaultPositionRectangle;
            }

            // Thumbsticks and triggers pass through from the hardware state unchanged.
            return new GamePadState(gpState.ThumbSticks, gpState.Triggers, newButton, newDpad);
        }
    }
}
