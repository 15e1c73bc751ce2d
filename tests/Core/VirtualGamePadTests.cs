/*
 * Checks that VirtualGamePad's stick keeps steering after its finger slides out of the area where
 * it was taken, while a second finger presses a button in the same frame. The pad is built on the
 * graphics device and screen manager of a shared started-game fixture. The ThePursuit level is
 * loaded from the test output and set as the pad's level.
 */
using System;
using System.IO;
using System.Xml.Linq;
using MideRo.Phone;
using MideRo.Tests.Levels;
using MideRo.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Xunit;

namespace MideRo.Tests.Core
{
    /// <summary>
    /// xUnit passes this collection's shared fixture, a LevelFileTests.Device, to the constructor.
    /// </summary>
    [Collection("Started game")]
    public class VirtualGamePadTests
    {
        private readonly LevelFileTests.Device _device;

        public VirtualGamePadTests(LevelFileTests.Device device)
        {
            _device = device;
        }

        [Fact]
        public void AHeldStickKeepsItsWideAreaWhileAnotherFingerPressesAButton()
        {
            var device = _device.GraphicsDevice;
            var pad = new VirtualGamePad(device.PresentationParameters, new Vector2(800, 480), Matrix.Identity,
                new ContentManager(_device.ScreenManager.Game.Services, "Content"));
            pad.Level = new Level(new GameServiceContainer(), null, device, new BasicEffect(device),
                XElement.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "Data", "Levels", "ThePursuit.xml")), _device.PostProcessingShader, false, null);

            // The stick is taken inside its small area, then slid right beyond it while the jump button is pressed too.
            pad.GetState(new TouchCollection(new[] { new TouchLocation(1, TouchLocationState.Pressed, new Vector2(180, 350)) }), new GamePadState(), null);
            var state = pad.GetState(new TouchCollection(new[]
            {
                new TouchLocation(2, TouchLocationState.Pressed, new Vector2(600, 400)),
                new TouchLocation(1, TouchLocationState.Moved, new Vector2(250, 350))
            }), new GamePadState(), null);

            // Finger 1 moved from (180, 350) to (250, 350), 70 pixels to the right, and must still
            // give DPad right, while finger 2 at (600, 400) gives A.
            Assert.Equal((ButtonState.Pressed, true), (state.DPad.Right, state.IsButtonDown(Buttons.A)));
        }
    }
}
