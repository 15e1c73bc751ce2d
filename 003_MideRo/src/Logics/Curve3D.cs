using Microsoft.Xna.Framework;

namespace MideRo.Logics
{
    /// <summary>
    /// A smooth path through timed 3D points: one curve per axis. Past its last point the path runs
    /// back to the first and forth again, so a time that keeps growing keeps moving along it.
    /// </summary>
    public class Curve3D
    {
        private readonly Curve _curveX = new Curve();
        private readonly Curve _curveY = new Curve();
        private readonly Curve _curveZ = new Curve();

        public Curve3D()
        {
            foreach (var curve in new[] { _curveX, _curveY, _curveZ })
            {
                curve.PreLoop = CurveLoopType.Oscillate;
                curve.PostLoop = CurveLoopType.Oscillate;
            }
        }

        public void Clear()
        {
            _curveX.Keys.Clear();
            _curveY.Keys.Clear();
            _curveZ.Keys.Clear();
        }

        public void AddPoint(Vector3 point, float time)
        {
            _curveX.Keys.Add(new CurveKey(time, point.X));
            _curveY.Keys.Add(new CurveKey(time, point.Y));
            _curveZ.Keys.Add(new CurveKey(time, point.Z));
        }

        /// <summary>
        /// Without tangents the curve is flat at every point; call this after the last AddPoint.
        /// </summary>
        public void SetTangents()
        {
            _curveX.ComputeTangents(CurveTangent.Smooth);
            _curveY.ComputeTangents(CurveTangent.Smooth);
            _curveZ.ComputeTangents(CurveTangent.Smooth);
        }

        public Vector3 GetPointOnCurve(float time)
        {
            return new Vector3(_curveX.Evaluate(time), _curveY.Evaluate(time), _curveZ.Evaluate(time));
        }
    }
}
