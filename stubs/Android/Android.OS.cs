// Stand-in: Android.OS, the members that the game calls. The device is the machine this runs on.
using System;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        P = 28
    }

    public static class Build
    {
        /// <summary>
        /// Android's value for a property that the device does not set.
        /// </summary>
        public static string Manufacturer => "unknown";

        public static string Model => Environment.MachineName;

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }
}
