/*
 * Exposes one shared IPhoneFileSystemHelper through Instance. Lazy creates an
 * AndroidFileSystemHelper on first access, and every later read returns that same object.
 */
using System;
using MideRo.Phone.Abstract;
using MideRo.Phone.Android;


namespace MideRo.Phone
{
    public sealed class PhoneFileSystemHelper
    {
        static readonly Lazy<IPhoneFileSystemHelper> lazy = new Lazy<IPhoneFileSystemHelper>(() => new AndroidFileSystemHelper());

        public static IPhoneFileSystemHelper Instance { get { return lazy.Value; } }
    }
}
