/*
 * Reads every *.json file in the legacy ideas folder except the marker, each as a list of saved
 * ideas. It creates one Notepad idea for each id not yet recorded, appending a provenance note and
 * restoring read state. The marker set is loaded once, then the id is added and the file rewritten
 * after each successful creation, so progress survives a stop partway through. Run returns how
 * many ideas this call imported. Failures are logged and turn into a partial or zero count rather
 * than an exception escaping from the gated work.
 */
namespace QuaraLia.Core.Services;

using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

/// <summary>
/// One-shot, idempotent import of legacy per-project saved ideas into the Notepad.
///
/// The marker records imported ids in a file beside the ideas and every read-check-write cycle runs
/// under a CrossProcessStoreLock, so two processes can't both import the same idea. A failed import
/// never leaves the id marked done, and an unreadable marker never re-imports the lot.
/// </summary>
public static class SavedIdeasMigration
{
    /// <summary>
    /// Used unless the caller passes ideasDirOverride.
    /// </summary>
    private static readonly string DefaultIdeasDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "saved-ideas");

    /// <summary>
    /// The marker sits among the idea files and also ends in .json, so the file loop must skip it
    /// by name.
    /// </summary>
    private const string MarkerFileName = ".migrated.json";

    public static int Run(NotepadFileStore store, string? ideasDirOverride = null)
    {
        var dir = ideasDirOverride ?? DefaultIdeasDir;
        // A missing folder means nothing to import; the lock is never attempted.
        if (!Directory.Exists(dir))
        {
            return 0;
        }

        var markerPath = Path.Combine(dir, MarkerFileName);

        IDisposable gate;
        try
        {
            var mutex = new CrossProcessStoreLock(markerPath, "IDEAS_MIGRATION", 5);
            // Not getting the lock is not retried here; the run imports nothing and a later call
            // can do the work.
            if (!mutex.TryAcquire(out gate))
            {
                CoreDiagnostics.Log("IDEAS_MIGRATION",
                    $"another process is migrating or the lock is unavailable — skipping this run for '{markerPath}'");
                return 0;
            }
        }
        catch (Exception ex)
        {
            // A throw while building or taking the lock is treated like a busy lock: log and
            // import nothing.
            CoreDiagnostics.Log("IDEAS_MIGRATION", $"Could not take the migration gate for '{markerPath}': {ex.Message}");
            return 0;
        }

        using (gate)
        {
            try
            {
                var marker = LoadMarker(markerPath);
                // LoadMarker returns null only on an I/O or access error. A malformed marker comes
                // back as an empty set and the run continues.
                if (marker is null)
                {
                    return 0;
                }

                int imported = 0;
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    // Compared case-insensitively so the marker is skipped whatever casing the
                    // filesystem reports.
                    if (string.Equals(Path.GetFileName(file), MarkerFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    List<SavedIdea>? ideas;
                    try
                    {
                        ideas = JsonSerializer.Deserialize<List<SavedIdea>>(File.ReadAllText(file), JsonDefaults.ReadOptions);
                    }
                    catch (Exception ex)
                    {
                        // Nothing from an unreadable file is marked, so it is read again on the
                        // next run.
                        CoreDiagnostics.Log("IDEAS_MIGRATION", $"Skipped unreadable {Path.GetFileName(file)}: {ex.Message}");
                        continue;
                    }

                    // A file holding JSON null deserializes to null and is skipped.
                    if (ideas is null)
                    {
                        continue;
                    }

                    foreach (var idea in ideas)
                    {
                        // Ideas without an id are never imported, as there would be nothing to
                        // record. The marker check also skips an id already imported from an
                        // earlier file in this run.
                        if (string.IsNullOrEmpty(idea.Id) || marker.Contains(idea.Id))
                        {
                            continue;
                        }

                        try
                        {
                            // The title check uses the original body, before the provenance note
                            // is appended.
                            var title = string.IsNullOrWhiteSpace(idea.Title)
                                ? NotepadFileStore.DeriveIdeaTitle(idea.Body)
                                : idea.Title;
                            var created = store.CreateIdea(title, WithProvenance(idea));
                            // Only ideas already read in the old store get MarkRead on the new
                            // one.
                            if (!idea.Unread)
                            {
                                store.MarkRead(created);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The id stays out of the marker, so this idea is tried again next
                            // run.
                            CoreDiagnostics.Log("IDEAS_MIGRATION", $"Skipped idea {idea.Id}: {ex.Message}");
                            continue;
                        }

                        // Saved after every import, not once at the end, so a stop loses the
                        // record of at most the idea in flight.
                        marker.Add(idea.Id);
                        try
                        {
                            SaveMarker(markerPath, marker);
                        }
                        catch (Exception ex)
                        {
                            CoreDiagnostics.Log("IDEAS_MIGRATION", $"Marker write failed after importing idea {idea.Id} — stopping to avoid " +
                                $"re-importing it as a duplicate on every start: {ex.Message}");
                            // The idea just created still counts toward the returned total even
                            // though its id was not persisted.
                            imported++;
                            CoreDiagnostics.Log("IDEAS_MIGRATION", $"Imported {imported} saved idea(s) into the notepad store before stopping.");
                            return imported;
                        }

                        imported++;
                    }
                }

                if (imported > 0)
                {
                    CoreDiagnostics.Log("IDEAS_MIGRATION", $"Imported {imported} saved idea(s) into the notepad store.");
                }

                return imported;
            }
            catch (Exception ex)
            {
                // A failure here, such as Directory.GetFiles throwing, returns 0 even if earlier
                // ideas in this run were already imported and recorded.
                CoreDiagnostics.Log("IDEAS_MIGRATION", $"Migration failed: {ex.Message}");
                return 0;
            }
        }
    }

    /// <summary>
    /// Ideas without a project path keep their body unchanged. Otherwise a quoted line is added
    /// after a blank line. For example, body "Try X\n" from /p that was later edited becomes "Try
    /// X", a blank line, then "&gt; imported from saved ideas of /p, saved &lt;created&gt;, edited
    /// &lt;modified&gt;", with times in the "u" format.
    /// </summary>
    private static string WithProvenance(SavedIdea idea)
    {
        if (string.IsNullOrWhiteSpace(idea.ProjectPath))
        {
            return idea.Body;
        }

        var provenance = $"> imported from saved ideas of {idea.ProjectPath.Trim()}, saved {idea.CreatedAt:u}";
        if (idea.ModifiedAt > idea.CreatedAt)
        {
            provenance += $", edited {idea.ModifiedAt:u}";
        }

        return string.IsNullOrWhiteSpace(idea.Body)
            ? provenance
            : idea.Body.TrimEnd() + "\n\n" + provenance;
    }

    /// <summary>
    /// There are three outcomes. A missing file gives an empty set, and an I/O or access error
    /// gives null. Any other failure, such as malformed JSON, gives an empty set, so every idea is
    /// imported again. Null and empty ids in the file are dropped.
    /// </summary>
    private static HashSet<string>? LoadMarker(string markerPath)
    {
        var imported = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(markerPath))
            {
                var ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(markerPath), JsonDefaults.ReadOptions);
                if (ids is not null)
                {
                    foreach (var id in ids)
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            imported.Add(id);
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CoreDiagnostics.Log("IDEAS_MIGRATION", $"Marker unreadable ({ex.GetType().Name}) — skipping this run to avoid re-importing " +
                $"everything as duplicates: {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("IDEAS_MIGRATION", $"Corrupt marker, starting fresh: {ex.Message}");
        }

        return imported;
    }

    private static void SaveMarker(string markerPath, HashSet<string> ids)
    {
        // Written as a plain JSON array of id strings, the shape LoadMarker reads back.
        var json = JsonSerializer.Serialize(ids.ToArray(), JsonDefaults.Options);
        FileHelper.AtomicWrite(markerPath, json);
    }
}
