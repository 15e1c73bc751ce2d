/*
 * Holds the minimum and maximum corners of a box as two public, mutable vectors.
 */
using Microsoft.Xna.Framework;

namespace MideRo.Others
{
    public class BoundingBoxSimplified
    {
        public Vector3 Min, Max;
        public BoundingBoxSimplified(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }
    }
}
