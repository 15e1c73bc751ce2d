using Microsoft.Xna.Framework;

namespace MideRo.Graphics
{
    /// <summary>
    /// The six planes of a camera frustum kept as plain floats, for the many culling tests made
    /// each frame. It answers as BoundingFrustum.Intersects does: a shape is culled only when it
    /// lies wholly in front of one plane (the planes face out of the frustum).
    /// </summary>
    public class FastBoundingFrustum
    {
        private readonly float[] _normalX = new float[6];
        private readonly float[] _normalY = new float[6];
        private readonly float[] _normalZ = new float[6];
        private readonly float[] _d = new float[6];

        public FastBoundingFrustum(BoundingFrustum frustum)
        {
            Plane[] planes = { frustum.Near, frustum.Far, frustum.Left, frustum.Right, frustum.Top, frustum.Bottom };
            for (int i = 0; i < 6; i++)
            {
                _normalX[i] = planes[i].Normal.X;
                _normalY[i] = planes[i].Normal.Y;
                _normalZ[i] = planes[i].Normal.Z;
                _d[i] = planes[i].D;
            }
        }

        public bool Intersects(BoundingBox box)
        {
            for (int i = 0; i < 6; i++)
            {
                // The corner deepest behind the plane; if even it is in front, the whole box is.
                float x = _normalX[i] >= 0 ? box.Min.X : box.Max.X;
                float y = _normalY[i] >= 0 ? box.Min.Y : box.Max.Y;
                float z = _normalZ[i] >= 0 ? box.Min.Z : box.Max.Z;
                if (_normalX[i] * x + _normalY[i] * y + _normalZ[i] * z + _d[i] > 0)
                {
                    return false;
                }
            }
            return true;
        }

        public bool Intersects(BoundingSphere sphere)
        {
            for (int i = 0; i < 6; i++)
            {
                if (_normalX[i] * sphere.Center.X + _normalY[i] * sphere.Center.Y + _normalZ[i] * sphere.Center.Z + _d[i] > sphere.Radius)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
