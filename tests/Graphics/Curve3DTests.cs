using MideRo.Logics;
using Microsoft.Xna.Framework;
using Xunit;

namespace MideRo.Tests.Graphics
{
    public class Curve3DTests
    {
        [Fact]
        public void PassesThroughItsPointsAndRunsBackPastTheLast()
        {
            var curve = new Curve3D();
            curve.AddPoint(new Vector3(99, 99, 99), 5000);
            curve.Clear();
            curve.AddPoint(new Vector3(0, 0, 0), 0);
            curve.AddPoint(new Vector3(10, 5, 0), 1000);
            curve.AddPoint(new Vector3(20, 0, 10), 2000);
            curve.SetTangents();

            AssertNear(new Vector3(10, 5, 0), curve.GetPointOnCurve(1000));
            // Smooth tangents carry the middle point's speed through it: X keeps rising evenly.
            Assert.InRange(curve.GetPointOnCurve(1250).X, 12.4f, 12.6f);
            // 500 ms past the last point it is back where it was 500 ms before it.
            AssertNear(curve.GetPointOnCurve(1500), curve.GetPointOnCurve(2500));
        }

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"expected {expected}, got {actual}");
        }
    }
}
