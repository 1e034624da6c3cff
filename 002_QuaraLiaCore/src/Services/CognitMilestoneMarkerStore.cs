using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Single shared owner of the cognit cognit-milestone-markers.json map. Tracks, per
/// SpecialistCognit: whether the "ready for analysis" milestone was already
/// raised (MilestoneAlreadyNotified) and whether a roster auto-retire already
/// ran (AlreadyAutoRetired) — so the monitor fires each event exactly once per
/// cognit. Lives in Core, not any surface.
///
/// Uses the CrossProcess-lock + atomic-write + corrupt-file + transient-IO-skip
/// discipline of the other marker stores.
/// </summary>
public sealed class CognitMilestoneMarkerStore
{
    /// <summary>Diag category written by this store.</summary>
    private const string DiagCategory = "COGNIT_MILESTONE_MARKERS";

    private const string MapFileName = "cognit-milestone-markers.json";

    private readonly string _dir;
    private readonly Func<DateTime> _nowUtc;

    /// <param name="dir">Directory holding cognit-milestone-markers.json.</param>
    /// <param name="nowUtc">Injected clock (defaults to DateTime.UtcNow) — keeps LastUpdatedUtc deterministic in tests.</param>
    public CognitMilestoneMarkerStore(string dir, Func<DateTime>? nowUtc = null)
    {
        _dir = dir ?? throw new ArgumentNullException(nameof(dir));
        _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
    }

    private string MapPath => Path.Combine(_dir, MapFileName);

    /// <summary>
    /// Read-only view of <paramref name="cognitId"/>'s marker. Returns a fresh
    /// all-false marker WITHOUT inserting an entry when the file or the cognit's
    /// line is absent — so a Read never mutates LastUpdatedUtc.
    /// Nothing is written until a Mark* call.
    /// </summary>
    public CognitMilestoneMarker Read(string cognitId)
    {
        ArgumentException.ThrowIfNullOrEmpty(cognitId);
        var path = MapPath;
        var map = ReadMap(path);
        return map.Markers.TryGetValue(cognitId, out var marker) ? marker : new CognitMilestoneMarker();
    }

    /// <summary>Sets MilestoneAlreadyNotified = true. Persists + refreshes LastUpdatedUtc.</summary>
    public void MarkMilestoneNotified(string cognitId) =>
        Mutate(cognitId, m => m.MilestoneAlreadyNotified = true);

    /// <summary>Sets AlreadyAutoRetired = true. Persists + refreshes LastUpdatedUtc.</summary>
    public void MarkAutoRetired(string cognitId) =>
        Mutate(cognitId, m => m.AlreadyAutoRetired = true);

    /// <summary>Sets AutoRetireReason = reason. Persists + refreshes LastUpdatedUtc.</summary>
    public void RecordAutoRetireReason(string cognitId, string reason) =>
        Mutate(cognitId, m => m.AutoRetireReason = reason ?? "");

    /// <summary>
    /// Apply <paramref name="mutation"/> to <paramref name="cognitId"/>'s marker
    /// under the per-file CrossProcess lock, then atomic-write + refresh
    /// LastUpdatedUtc. A cognit's line is inserted (all-false) on first mutation.
    /// </summary>
    private void Mutate(string cognitId, Action<CognitMilestoneMarker> mutation)
    {
        ArgumentException.ThrowIfNullOrEmpty(cognitId);
        var path = MapPath;
        // A new lock object is built on every call, but all of them key on the map path, so Mark*
        // calls from any process take turns on this file.
        var @lock = new CrossProcessStoreLock(path, DiagCategory);
        using (@lock.Acquire())
        {
            // Runs only while the lock is held and before the read, so the sweep never overlaps
            // another mutation's write.
            FileHelper.SweepAbandonedTemps(path);

            // The read-modify-write happens inside the lock so that two processes marking
            // different cognits cannot overwrite each other's entries.
            var map = ReadMap(path, nullOnTransient: true);
            if (map is null)
            {
                CoreDiagnostics.Log(DiagCategory, "Mark skipped: markers file temporarily unreadable");
                return;
            }
            if (!map.Markers.TryGetValue(cognitId, out var marker))
            {
                marker = new CognitMilestoneMarker();
                map.Markers[cognitId] = marker;
            }

            mutation(marker);
            // Only the touched marker gets a new LastUpdatedUtc, and every mutation refreshes it,
            // even one that leaves the flag unchanged.
            marker.LastUpdatedUtc = _nowUtc();

            try
            {
                Directory.CreateDirectory(_dir);
                var json = JsonSerializer.Serialize(map, CognitMilestoneMarkerJsonContext.Default.CognitMilestoneMarkerMap);
                FileHelper.AtomicWrite(path, json);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(DiagCategory, $"Save failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Read-path counterpart. A transient IO / permission fault gets one short
    /// retry, then falls through to an empty map without a backup — never copies
    /// the map to .corrupt; only a genuine parse/format fault backs the file up
    /// as corrupt — so a brief cross-process delete/rename window can't destroy
    /// live markers.
    /// </summary>
    private static CognitMilestoneMarkerMap ReadMap(string path) => ReadMap(path, nullOnTransient: false)!;

    private static CognitMilestoneMarkerMap? ReadMap(string path, bool nullOnTransient)
    {
        // Runs at most twice: the first IO fault sleeps 100 ms and retries, and the second returns
        // an empty map, or null when nullOnTransient is set.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // A missing file is a normal empty state, not corruption.
                if (!File.Exists(path))
                    return new CognitMilestoneMarkerMap();
                var json = File.ReadAllText(path);
                // A file holding the JSON literal null deserializes to null and is treated as
                // empty.
                return JsonSerializer.Deserialize(json, CognitMilestoneMarkerJsonContext.Default.CognitMilestoneMarkerMap) ?? new CognitMilestoneMarkerMap();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (attempt == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                CoreDiagnostics.Log(DiagCategory, $"Read unavailable (transient, no backup taken): {ex.Message}");
                return nullOnTransient ? null : new CognitMilestoneMarkerMap();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(DiagCategory, $"Corrupt markers file: {ex.Message}");
                try
                {
                    File.Copy(path, path + ".corrupt", overwrite: true);
                    CoreDiagnostics.Log(DiagCategory, $"Corrupt file backed up to {path}.corrupt");
                }
                catch { }
                return new CognitMilestoneMarkerMap();
            }
        }
    }
}
