/*
 * Checks how Newtonsoft.Json writes the domain types: Id comes out as "id" while the other checked
 * properties keep their C# names. BenchmarkData.ToString returns that same JSON.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlatformerServices.Domain;
using PlatformerServices.Domain.Data;
using Xunit;

namespace MideRo.Tests.Libraries
{
    public class DomainTests
    {
        /// <summary>
        /// Parsing the serialized text into a JObject lets the tests look properties up by their
        /// exact, case-sensitive JSON names.
        /// </summary>
        private static JObject Serialize(object o) => JObject.Parse(JsonConvert.SerializeObject(o));

        [Fact]
        public void IdIsWrittenAsLowercaseAndOtherPropertiesUnderTheirOwnNames()
        {
            // 3000000000 is above int.MaxValue (2147483647), so the round trip shows
            // TimeMiliseconds is written as a full long.
            var results = Serialize(new Results { Id = "r1", LevelId = 3, Points = 120, TimeMiliseconds = 3000000000L });
            Assert.Equal("r1", (string)results["id"]);
            Assert.Null(results["Id"]);
            Assert.Equal(3, (int)results["LevelId"]);
            Assert.Equal(3000000000L, (long)results["TimeMiliseconds"]);

            var profile = Serialize(new ProfileInformation { Id = "p1", ProfileGuid = "g", PhoneDeviceName = "Pixel" });
            Assert.Equal("p1", (string)profile["id"]);
            Assert.Equal("Pixel", (string)profile["PhoneDeviceName"]);
            // A JObject indexer gives a JValue even for a JSON null, so this only proves the
            // CreateTime key is written.
            Assert.NotNull(profile["CreateTime"]);
            Assert.Null(profile["time"]);

            var death = Serialize(new DeathInformation { Id = "d1", LevelId = 2, X = 1.5f });
            Assert.Equal("d1", (string)death["id"]);
            Assert.Equal(1.5f, (float)death["X"]);
        }

        [Fact]
        public void BenchmarkDataToStringIsItsJson()
        {
            var data = new BenchmarkData { Id = "b1", Average = 30, Min = 20, Max = 60, Upper4 = 55, PhoneName = "Nokia" };
            string text = data.ToString();
            var json = JObject.Parse(text);
            Assert.Equal("b1", (string)json["id"]);
            Assert.Equal("Nokia", (string)json["PhoneName"]);
            Assert.Equal(55, (int)json["Upper4"]);
            // The exact string match ties ToString to SerializeObject's default settings.
            Assert.Equal(JsonConvert.SerializeObject(data), text);
        }
    }
}
