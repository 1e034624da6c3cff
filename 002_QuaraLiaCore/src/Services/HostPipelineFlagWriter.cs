using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Writes the host-discovery pipeline flag into the headless host's host.json
/// (<c>"teamPipelineEnabled"</c>) so it survives restart. The single write path for that
/// key, so callers can't drift apart.
/// Case-insensitive key comparison: a manual edit like
/// <c>{"teampipelineEnabled": true}</c> must not let the old key survive alongside the new one.
/// </summary>
public static class HostPipelineFlagWriter
{
    public const string FlagKey = "teamPipelineEnabled";

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public static void SetFlag(string hostJsonPath, bool value)
    {
        // A missing or blank file starts from an empty object.
        var root = new JsonObject();
        if (File.Exists(hostJsonPath))
        {
            string existing = File.ReadAllText(hostJsonPath);
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // A root that parses but is not an object, such as an array, yields a fresh empty
                // object with no backup.
                try { root = JsonNode.Parse(existing) as JsonObject ?? new JsonObject(); }
                // A corrupt host.json would otherwise be overwritten and its other settings
                // lost. Preserve the corrupt file first so the data isn't unrecoverable, then
                // start fresh.
                catch (JsonException) { TryBackupCorruptFile(hostJsonPath); root = new JsonObject(); }
            }
        }

        // Keys are copied with ToList first because a JsonObject cannot be modified while
        // enumerated. The exact-case key is excluded and overwritten below instead.
        foreach (string matchingKey in root
            .Select(kv => kv.Key)
            .Where(k => !string.Equals(k, FlagKey, StringComparison.Ordinal)
                     && string.Equals(k, FlagKey, StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            root.Remove(matchingKey);
        }
        root[FlagKey] = value;

        FileHelper.AtomicWrite(hostJsonPath, root.ToJsonString(WriteOptions));
    }

    private static void TryBackupCorruptFile(string hostJsonPath)
    {
        // Best-effort only: a failed backup copy must not itself break the write.
        try
        {
            // The UTC timestamp goes down to milliseconds. overwrite false never replaces an
            // existing backup; a name collision throws and is ignored below.
            string backupPath = $"{hostJsonPath}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
            File.Copy(hostJsonPath, backupPath, overwrite: false);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Reads "teamPipelineEnabled" back out of host.json (case-insensitive key match). Returns
    /// false if the file is missing, malformed, not a JSON object, has no such key, has a
    /// non-true value, or has a "port" that is not an integer in 1..65535. A missing "port"
    /// is tolerated.
    /// </summary>
    public static bool ReadEnabled(string hostJsonPath)
    {
        try
        {
            if (!File.Exists(hostJsonPath)) return false;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(hostJsonPath));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;

            bool result = false;
            // Starts true so a missing "port" is tolerated. Any "port" key present must pass the
            // range check.
            bool port = true;
            foreach (JsonProperty property in doc.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, FlagKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Only JSON true counts; the string "true" does not. If case variants repeat,
                    // the last one wins.
                    result = property.Value.ValueKind == JsonValueKind.True;
                }
                else if (string.Equals(property.Name, "port", StringComparison.OrdinalIgnoreCase))
                {
                    // For example 8080 passes, while 0, 65536, 80.5 and "8080" all fail.
                    port = property.Value.ValueKind == JsonValueKind.Number
                           && property.Value.TryGetInt32(out int p) && p > 0 && p < 65536;
                }
            }
            return port && result;
        }
        catch { return false; }
    }
}
