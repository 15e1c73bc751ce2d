/*
 * Checks InputState's new-press rule over three updates: nothing held, then player three's Back
 * button held, then still held. Only the middle frame reports a new press, and only for player
 * three.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Xunit;

namespace MideRo.Tests.Core
{
    public class InputStateTests
    {
        private static GamePadState[] Pads(int pressingPlayer)
        {
            // One default state, with nothing pressed, for each input slot; a pressingPlayer of -1
            // leaves them all that way.
            var pads = new GamePadState[InputState.MaxInputs];
            if (pressingPlayer >= 0)
            {
                pads[pressingPlayer] = new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, Buttons.Back);
            }
            return pads;
        }

        [Fact]
        public void ButtonIsNewlyPressedOnlyInTheFrameItGoesDown()
        {
            var input = new InputState();
            PlayerIndex player;

            input.Update(Pads(-1), new TouchCollection());
            Assert.False(input.IsNewButtonPress(Buttons.Back, null, out player));

            input.Update(Pads(2), new TouchCollection());
            Assert.True(input.IsNewButtonPress(Buttons.Back, null, out player));
            Assert.Equal(PlayerIndex.Three, player);
            // Naming player One checks only that pad, so player three's press is not seen.
            Assert.False(input.IsNewButtonPress(Buttons.Back, PlayerIndex.One, out player));

            // Held down: no longer new.
            input.Update(Pads(2), new TouchCollection());
            Assert.False(input.IsNewButtonPress(Buttons.Back, PlayerIndex.Three, out player));
        }
    }
}
