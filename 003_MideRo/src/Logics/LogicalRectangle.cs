/*
 * Integer rectangle on the X/Z plane whose constructor orders the corners so that X1 <= X2 and Z1
 * <= Z2, with both Contains overloads including the edges.
 */
namespace MideRo.Logics
{
    public class LogicalRectangle
    {
        public int X1 { get; private set; }

        public int X2 { get; private set; }

        public int Z1 { get; private set; }

        public int Z2 { get; private set; }

        /// <summary>
        /// Corners may arrive in any order: (5, 1, 2, 3) gives X1=2, X2=5, Z1=1, Z2=3.
        /// </summary>
        public LogicalRectangle(int x1, int z1, int x2, int z2)
        {
            if (x1 < x2)
            {
                X1 = x1;
                X2 = x2;
            }
            else
            {
                X1 = x2;
                X2 = x1;
            }

            if (z1 < z2)
            {
                Z1 = z1;
                Z2 = z2;
            }
            else
            {
                Z1 = z2;
                Z2 = z1;
            }
        }

        public bool Contains(int x, int z)
        {
            if (x >= X1 && x <= X2 && z >= Z1 && z <= Z2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Floats are compared against integer bounds, so with X2=5 a value of 5.0 is inside but
        /// 5.01 is not.
        /// </summary>
        public bool Contains(float x, float z)
        {
            if (x >= X1 && x <= X2 && z >= Z1 && z <= Z2)
            {
                return true;
            }

            return false;
        }
    }
}
