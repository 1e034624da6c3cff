/*
 * Persists the relay enrollment as relay.json in the mesh data directory. Save writes it
 * atomically as indented JSON, LoadOrNull reads it with the tolerant read options, and Clear
 * deletes it.
 */
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>Result of enrolling this instance with a cloud relay.</summary>
public sealed class RelayEnrollment
{
    public string ProfileId { get; set; } = "";
    public string RelayUrl { get; set; } = "";

    private static string PathFor(string meshDataDir) => Path.Combine(meshDataDir, "relay.json");

    public static RelayEnrollment? LoadOrNull(string meshDataDir)
    {
        var path = PathFor(meshDataDir);
        if (!File.Exists(path)) return null;
        try
        {
            // Only IO and JSON errors are turned into null; other exceptions, such as an access
            // denial, propagate to the caller.
            var e = JsonSerializer.Deserialize<RelayEnrollment>(File.ReadAllText(path), JsonDefaults.ReadOptions);
            // A missing or blank profile ID counts as not enrolled, and the file is logged and
            // ignored rather than deleted.
            if (!string.IsNullOrWhiteSpace(e?.ProfileId)) return e;
            CoreDiagnostics.Log("MESH", "relay.json has no profileId; ignoring enrollment.");
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            CoreDiagnostics.Log("MESH", "relay.json unreadable, ignoring enrollment: " + ex.Message);
        }
        return null;
    }

    public void Save(string meshDataDir)
    {
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(PathFor(meshDataDir), JsonSerializer.Serialize(this, JsonDefaults.Options));
    }

    public static void Clear(string meshDataDir)
    {
        var path = PathFor(meshDataDir);
        if (File.Exists(path)) File.Delete(path);
    }
}
