/*
 * Exercises LibraryOthers helpers: filling the localization tables and phone quality mapping from
 * the shipped configuration, converting between fixed-layout and device resolutions, formatting
 * times, stripping Polish diacritics and intersecting rays with triangles. The tests write shared
 * static state in Settings and PersistedBetweenLevels.Instance. The test that changes the language
 * puts English back when it ends.
 */
using System;
using System.Linq;
using Android.App;
using Microsoft.Xna.Framework;
using MideRo.Localization;
using MideRo.Logics;
using MideRo.Others;
using MideRo.Phone;
using MideRo.Phone.Android;
using Xunit;

namespace MideRo.Tests.Others
{
    public class LibraryOthersTests
    {
        /// <summary>
        /// A static constructor runs once before the class is first used, so the asset manager is
        /// set before any test reads configuration.
        /// </summary>
        static LibraryOthersTests()
        {
            // The Fill methods read the shipped Data/Conf files through the asset stand-in.
            ((AndroidFileSystemHelper)PhoneFileSystemHelper.Instance).SetAssetManager(new Activity().Assets);
        }

        [Fact]
        public void MenuTextComesFromTheLocalizationFileInTheChosenLanguage()
        {
            LibraryOthers.FillLocalizationDictionaries();
            var tables = new[] { PersistedBetweenLevels.Instance.EnglishLocalization, PersistedBetweenLevels.Instance.FrenchLocalization, PersistedBetweenLevels.Instance.PolishLocalization };
            foreach (LocalizationStrings key in Enum.GetValues(typeof(LocalizationStrings)))
            {
                Assert.All(tables, table => Assert.False(string.IsNullOrWhiteSpace(table[key])));
            }

            Settings.Language = LocalizationLanguages.French;
            // Without the finally, a failed assertion would leave French selected for the tests
            // that run afterwards.
            try
            {
                Assert.Equal("Nouvelle partie", LocalizationHelper.GetText(LocalizationStrings.MenuNewGame));
            }
            finally
            {
                Settings.Language = LocalizationLanguages.English;
            }
        }

        [Fact]
        public void QualityLevelIsTheOneThatListsThePhoneNameOrMedium()
        {
            PersistedBetweenLevels.Instance.PhoneQualityMappingRepository = LibraryOthers.FillPhoneQualityLevelsRepository();

            // The first two names come out as their listed levels; Lumia 100 expects Medium, the
            // level the test name gives for a phone no list names.
            Assert.Equal(PhoneQualityLevels.VeryHigh, Settings.AssignQualityLevel("Nokia", "Lumia 800"));
            Assert.Equal(PhoneQualityLevels.Low, Settings.AssignQualityLevel("Nokia", "Nokia X3"));
            Assert.Equal(PhoneQualityLevels.Medium, Settings.AssignQualityLevel("Nokia", "Lumia 100"));
        }

        [Fact]
        public void ResolutionTransformsScaleBetweenTheFixedLayoutAndTheDevice()
        {
            // The device resolution is exactly twice the fixed layout on both axes, so each
            // transform scales by 2: (100, 240) becomes (200, 480) and back.
            Settings.xRes = 800;
            Settings.yRes = 480;
            Settings.xDeviceRes = 1600;
            Settings.yDeviceRes = 960;

            Assert.Equal(new Vector2(200, 480), LibraryOthers.TransformFixedResolutionToReal(new Vector2(100, 240)));
            Assert.Equal(new Vector2(100, 240), new Vector2(200, 480).TransformRealResolutionToFixed());
            Assert.Equal(new Point(100, 240), LibraryOthers.TransformRealResolutionToFixed(new Point(200, 480)));
        }

        [Fact]
        public void PrepareTimeShowsMinutesSecondsAndMilliseconds()
        {
            // 83450 ms is 1 min 23 s 450 ms. 3661005 ms gives 61 minutes, so minutes are not
            // wrapped into hours, and milliseconds keep three digits.
            Assert.Equal("01:23.450", LibraryOthers.PrepareTime(83450));
            Assert.Equal("61:01.005", LibraryOthers.PrepareTime(3661005));
        }

        [Fact]
        public void RemovePolishCharsKeepsTheBareLetters()
        {
            Assert.Equal("Zazolc gesla jazn LODZ", LibraryOthers.RemovePolishChars("Zażółć gęślą jaźń ŁÓDŹ"));
        }

        [Fact]
        public void DownwardRayHitsTheTriangleUnderItAndMissesBesideIt()
        {
            // The triangle lies flat at y = 0.3 and covers the points with x, z ≥ 0 and x + z ≤ 1.
            var a = new Vector3(0, 0.3f, 0);
            var b = new Vector3(1, 0.3f, 0);
            var c = new Vector3(0, 0.3f, 1);

            var hit = LibraryOthers.GetRayTriangleIntersectionPoint(new Vector3(0.25f, 10, 0.25f), Vector3.Down, a, b, c);
            Assert.True(Vector3.Distance(new Vector3(0.25f, 0.3f, 0.25f), hit.Value) < 1e-5f);
            // 0.75 + 0.75 = 1.5 falls outside the triangle; the next ray starts below the plane
            // and points away from it.
            Assert.Null(LibraryOthers.GetRayTriangleIntersectionPoint(new Vector3(0.75f, 10, 0.75f), Vector3.Down, a, b, c));
            Assert.Null(LibraryOthers.GetRayTriangleIntersectionPoint(new Vector3(0.25f, -1, 0.25f), Vector3.Down, a, b, c));

            // The player's rays start at int.MaxValue height; the ground height must still come out exact.
            var fromHigh = LibraryOthers.GetRayTriangleIntersectionPointPlayer(new Vector3(0.25f, int.MaxValue, 0.25f), Vector3.Down, a, b, c, null, null);
            // Assert.Equal on these floats has no tolerance, so any rounding from the start at
            // 2^31 would show up.
            Assert.Equal(0.3f, fromHigh.Value.Y);
        }
    }
}
