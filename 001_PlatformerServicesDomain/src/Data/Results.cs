/*
 * Records one level result: points, diamonds, elapsed time, the profile and phone it came from,
 * frame-rate figures and a quality value, as settable properties Json.NET can fill.
 */
using System;

using Newtonsoft.Json;

namespace PlatformerServices.Domain.Data
{
    public class Results
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        public int LevelId { get; set; }
        public int Points { get; set; }
        public int Diamonds { get; set; }
        /// <summary>
        /// Elapsed time as a whole count of milliseconds; a long holds runs longer than an int
        /// could.
        /// </summary>
        public long TimeMiliseconds { get; set; }
        public DateTime CreateDate { get; set; }
        public string ProfileGuid { get; set; }
        public int PhoneType { get; set; }
        public string PhoneDeviceManufacturer { get; set; }
        public string PhoneDeviceName { get; set; }
        public int MinFps { get; set; }
        public int MaxFps { get; set; }
        public int AvgFps { get; set; }
        public int Quality { get; set; }
    }
}
