/*
 * Describes one player profile and the phone it was made on as a plain settable record, with
 * Json.NET mapping Id to the key "id".
 */
using System;

using Newtonsoft.Json;

namespace PlatformerServices.Domain.Data
{
    public class ProfileInformation
    {
        public const string CreateTimeTag = "time";
        
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        public int PhoneType { get; set; }

        public string PhoneDeviceName { get; set; }

        public string PhoneDeviceManufacturer { get; set; }

        public string ProfileGuid { get; set; }

        public DateTime CreateTime { get; set; }
    }
}
