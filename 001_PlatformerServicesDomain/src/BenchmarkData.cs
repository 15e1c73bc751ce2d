/*
 * Holds one benchmark summary of integer figures and a phone name, and prints itself as JSON
 * through Json.NET.
 */
using Newtonsoft.Json;

using PlatformerServices.Domain.Data;

namespace PlatformerServices.Domain
{
    public class BenchmarkData
    {
        /// <summary>
        /// Json.NET writes and reads this under the lowercase key "id"; the other properties keep
        /// their C# names.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        public int Average { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int Upper4 { get; set; }
        public string PhoneName { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
