/*
 * Holds optional price figures read from the JSON keys "hourly", "input" and "output"; each stays
 * null when its key is absent.
 */
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models
{
    public class OpenAiPricing
    {
        [JsonPropertyName("hourly")]
        public double? Hourly { get; set; }

        [JsonPropertyName("input")]
        public double? Input { get; set; }

        [JsonPropertyName("output")]
        public double? Output { get; set; }
    }
}
