using System;

namespace FennoLia.Others
{
    public static class RandomExtensions
    {
        /// <summary>
        /// A normally distributed value (Box-Muller transform). 1 - NextDouble() lies in (0, 1],
        /// so the logarithm is always defined.
        /// </summary>
        public static float NextGaussianFloat(this Random random, float mean, float standardDeviation)
        {
            double u1 = 1.0 - random.NextDouble();
            double u2 = random.NextDouble();
            double standardNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
            return (float)(mean + standardDeviation * standardNormal);
        }
    }
}
