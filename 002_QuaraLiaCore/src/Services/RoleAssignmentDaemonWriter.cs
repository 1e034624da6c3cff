using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Writes one role's Cognit assignment into the settings.json under a settings folder, by a raw
/// edit of the file as <see cref="HostPipelineFlagWriter"/> edits host.json: the other settings
/// stay as written, and a host reading the file (the daemon's routing reload) picks the change
/// up. A null Cognit frees the role's slot (RoleAssignment.CognitId null).
/// </summary>
public static class RoleAssignmentDaemonWriter
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <param name="unavailable">The Cognit no longer serves the role. The settings hold no field
    /// for it, so the freed slot written for a null <paramref name="cognit"/> is all it amounts to.</param>
    public static void Apply(string settingsDir, string role, string? cognit, bool unavailable)
    {
        var path = Path.Combine(settingsDir, "settings.json");
        // A missing file starts from an empty object; a corrupt one throws and stays as it is.
        var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
        if (root["roleAssignments"] is not JsonArray assignments)
            root["roleAssignments"] = assignments = new JsonArray();
        // Role names match case-insensitively, as CognitRegistry matches them.
        var entry = assignments.OfType<JsonObject>().FirstOrDefault(a =>
            a["role"] is JsonValue v && v.TryGetValue<string>(out var r) && string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            assignments.Add(entry = new JsonObject { ["role"] = role });
        entry["cognitId"] = cognit;
        Directory.CreateDirectory(settingsDir);
        FileHelper.AtomicWrite(path, root.ToJsonString(WriteOptions));
    }
}
