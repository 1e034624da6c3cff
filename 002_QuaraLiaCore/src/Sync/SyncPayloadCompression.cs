using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuaraLia.Core.Sync
{
    /// <summary>
    /// Helpers for compressing and decompressing sync message payloads.
    ///
    /// When the serialized JSON string exceeds a configurable threshold, it is replaced with a
    /// wrapper object that contains a marker and the Base64-encoded GZip payload.
    ///
    /// Wire format of a compressed envelope:
    ///   {"__cmp":"gzip","b64":"&lt;Base64 GZip of the original JSON&gt;"}
    ///
    /// The marker "__cmp" is deliberately placed on its own wrapper object rather than embedded inside
    /// the original JSON, which is GZip-compressed and Base64-encoded unchanged.
    /// </summary>
    public static class SyncPayloadCompression
    {
        /// <summary>
        /// JSON property name of the marker on the wrapper object.
        /// </summary>
        public const string MarkerProperty = "__cmp";

        /// <summary>
        /// Marker value that signals GZip compression.
        /// </summary>
        public const string GzipMarker = "gzip";

        /// <summary>
        /// JSON property name of the Base64-encoded payload inside a compressed envelope.
        /// </summary>
        public const string PayloadProperty = "b64";

        /// <summary>
        /// Default uncompressed-size threshold in bytes. Payloads whose UTF-8 byte count is
        /// below this value are returned unchanged so small messages keep the old shape and
        /// avoid unnecessary CPU cost.
        /// </summary>
        public const int DefaultThresholdBytes = 256 * 1024;

        /// <summary>
        /// Ceiling on the decompressed size, the same as a pulled chat's (300 MiB minus 64 KiB). An envelope
        /// that would expand past it is returned unchanged.
        /// </summary>
        public const int MaxDecompressedBytes = QuaraLia.Core.Services.ChatSyncEngine.MaxPulledChatBytes;

        /// <summary>
        /// Non-indented serialiser with relaxed escaping used for the envelope itself.
        /// </summary>
        private static readonly JsonSerializerOptions EnvelopeOptions = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// Compresses a JSON string with GZip and returns a JSON envelope string.
        /// </summary>
        public static string Compress(string json)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json ?? string.Empty);

            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(raw, 0, raw.Length);

            string b64 = Convert.ToBase64String(ms.ToArray());

            // Build the envelope by hand rather than serialising an anonymous type so the
            // wire format is self-evidently stable across versions of the serialiser.
            var envelope = new Dictionary<string, string>
            {
                [MarkerProperty] = GzipMarker,
                [PayloadProperty] = b64,
            };
            return JsonSerializer.Serialize(envelope, EnvelopeOptions);
        }

        /// <summary>
        /// Compresses <paramref name="dataJson"/> only when its UTF-8 byte count is at or
        /// above <paramref name="thresholdBytes"/>; otherwise returns the input unchanged.
        /// </summary>
        public static string MaybeCompress(string? dataJson, int thresholdBytes = DefaultThresholdBytes)
        {
            if (string.IsNullOrEmpty(dataJson))
                return dataJson;

            int size = Encoding.UTF8.GetByteCount(dataJson);
            if (size < thresholdBytes)
                return dataJson;

            return Compress(dataJson);
        }

        /// <summary>
        /// Decompresses a JSON string produced by <see cref="Compress"/>.
        /// If the input is not a compressed envelope (no marker, invalid JSON, Base64
        /// failure, decompression exception, output past <see cref="MaxDecompressedBytes"/>),
        /// the input is returned unchanged.
        ///
        /// All errors are swallowed; a bad peer payload must never take down the caller.
        /// </summary>
        public static string Decompress(string? dataJson)
        {
            // Null / empty means there is nothing to decompress.
            if (string.IsNullOrEmpty(dataJson))
                return dataJson;

            try
            {
                using var doc = JsonDocument.Parse(dataJson);
                var root = doc.RootElement;

                // Compressed envelopes are always JSON objects; any other shape is a plain
                // JSON string (uncompressed) and we echo it back.
                if (root.ValueKind != JsonValueKind.Object)
                    return dataJson;

                if (!root.TryGetProperty(MarkerProperty, out var markerElem))
                    return dataJson;

                // The marker must be a string "gzip" (case-sensitive).
                if (markerElem.ValueKind != JsonValueKind.String)
                    return dataJson;
                if (!string.Equals(markerElem.GetString(), GzipMarker, StringComparison.Ordinal))
                    return dataJson;

                if (!root.TryGetProperty(PayloadProperty, out var payloadElem))
                    return dataJson;

                if (payloadElem.ValueKind != JsonValueKind.String)
                    return dataJson;

                string? b64 = payloadElem.GetString();
                if (string.IsNullOrEmpty(b64))
                    return dataJson;

                byte[] gz = Convert.FromBase64String(b64);

                using var input = new MemoryStream(gz);
                using var dec = new GZipStream(input, CompressionMode.Decompress);
                using var output = new MemoryStream();
                var buffer = new byte[81920];
                int read;
                while ((read = dec.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + read > MaxDecompressedBytes)
                        return dataJson;
                    output.Write(buffer, 0, read);
                }

                return Encoding.UTF8.GetString(output.ToArray());
            }
            catch
            {
                // Any parse, Base64 or decompression failure falls back to the raw input.
                return dataJson;
            }
        }
    }
}
