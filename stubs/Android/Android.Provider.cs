// Stand-in: Android.Provider.Settings.Secure, the member that the game calls.
using System;
using System.Security.Cryptography;
using System.Text;
using Android.Content;

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// Knows only the device's id: 16 hex digits that stay the same on this machine. Null for any other name,
            /// as for a setting that is not there.
            /// </summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                if (name != AndroidId)
                {
                    return null;
                }
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }
    }
}
