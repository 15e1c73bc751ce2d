#region File Description
//-----------------------------------------------------------------------------
// GameScreen.cs
//
//-----------------------------------------------------------------------------
#endregion

#region Using Directives
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
#endregion

namespace MideRo.Screens.Manager
{
    /// <summary>
    /// Enum describes the screen transition state.
    /// </summary>
    public enum ScreenState
    {
        /// <summary>
        /// Set by Update while _transitionPosition is still moving toward 0.
        /// </summary>
        TransitionOn,
        /// <summary>
        /// Set by Update once the on-transition has reached 0 and the screen is not covered or
        /// exiting.
        /// </summary>
        Active,
        /// <summary>
        /// Used both while exiting and while fading under a covering screen.
        /// </summary>
        TransitionOff,
        /// <summary>
        /// Reached when a covered screen's position has reached 1.
        /// </summary>
        Hidden,
    }


    /// <summary>
    /// A screen is a single layer that has update and draw logic, and which
    /// can be combined with other layers to build up a complex menu system.
    /// For instance the main menu, the options menu, the "are you sure you
    /// want to quit" message box, and the main game itself are all implemented
    /// as screens.
    /// </summary>
    public abstract class GameScreen
    {
        #region Fields and Fields and Fields

        /// <summary>
        /// A zero duration makes UpdateTransition cover the whole range in one call, and a zero
        /// off-time makes ExitScreen remove the screen at once instead of fading.
        /// </summary>
        TimeSpan _transitionOnTime = TimeSpan.Zero;
        TimeSpan _transitionOffTime = TimeSpan.Zero;
        /// <summary>
        /// 0 means fully on and 1 fully off; starting at 1 makes a new screen fade in from fully
        /// off.
        /// </summary>
        float _transitionPosition = 1;

        private bool _isPopup = false;
        private ScreenState _screenState = ScreenState.TransitionOn;
        private bool _isExiting = false;
        /// <summary>
        /// Copied on every Update call and read by IsActive.
        /// </summary>
        private bool _otherScreenHasFocus;
        private ScreenManager _screenManager;
        private PlayerIndex? _controllingPlayer;
        private GestureType _enabledGestures = GestureType.None;
        private Vector2 _logoPosition;
        private float _scale;
        #endregion

        #region Properties

        public bool IsPopup
        {
            get { return _isPopup; }
            protected set { _isPopup = value; }
        }


        public TimeSpan TransitionOnTime
        {
            get { return _transitionOnTime; }
            protected set { _transitionOnTime = value; }
        }


        public TimeSpan TransitionOffTime
        {
            get { return _transitionOffTime; }
            protected set { _transitionOffTime = value; }
        }

        public float TransitionPosition
        {
            get { return _transitionPosition; }
            protected set { _transitionPosition = value; }
        }
 
        /// <summary>
        /// Inverse of the position, e.g. a position of 0.25 gives an alpha of 0.75.
        /// </summary>
        public float TransitionAlpha
        {
            get { return 1f - TransitionPosition; }
        }

        public ScreenState ScreenState
        {
            get { return _screenState; }
            protected set { _screenState = value; }
        }

        public bool IsExiting
        {
            get { return _isExiting; }
            protected internal set { _isExiting = value; }
        }

