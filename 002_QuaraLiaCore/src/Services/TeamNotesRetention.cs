using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Purges team-note bodies that are both
/// <see cref="TeamNote.IsRead"/> and older than a retention window, from the shared
/// notes store (planning/sync). A personal-discuss note can grow large (tool_use/
/// thinking inlined), and belief in the store survives restart only while
/// the record lives — so as records age past the window they leave the store for
/// good. The cutoff is computed from UTC; <see cref="TeamNote.Timestamp"/> is always
/// UTC on write (<see cref="TeamNotesService"/>), never from local time.
///
/// Pure, side-effect-free core over plain lists; <see cref="PruneDirectory"/> is the
/// store-touching driver (per-file JSON read-modify-write, atomic temp+Move — the
/// <see cref="TeamNotesService"/> idiom).
/// </summary>
public static class TeamNotesRetention
{
    /// <summary>
    /// Returns the notes worth keeping and the count removed. A note is removed iff
    /// <c>IsRead</c> and its <c>Timestamp</c> is strictly older than
    /// <paramref name="cutoffUtc"/> (exactly-at-cutoff survives). Unread notes always
    /// survive regardless of age — retention must not silently drop a note no one has
    /// seen. Input order is preserved; the input list is never mutated.
    /// </summary>
    public static (List<TeamNote> Kept, int Removed) Apply(
        IReadOnlyList<TeamNote> notes,
        DateTime cutoffUtc)
    {
        var kept = new List<TeamNote>(notes.Count);
        var removed = 0;
        foreach (var note in notes)
        {
            if (IsRemovable(note, cutoffUtc))
            {
                removed++;
            }
            else
            {
                kept.Add(note);
            }
        }
        return (kept, removed);
    }

    /// <summary>
    /// The strict comparison keeps a note stamped exactly at the cutoff.
    /// </summary>
    private static bool IsRemovable(TeamNote note, DateTime cutoffUtc) =>
        note.IsRead && note.Timestamp < cutoffUtc;

    /// <summary>
    /// Stands in when no lock callback is given, so disposal is always safe.
    /// </summary>
    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Driver that applies the retention on disk: for every <c>*.json</c> under
    /// <paramref name="notesDir"/> (a <c>team_&lt;guid&gt;.notes</c> directory), reads
    /// the note list and — if anything is removable — rewrites the file keeping only
    /// survivors via atomic temp+Move. The whole check-and-rewrite runs under the
    /// caller-supplied per-file lock: when TeamCommunicationService is wired, pass
    /// <c>od => this.Sync.AcquireFileLock(od)</c>; tests may supply a real lock over a
    /// temp store or leave <c>null</c>, in which case the driver passes
    /// <see cref="NullScope.Instance"/> (a no-op disposable). Files with nothing
    /// removable are never rewritten. Returns the total notes removed across all
    /// files. <paramref name="retentionDays"/> &lt;= 0 returns 0 without touching the
    /// directory.
    /// </summary>
    public static int PruneDirectory(
        string notesDir,
        int retentionDays,
        DateTime utcNow,
        Func<string, IDisposable>? acquireFileLock = null)
    {
        // A non-positive retention disables pruning, and a missing directory counts as nothing
        // removed.
        if (retentionDays <= 0 || !Directory.Exists(notesDir))
        {
            return 0;
        }

        // With retentionDays 30, the cutoff is utcNow minus 30 days. A read note 30 days and one
        // second old is removed, and one exactly 30 days old is kept.
        var cutoff = utcNow.AddDays(-retentionDays);
        var totalRemoved = 0;

        foreach (var file in Directory.GetFiles(notesDir, "*.json"))
        {
            try
            {
                // Read (unlocked) to decide whether the file has anything removable —
                // most files won't, and they're never rewritten. If something is
                // removable, re-read UNDER the per-file lock: the discuss handler
                // could have appended a reply between this unlocked read
                // and the rewrite, and a rewrite from the stale snapshot would drop
                // it. The locked re-read is authoritative.
                var snapshot = JsonSerializer.Deserialize<List<TeamNote>>(File.ReadAllText(file), JsonDefaults.ReadOptions);
                // A file containing JSON null or an empty list, or one with nothing removable, is
                // skipped without taking the lock.
                if (snapshot is null || snapshot.Count == 0 || Apply(snapshot, cutoff).Removed <= 0)
                {
                    continue;
                }

                // The lock is taken before the re-read and, through the using declaration, held
                // until the write and Move finish. It is released at the end of each file's
                // iteration. With no lock supplied, the no-op scope keeps the using valid.
                using var guard = acquireFileLock?.Invoke(file) ?? NullScope.Instance;
                var notes = JsonSerializer.Deserialize<List<TeamNote>>(File.ReadAllText(file), JsonDefaults.ReadOptions);
                if (notes is null || notes.Count == 0)
                {
                    continue;
                }

                // Removable notes are the ones in the locked read
                // (read && older than cutoff).
                var removableIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var n in notes)
                {
                    if (IsRemovable(n, cutoff))
                    {
                        removableIds.Add(n.Id);
                    }
                }
                if (removableIds.Count == 0)
                {
                    continue; // the file changed since the snapshot and nothing is left to remove
                }

                var locked = JsonSerializer.Deserialize<List<TeamNote>>(File.ReadAllText(file), JsonDefaults.ReadOptions);
                if (locked is null || locked.Count == 0)
                {
                    continue;
                }

                // Survivors are chosen by Id with an ordinal comparison, so matching depends on
                // exact Id strings.
                var kept = locked.Where(n => !removableIds.Contains(n.Id)).ToList();
                var removed = locked.Count - kept.Count;
                if (removed <= 0)
                {
                    continue;
                }

                // The full JSON goes to a sibling temp file first, so a failed write leaves the
                // original file untouched. Leftover ".tmp" files never match the "*.json" scan.
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(kept, JsonDefaults.Options));
                File.Move(tmp, file, overwrite: true);
                // The total grows only after the Move succeeds, so a file that throws adds nothing
                // to the returned count.
                totalRemoved += removed;
            }
            catch (Exception ex)
            {
                // Any failure, such as bad JSON, IO or the lock, skips only this file. The
                // remaining files are still pruned.
                System.Diagnostics.Trace.TraceWarning($"TeamNotesRetention: skipping {file}: {ex.Message}");
            }
        }

        return totalRemoved;
    }
}
