/*
 * Holds an activation response: an expiry timestamp and a list of feature strings, read from
 * snake_case JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuaraLia.Services
{
    public class ActivationResult
    {
        [JsonPropertyName("valid_until")]
        public DateTime ValidUntil { get; set; }

        [JsonPropertyName("features")]
        public List<string> Features { get; set; } = new();
    }
}
