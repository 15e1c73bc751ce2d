/*
 * Checks Water's in-water test against a rectangle from x 0 to 10 and z 0 to -10, with its surface
 * at y 2, and checks that a Water with no rectangle defined contains nothing.
 */
using MideRo.Graphics.Water;
using Microsoft.Xna.Framework;
using Xunit;

namespace MideRo.Tests.Graphics
{
    public class WaterTests
    {
        [Fact]
        public void PositionIsInWaterOnlyInsideTheRectangleAndNotAboveTheSurface()
        {
            // Level Z runs negative: z1 is the near edge, z2 the far one.
            var water = new Water(null);
            water.DefineWaterRectanglePointsOnly(0, 0, 10, -10, 2);

            Assert.True(water.IsExactlyInWaterBounds(new Vector3(5, 1, -5)));
            // A corner at surface height still counts, so the bounds include their edges, while
            // 0.1 past any side or above the surface is out.
            Assert.True(water.IsExactlyInWaterBounds(new Vector3(10, 2, -10)));
            Assert.False(water.IsExactlyInWaterBounds(new Vector3(10.1f, 1, -5)));
            Assert.False(water.IsExactlyInWaterBounds(new Vector3(5, 1, 0.1f)));
            Assert.False(water.IsExactlyInWaterBounds(new Vector3(5, 1, -10.1f)));
            Assert.False(water.IsExactlyInWaterBounds(new Vector3(5, 2.1f, -5)));
        }

        [Fact]
        public void NothingIsInWaterBeforeARectangleIsDefined()
        {
            Assert.False(new Water(null).IsExactlyInWaterBounds(Vector3.Zero));
        }
    }
}
