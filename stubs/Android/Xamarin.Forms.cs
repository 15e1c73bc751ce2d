// Stand-in: Xamarin.Forms' Android entry points that the game calls. There is no browser here: an address to open
// is written to the console.
using System;
using Android.Content;
using Android.OS;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>
        /// Nothing to set up: Device.OpenUri, the only service called, needs none here.
        /// </summary>
        public static void Init(Context activity, Bundle bundle)
        {
        }
    }

    public static class Device
    {
        public static void OpenUri(Uri uri)
        {
            Console.WriteLine("Open: " + uri.AbsoluteUri);
        }
    }
}
