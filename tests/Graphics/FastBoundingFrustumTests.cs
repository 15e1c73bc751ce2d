using MideRo.Graphics;
using Microsoft.Xna.Framework;
using Xunit;

namespace MideRo.Tests.Graphics
{
    public class FastBoundingFrustumTests
    {
        // A camera at the origin looking down -Z; at depth 10 the view reaches about 7.36 to each side.
        private static readonly BoundingFrustum Frustum = new BoundingFrustum(
            Matrix.CreateLookAt(Vector3.Zero, -Vector3.UnitZ, Vector3.Up) *
            Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 16f / 9f, 0.1f, 100f));

        [Theory]
        [InlineData(0f, -10f, true)]    // inside
        [InlineData(0f, 10f, false)]    // behind the camera
        [InlineData(50f, -10f, false)]  // beside the view
        [InlineData(7.5f, -10f, true)]  // across the right plane
        [InlineData(0f, -100f, true)]   // across the far plane
        public void AgreesWithBoundingFrustum(float x, float z, bool visible)
        {
            var fast = new FastBoundingFrustum(Frustum);
            var center = new Vector3(x, 0, z);
            var box = new BoundingBox(center - Vector3.One, center + Vector3.One);
            var sphere = new BoundingSphere(center, 1f);

            Assert.Equal(visible, Frustum.Intersects(box));
            Assert.Equal(visible, fast.Intersects(box));
            Assert.Equal(visible, Frustum.Intersects(sphere));
            Assert.Equal(visible, fast.Intersects(sphere));
        }
    }
}
