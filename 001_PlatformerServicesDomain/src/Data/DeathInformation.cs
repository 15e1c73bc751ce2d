/*
 * Holds one death: its level, its profile, the X, Y, Z point and when it was recorded.
 */
using System;

using Newtonsoft.Json;

namespace PlatformerServices.Domain.Data
{
    public class DeathInformation
    {
        /// <summary>
        /// In JSON this property is named "id", in lowercase.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        public int LevelId { get; set; }
        public string ProfileGuid { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
