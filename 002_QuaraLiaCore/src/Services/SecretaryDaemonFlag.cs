using System.Text.Json;

namespace QuaraLia.Core.Services;

/// <summary>
/// Read of the daemon settings that decide whether the secretary arms
/// (<c>secretaryObservationEnabled</c>, <c>port</c>) straight from the host
/// manifest file.
/// </summary>
public static class SecretaryDaemonFlag
{
    public static bool ReadEnabled(string hostJsonPath)
    {
        try
        {
            if (!File.Exists(hostJsonPath))
                return false;

            using var document = JsonDocument.Parse(File.ReadAllText(hostJsonPath));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            // Explicit `true` AND, when present, a well-formed port: a malformed
            // port means there is no daemon to arm against.
            var enabled = false;
            // A missing port counts as valid. Port 0, 65536, a fraction or a quoted number does
            // not.
            var portValid = true;
            // Names match case-insensitively. If a key appears more than once, the last occurrence
            // decides.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Only a JSON true enables the secretary. A string "true" or the number 1 does
                // not.
                if (string.Equals(property.Name, "secretaryObservationEnabled", StringComparison.OrdinalIgnoreCase))
                    enabled = property.Value.ValueKind == JsonValueKind.True;
                else if (string.Equals(property.Name, "port", StringComparison.OrdinalIgnoreCase))
                    portValid = property.Value.ValueKind == JsonValueKind.Number
                        && property.Value.TryGetInt32(out var p)
                        && p is > 0 and < 65536;
            }

            return enabled && portValid;
        }
        catch
        {
            // Unreadable or malformed JSON reads as disabled.
            return false;
        }
    }
}
