/*
 * Checks AESEncryption round trips and empty input, and the phase names Earth.Moon.Calculate gives
 * after its reference new moon.
 */
using System;
using SolviVan.Encryption;
using Xunit;

namespace MideRo.Tests.Libraries
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            // Polish letters and a length over two 16-byte AES blocks make the round trip cover
            // non-ASCII encoding and multi-block data.
            const string text = "cosmos key ąę, zażółć gęślą jaźń: more than two blocks long";
            string cipher = AESEncryption.Encrypt(text, "password");
            Assert.NotEqual(text, cipher);
            Assert.Equal(text, AESEncryption.Decrypt(cipher, "password"));
        }

        [Fact]
        public void EmptyTextGivesEmptyString()
        {
            Assert.Equal(string.Empty, AESEncryption.Encrypt("", "password"));
            Assert.Equal(string.Empty, AESEncryption.Decrypt(null, "password"));
        }

        /// <summary>
        /// 14.7 is below 4 × 3.69125 = 14.765, so it is still in the fourth phase, while 14.8 is in
        /// the fifth; the last row adds 100 whole cycles to check that the phase wraps.
        /// </summary>
        [Theory]
        // The cycle starts at the new moon of 1920-01-21 05:25 UTC; each of the 8 phases lasts 29.53 / 8 = 3.69125 days.
        [InlineData(1.0, Earth.Moon.Phase.NewMoon)]
        [InlineData(3.6, Earth.Moon.Phase.NewMoon)]
        [InlineData(3.8, Earth.Moon.Phase.WaxingCrescent)]
        [InlineData(14.7, Earth.Moon.Phase.WaxingGibbous)]
        [InlineData(14.8, Earth.Moon.Phase.FullMoon)]
        [InlineData(29.53 * 100 + 29.4, Earth.Moon.Phase.WaningCrescent)]
        public void MoonPhaseFollowsTheCycle(double daysAfterReference, string phase)
        {
            var moment = new DateTime(1920, 1, 21, 5, 25, 0, DateTimeKind.Utc).AddDays(daysAfterReference);
            Assert.Equal(phase, Earth.Moon.Calculate(moment).Name);
        }
    }
}
