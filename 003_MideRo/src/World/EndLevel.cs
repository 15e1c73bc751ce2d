/*
 * Holds one level's outcome: points, time, whether it was submitted, and average, minimum and
 * maximum FPS.
 */
using System;

namespace MideRo.World
{
    public class EndLevel
    {
        public int Points { get; set; }
        public TimeSpan Time { get; set; }

        public bool IsResultSubmitted { get; set; }

        public int AverageFps { get; set; }
        public int MinFps { get; set; }
        public int MaxFps { get; set; }

    }
}
