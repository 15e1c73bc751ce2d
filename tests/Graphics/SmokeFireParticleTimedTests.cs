/*
 * Checks that a timed explosion added to SmokeFireParticleManager is active and has started
 * drawing after the first update, and is inactive once its 50 ms display time has passed.
 */
using System;
using System.Threading;
using MideRo.Graphics.SmokeFireParticles;
using Microsoft.Xna.Framework;
using Xunit;

namespace MideRo.Tests.Graphics
{
    public class SmokeFireParticleTimedTests
    {
        [Fact]
        public void TimedExplosionStopsAfterItsDisplayTime()
        {
            // The game is never run, so its particle systems load no content and need no GPU.
            using var game = new Game();
            var manager = new SmokeFireParticleManager(game, game.Content);
            var explosion = new SmokeFireParticleTimed(SmokeFireParticleState.Explosions, Vector3.Zero, true, TimeSpan.FromMilliseconds(50));
            manager.AddShortTerm(explosion);
            var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));

            manager.Update(frame);
            Assert.True(explosion.IsActive);
            Assert.NotNull(explosion.StartDrawingTime);

            // Both updates get the same GameTime, so only real time passes between them: this 100
            // ms sleep, twice the display time.
            Thread.Sleep(100);
            manager.Update(frame);
            Assert.False(explosion.IsActive);
        }
    }
}
