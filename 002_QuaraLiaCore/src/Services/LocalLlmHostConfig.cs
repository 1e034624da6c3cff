using System.IO;
using System.Text.Json;

namespace QuaraLia.Core.Services;

/// <summary>
/// <para>Reads the <c>localLlm</c> object of <c>host.json</c> and returns a <see cref="LocalLlmEndpoint"/>, or <c>null</c>.</para>
/// <para><b>This is the privacy and isolation gate.</b> A missing, malformed, type-wrong or half-filled file yields <c>null</c>, never a guess and never a default endpoint. With no valid endpoint the caller cannot draft at all.</para>
/// <para>The root <c>port</c>, when present, must be a valid TCP port; <c>localLlm.enabled</c> must be <c>true</c>; and <c>baseUrl</c> must pass <see cref="OpenAiCompatibleService.ValidateEndpoint"/>, with private networks allowed unless <c>allowPrivateNetwork</c> is explicitly <c>false</c>.</para>
/// </summary>
public static class LocalLlmHostConfig
{
    /// <summary>
    /// Every failure path returns null and nothing here throws, so a caller only has to check for
    /// null before drafting.
    /// </summary>
    public static LocalLlmEndpoint? ReadEndpoint(string hostJsonPath)
    {
        try
        {
            if (!File.Exists(hostJsonPath)) return null;
            // Malformed JSON throws here and lands in the catch below, which returns null.
            using var document = JsonDocument.Parse(File.ReadAllText(hostJsonPath));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;

            // A document whose port is invalid cannot be trusted for localLlm either.
            var portValid = true;
            JsonElement local = default;
            var localPresent = false;
            // Names are matched case-insensitively, and a repeated name overwrites the earlier
            // one, so the last "port" or "localLlm" in the file decides.
            foreach (var prop in document.RootElement.EnumerateObject())
            {
                if (string.Equals(prop.Name, "port", StringComparison.OrdinalIgnoreCase))
                    portValid = prop.Value.ValueKind == JsonValueKind.Number
                        && prop.Value.TryGetInt32(out var p) && p > 0 && p < 65536;
                else if (string.Equals(prop.Name, "localLlm", StringComparison.OrdinalIgnoreCase))
                {
                    local = prop.Value;
                    localPresent = true;
                }
            }
            // A missing port leaves portValid true. Only a port that is present and bad rejects
            // the file: 0, 65536, a string such as "8080", or a fraction.
            if (!portValid || !localPresent || local.ValueKind != JsonValueKind.Object) return null;

            var enabled = false;
            string? rawUrl = null, key = null;
            // Starts true, so private networks stay allowed unless the file holds a JSON false; a
            // non-boolean value is ignored and keeps this default.
            var allowPrivate = true;
            foreach (var prop in local.EnumerateObject())
            {
                // Only a JSON true enables the endpoint; "true" as a string or 1 leaves it off.
                if (string.Equals(prop.Name, "enabled", StringComparison.OrdinalIgnoreCase))
                    enabled = prop.Value.ValueKind == JsonValueKind.True;
                else if (string.Equals(prop.Name, "baseUrl", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                    rawUrl = prop.Value.GetString();
                else if (string.Equals(prop.Name, "apiKey", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                    key = prop.Value.GetString();
                else if (string.Equals(prop.Name, "allowPrivateNetwork", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    allowPrivate = prop.Value.ValueKind == JsonValueKind.True;
            }
            if (!enabled) return null;

            var url = OpenAiCompatibleService.ValidateEndpoint(rawUrl, allowPrivate);
            if (url == null) return null;
            // An empty apiKey becomes null, so callers see a single form for "no key".
            return new LocalLlmEndpoint(url, string.IsNullOrEmpty(key) ? null : key, allowPrivate);
        }
        catch
        {
            // Fail closed: a half-written or unreadable host.json describes no trustworthy
            // endpoint, so drafting is off rather than sent somewhere undefined.
            return null;
        }
    }
}