        /// <summary>
        /// An exiting screen is in TransitionOff, so it never counts as active, even if nothing
        /// else has focus.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return !_otherScreenHasFocus &&
                       (_screenState == ScreenState.TransitionOn || _screenState == ScreenState.Active);
            }
        }

        public ScreenManager ScreenManager
        {
            get { return _screenManager; }
            internal set { _screenManager = value; }
        }

        public PlayerIndex? ControllingPlayer
        {
            get { return _controllingPlayer; }
            internal set { _controllingPlayer = value; }
        }

        /// <summary>
        /// Setting gestures while the screen is not Active only stores the value; it is not pushed
        /// to the TouchPanel here.
        /// </summary>
        public GestureType EnabledGestures
        {
            get { return _enabledGestures; }
            protected set
            {
                _enabledGestures = value;

                // If we are the active screen, we want to 
                // enable the gestures.
                if (ScreenState == ScreenState.Active)
                    TouchPanel.EnabledGestures = value;
            }
        }

        public Vector2 LogoPosition { get { return _logoPosition; } }

        public float Scale { get { return _scale; } }

        /// <summary>
        /// Scales a 1071-pixel-wide logo from a 1920-pixel reference width and centres it
        /// horizontally, with its top at about 10% of the height. Example: 1280x720 gives scale
        /// 0.6667, logo width 714, x = 640 - 357 = 283, y = 72. LogoPosition and Scale stay zero
        /// until this runs.
        /// </summary>
        public void PrepareLogoPosition()
        {
            int yPosition = (int)(Settings.yRes * 0.100185);

            _scale = (float)Settings.xRes / 1920;

            float logoXSize = 1071 * _scale;
            int xPosition = (int)((Settings.xRes / 2d) - ((double)logoXSize / 2));

            _logoPosition = new Vector2(xPosition, yPosition);
        }
        #endregion

        #region Methods

        public virtual void LoadContent() { }

        public virtual void UnloadContent() { }

        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            _otherScreenHasFocus = otherScreenHasFocus;

            // Exiting forces TransitionOff and moves the position toward 1; when it reaches 1 the
            // screen removes itself from the manager.
            if (_isExiting)
            {
                _screenState = ScreenState.TransitionOff;

                if (!UpdateTransition(gameTime, _transitionOffTime, 1))
                {
                    ScreenManager.RemoveScreen(this);
                }
            }
            else if (coveredByOtherScreen)
            {
                // A covered screen fades off but stays in the manager; it becomes Hidden once
                // fully off.
                if (UpdateTransition(gameTime, _transitionOffTime, 1))
                {
                    _screenState = ScreenState.TransitionOff;
                }
                else
                {
                    _screenState = ScreenState.Hidden;
                }
            }
            else
            {
                // Otherwise the screen fades on toward 0 and becomes Active when it gets there.
                if (UpdateTransition(gameTime, _transitionOnTime, -1))
                {
                    _screenState = ScreenState.TransitionOn;
                }
                else
                {
                    _screenState = ScreenState.Active;
                }
            }
        }

        /// <summary>
        /// Moves the position by the share of the duration that elapsed this frame, in the given
        /// direction, and returns true while the transition is still in progress. Example: 16 ms
        /// elapsed with a 250 ms duration adds 0.064 per frame, so going from 1 to 0 takes about 16
        /// frames.
        /// </summary>
        private bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            float transitionDelta;

            // Avoids dividing by a zero duration; a step of 1 finishes the transition in a single
            // call.
            if (time == TimeSpan.Zero)
            {
                transitionDelta = 1;
            }
            else
            {
                transitionDelta = (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);
            }

            _transitionPosition += transitionDelta * direction;

            // Only the end in the direction of travel counts as finished, and only then is the
            // position clamped back into 0 to 1.
            if (((direction < 0) && (_transitionPosition <= 0)) ||
                ((direction > 0) && (_transitionPosition >= 1)))
            {
                _transitionPosition = MathHelper.Clamp(_transitionPosition, 0, 1);
                return false;
            }

            return true;
        }


        public virtual void HandleInput(InputState input) {}


        public virtual void Draw(GameTime gameTime) {}


        /// <summary>
        /// With no off-transition the screen is removed immediately; otherwise the flag makes later
        /// Update calls fade it out and then remove it.
        /// </summary>
        public void ExitScreen()
        {
            if (TransitionOffTime == TimeSpan.Zero)
            {
                ScreenManager.RemoveScreen(this);
            }
            else
            {
                _isExiting = true;
            }
        }

        /// <summary>
        /// Hook for screens to refresh their localized text; empty by default.
        /// </summary>
        public virtual void UpdateLanguage() { }
        #endregion
    }
}
