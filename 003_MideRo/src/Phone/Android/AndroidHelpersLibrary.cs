/*
 * Gives platform services to the shared game code: downloading text, reading the device model,
 * maker and UI culture, toggling keep-screen-on on an Activity's window, and opening web pages.
 * Several members return fixed values or have empty bodies.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using MideRo.Phone.Abstract;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MideRo.Phone.Android
{
    partial class AndroidHelpersLibrary : IPhoneHelpersLibrary
    {
        /// <summary>
        /// Any failure, whether a bad URL, a network error or an HTTP error status, is caught and
        /// returns an empty string, so callers cannot tell an empty response from a failed one.
        /// </summary>
        public async Task<string> DownloadText(string url)
        {
            string txt = string.Empty;
            try
            {
                HttpClient client = new HttpClient();

                Uri uri = new Uri(url);

                var result = await client.GetStringAsync(uri);

                return result;
            }
            catch (Exception)
            {
                return txt;
            }
        }

        public int GetBatteryLevel()
        {
            return -1;
        }

        public string GetCurrentMemoryUsage()
        {
            return (-1).ToString();
        }

        public CultureInfo GetPhoneCulture()
        {
            return CultureInfo.CurrentUICulture;
        }

        public string GetPhoneManufacturer()
        {
            return global::Android.OS.Build.Manufacturer;
        }

        public string GetPhoneName()
        {
            return global::Android.OS.Build.Model;
        }

        public bool IsInternetAccess()
        {
            return true;
        }

        public bool IsLowMemory()
        {
            return false;
        }

        /// <summary>
        /// Acts only when the argument is an Activity. Any other object, including null, leaves the
        /// window flags unchanged.
        /// </summary>
        public void KeepScreenAwakeOff(object activityToCast)
        {
            if (activityToCast is Activity)
            {
                (activityToCast as Activity).Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            }
        }

        public void KeepScreenAwakeOn(object activityToCast)
        {
            if (activityToCast is Activity)
            {
                (activityToCast as Activity).Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            }
        }

        public void OpenFacebookSite()
        {
            this.OpenSite("http://www.facebook.com/VornsAdventure/");
        }

        /// <summary>
        /// Opens the URI through Xamarin.Forms Device. A malformed string makes the Uri constructor
        /// throw before anything opens.
        /// </summary>
        public void OpenSite(string uriToLaunch)
        {
            var uri = new Uri(uriToLaunch);
            Device.OpenUri(uri);
        }

        public void OpenInstagramSite()
        {
            this.OpenSite("https://instagram.com/vornsadventure/");
        }

        public void CheckInternetAccess()
        {
        }

        public void CleanPhoneMemoryGC()
        {
        }
    }
}
