using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

// The project home report is read-only (no writes, no mutex). isThisMachine is true only when
// the stored home machine id equals this machine's own machine id.

public sealed class ProjectHomeReport
{
    // ── Required fields ─────────────────────────────────────────────────────
    public string ProjectPath  { get; set; } = "";

    // "unassigned" | "assigned" | "unknown"
    public string State        { get; set; } = "unknown";

    // null unless State == "assigned".
    public string? HomeMachineId   { get; set; }

    // May be null even when HomeMachineId is set — nobody wrote one.
    public string? HomeMachineName { get; set; }

    /// <summary>
    /// Passed through exactly as stored; null when absent or not a string.
    /// </summary>
    public string? AssignedAtUtc   { get; set; }

    // ── The one flag that must not be a lie ─────────────────────────────────
    // true ONLY when HomeMachineId equals THIS machine's machineId — in which case the name
    // shown is this machine's own displayName, not whatever was printed at assignment time.
    public bool IsThisMachine  { get; set; }

    // ── Optional ────────────────────────────────────────────────────────────
    // Present whenever State is "unassigned" and "unknown", absent when State is
    // "assigned". Saying WHY is the whole point of keeping "unknown" honest.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }
}

// Resolves the home machine of a project from the project registry and this machine's identity.
// It only loads an existing identity (MachineIdentity.TryLoad); it never creates one.
//
// Read-only: no mutex, no writes, no side effects beyond the load itself.
public static class ProjectHomeResolver
{
    public static ProjectHomeReport Resolve(string registryPath, string meshDataDir, string projectPath)
    {
        string absolutePath;
        try
        {
            // Normalizes to a full path without a trailing separator, so "C:\proj\" and "C:\proj"
            // look up the same registry entry.
            absolutePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectPath));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // A null path throws ArgumentNullException, an ArgumentException, so it lands here and
            // the report carries "" as its path.
            return Unknown(projectPath ?? "", "the project path could not be resolved");
        }

        MachineIdentity? identity;
        try
        {
            // Loaded before the registry is read; a missing or unreadable identity only makes
            // IsThisMachine false and never turns the answer into "unknown".
            identity = MachineIdentity.TryLoad(meshDataDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An unreadable identity file leaves this machine without a claim on the project.
            identity = null;
        }

        if (!File.Exists(registryPath))
            return Unknown(absolutePath, "no project registry on this machine");

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(File.ReadAllText(registryPath));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Unknown(absolutePath, "could not read the project registry");
        }

        using (doc)
        {
            // A root that is not an array gets the same reason as a file that cannot be parsed.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Unknown(absolutePath, "could not read the project registry");

            foreach (JsonElement entry in doc.RootElement.EnumerateArray())
            {
                // Malformed entries are skipped rather than failing the whole lookup.
                if (entry.ValueKind != JsonValueKind.Object) continue;
                if (!entry.TryGetProperty("path", out JsonElement pathEl) || pathEl.ValueKind != JsonValueKind.String) continue;
                string? storedPath = pathEl.GetString();
                if (string.IsNullOrEmpty(storedPath)) continue;
                // The first matching entry wins; any later entry for the same path is ignored.
                if (!PathHelper.PathEqualsSafe(storedPath, absolutePath)) continue;

                string? homeId = ReadString(entry, "homeMachineId");
                string? homeName = ReadString(entry, "homeMachineName");
                string? assignedAt = ReadString(entry, "homeAssignedAtUtc");

                // A missing, non-string or empty homeMachineId counts as "unassigned", not
                // "unknown".
                if (string.IsNullOrEmpty(homeId))
                    return new ProjectHomeReport
                    {
                        ProjectPath = absolutePath,
                        State = "unassigned",
                        Reason = "no home machine assigned",
                    };

                // A null identity never matches; an id that differs only in case does not match
                // either.
                bool isThisMachine = identity != null && string.Equals(identity.MachineId, homeId, StringComparison.Ordinal);

                // When the stored id is THIS machine's UID, show the machine's CURRENT
                // displayName, not the name that was written when this project was first
                // assigned.
                string? machineName;
                // Falls back to the stored name when this machine has no display name of its own.
                if (isThisMachine)
                    machineName = string.IsNullOrEmpty(identity!.DisplayName) ? homeName : identity.DisplayName;
                else
                    machineName = homeName;

                string? sanitizedName = machineName != null ? PreambleSanitizer.SanitizeStrict(machineName) : null;
                string sanitizedId = PreambleSanitizer.SanitizeStrict(homeId);

                return new ProjectHomeReport
                {
                    ProjectPath = absolutePath,
                    State = "assigned",
                    HomeMachineId = sanitizedId,
                    HomeMachineName = sanitizedName,
                    AssignedAtUtc = assignedAt,
                    IsThisMachine = isThisMachine,
                    Reason = null,
                };
            }

            // A registry that lists other projects but not this one gives "unknown", because the
            // project's home cannot be known from it.
            return Unknown(absolutePath, "this project is not in this machine's registry");
        }
    }

    private static ProjectHomeReport Unknown(string projectPath, string reason) => new ProjectHomeReport
    {
        ProjectPath = projectPath,
        State = "unknown",
        Reason = reason,
    };

    /// <summary>
    /// JSON null, numbers and other non-string values all read as null.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }
}
