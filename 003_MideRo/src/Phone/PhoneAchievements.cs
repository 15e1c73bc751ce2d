/*
 * Hands out one shared IPhoneAchievements through Instance. Lazy builds an AndroidAchievements on
 * first read, and the private constructor blocks other instances.
 */
using System;
using MideRo.FileManager;
using MideRo.Logics;
using MideRo.Phone.Abstract;
using MideRo.Phone.Android;


namespace MideRo.Phone
{
    public sealed class PhoneAchievements
    {
        static readonly Lazy<IPhoneAchievements> lazy = new Lazy<IPhoneAchievements>(() => new AndroidAchievements());

        public static IPhoneAchievements Instance { get { return lazy.Value; } }

        private PhoneAchievements()
        {
        }
    }
}
