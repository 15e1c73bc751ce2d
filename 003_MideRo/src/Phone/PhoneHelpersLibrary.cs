/*
 * Provides one shared IPhoneHelpersLibrary through Instance. Lazy builds an AndroidHelpersLibrary
 * on first access in its default thread-safe mode, so every caller gets the same object, and the
 * private constructor keeps this class from being instantiated.
 */
using System;
using MideRo.Localization;
using MideRo.Others;
using MideRo.Phone.Android;
using Android.App;
using Android.Media;
using Android.Views;
using MideRo.Phone.Abstract;
using System.Diagnostics;
using Debug = System.Diagnostics.Debug;


namespace MideRo.Phone
{
    public sealed class PhoneHelpersLibrary
    {
        static readonly Lazy<IPhoneHelpersLibrary> lazy = new Lazy<IPhoneHelpersLibrary>(() => new AndroidHelpersLibrary());

        public static IPhoneHelpersLibrary Instance { get { return lazy.Value; } }

        private PhoneHelpersLibrary()
        {
        }

        private DateTime _lastMemoryCleanupTime;
    }
}
