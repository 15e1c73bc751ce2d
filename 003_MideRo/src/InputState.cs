using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace MideRo
{
    /// <summary>
    /// Reads the gamepads and the touch screen once per frame, and keeps the previous gamepad
    /// states so a press can be told apart from a held button.
    /// </summary>
    public class InputState
    {
        public const int MaxInputs = 4;

        private readonly GamePadState[] _currentGamePadStates = new GamePadState[MaxInputs];
        private readonly GamePadState[] _lastGamePadStates = new GamePadState[MaxInputs];

        public TouchCollection TouchState { get; private set; }

        public void Update()
        {
            var gamePadStates = new GamePadState[MaxInputs];
            for (int i = 0; i < MaxInputs; i++)
            {
                gamePadStates[i] = GamePad.GetState((PlayerIndex)i);
            }
            Update(gamePadStates, TouchPanel.GetState());
        }

        internal void Update(GamePadState[] gamePadStates, TouchCollection touchState)
        {
            for (int i = 0; i < MaxInputs; i++)
            {
                _lastGamePadStates[i] = _currentGamePadStates[i];
                _currentGamePadStates[i] = gamePadStates[i];
            }
            TouchState = touchState;
        }

        /// <summary>
        /// A button is newly pressed when it is down now and was up in the previous frame. With no
        /// controlling player every player is checked, and playerIndex names the one that pressed.
        /// </summary>
        public bool IsNewButtonPress(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                playerIndex = controllingPlayer.Value;
                int i = (int)playerIndex;
                return _currentGamePadStates[i].IsButtonDown(button) && _lastGamePadStates[i].IsButtonUp(button);
            }

            for (int i = 0; i < MaxInputs; i++)
            {
                if (IsNewButtonPress(button, (PlayerIndex)i, out playerIndex))
                {
                    return true;
                }
            }
            playerIndex = PlayerIndex.One;
            return false;
        }
    }
}
