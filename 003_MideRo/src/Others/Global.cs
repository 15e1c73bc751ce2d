/*
 * Holds the phone setting enums for frame rate, quality, resolution and view distance.
 * PhoneFpsKinds values are the frame rates themselves, so a cast gives 24, 30 or 60 directly.
 */
namespace MideRo.Others
{
    public enum PhoneFpsKinds
    {
        LowFps = 24,
        MediumFps = 30,
        HighFps = 60
    }

    public enum PhoneQualityLevels
    {
        /// <summary>
        /// The two ultra-low-CPU levels are negative, so comparing values numerically still orders
        /// all seven levels below VeryLow.
        /// </summary>
        UltraLow_UltraLowCpu = -2,
        Low_UltraLowCpu = -1,
        VeryLow = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        VeryHigh = 4
    }

    public enum ResolutionKinds
    {
        Other,
        r480p,
        r720p,
        r1080p
    }

    public enum ResolutionPreferred
    {
        r300p,
        r480p,
        r540p,
        r600p,
        r720p
    }

    public enum ViewDistanceEnum
    {
        VeryLow,
        Low,
        Medium,
        High,
        VeryHigh,
        Ultra,
        Extreme
    }
}
