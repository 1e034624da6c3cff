/*
 * Builds a read-only snapshot of the secretary's state: whether observation is on and which flag
 * turned it on, the journal path and active-entry count, cursor positions, pass statistics and
 * unexamined cold catch-up spans. Build opens each store fresh over the given secretary directory
 * and reads it once, so calls share no state. The report's Unsynchronized is true when any of the
 * four stores says its cross-process lock couldn't be opened.
 */
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Positional record whose every field is filled by Build from one read of each store.
/// </summary>
public sealed record SecretaryStatusReport(
    bool Enabled,
    string EnabledSource,
    string JournalPath,
    int ActiveCount,
    Dictionary<string, long> Cursors,
    bool Unsynchronized,
    // Projected from SecretaryPassStatsStore.
    int MaterializedTodoCount,
    int MaterializedBacklogCount,
    int TotalCapBreaches,
    string LastCapBreachKind,
    DateTime? LastCapBreachAt,
    long LastCapBreachCount,
    IReadOnlyList<SecretaryUnexaminedSpanDto> UnexaminedSpans,
    int DroppedCommitChoreCount,
    int DroppedNoRetirementSignalCount)
{
    public static SecretaryStatusReport Build(string secretaryDir, string settingsPath, string hostJsonPath)
    {
        var journalSvc = new SecretaryJournalService(secretaryDir);
        var cursorStore = new SecretaryCursorStore(secretaryDir);

        // Desktop flag: set when the desktop opted in via settings.json.
        var desktop = ReadBoolFlag(settingsPath, "secretaryObservationEnabled");
        var daemon = SecretaryDaemonFlag.ReadEnabled(hostJsonPath);
        string source;
        // Enabled is true when either flag is set, and the source string names which one did; for
        // example, desktop true with daemon false gives "desktop:settings.json".
        if (desktop && daemon)
            source = "desktop+daemon";
        else if (desktop)
            source = "desktop:settings.json";
        else if (daemon)
            source = "daemon:host.json";
        else
            source = "none";

        var active = journalSvc.List(null, false).Count;
        // The cursors are copied into a new dictionary, so the report holds its own map rather
        // than the store's.
        var cursors = new Dictionary<string, long>(cursorStore.GetAllCursors());
        var pass = new SecretaryPassStatsStore(secretaryDir);
        var passStats = pass.Read();
        var coldCatchUpStore = new SecretaryColdCatchUpStore(secretaryDir);
        var coldCatchUp = coldCatchUpStore.GetAll();
        // The pass-stats fields are projected from the single Read result, so they all come from
        // the same snapshot.
        return new SecretaryStatusReport(
            Enabled: desktop || daemon,
            EnabledSource: source,
            JournalPath: journalSvc.JournalPath,
            ActiveCount: active,
            Cursors: cursors,
            Unsynchronized: journalSvc.Unsynchronized || cursorStore.Unsynchronized
                || coldCatchUpStore.Unsynchronized || pass.Unsynchronized,
            MaterializedTodoCount: passStats.MaterializedTodoCount,
            MaterializedBacklogCount: passStats.MaterializedBacklogCount,
            TotalCapBreaches: passStats.TotalBreaches,
            LastCapBreachKind: passStats.LastBreachKind.ToString(),
            LastCapBreachAt: passStats.LastBreachAt,
            LastCapBreachCount: passStats.LastBreachCount,
            UnexaminedSpans: SecretaryUnexaminedSpanDto.Project(coldCatchUp),
            DroppedCommitChoreCount: passStats.DroppedCommitChoreCount,
            DroppedNoRetirementSignalCount: passStats.DroppedNoRetirementSignalCount);
    }

    /// <summary>
    /// Public desktop-only flag snapshot for read-only status panels: reads only the desktop flag
    /// from settings.json, without looking at the daemon flag or writing the flag file.
    /// </summary>
    public static bool ReadDesktopEnabled(string settingsPath) =>
        ReadBoolFlag(settingsPath, "secretaryObservationEnabled");

    /// <summary>
    /// A missing file, a non-object root, an absent property, a non-true value or any read or parse
    /// exception all yield false, so a malformed settings file reads as disabled instead of failing
    /// the whole status build.
    /// </summary>
    private static bool ReadBoolFlag(string path, string propertyName)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Property names match case-insensitively; only a JSON true counts as set.
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // The first case-insensitive match decides; for example,
                // "SecretaryObservationEnabled": "true" (a JSON string, not a boolean) returns
                // false.
                if (string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.True;
            }
            return false;
        }
        catch { return false; }
    }
}
