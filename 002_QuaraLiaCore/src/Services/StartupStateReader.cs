using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Read side of the marker file, defaulting to the same path StartupOutcomeMarker writes.
/// </summary>
public class StartupStateReader
{
    private readonly string _filePath;

    public StartupStateReader(string? filePath = null)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
    }

    public static string DefaultFilePath => StartupOutcomeMarker.DefaultFilePath;

    /// <summary>
    /// Drops the transient signal, so a locked file reads as null just like an absent one. Callers
    /// that must tell them apart use TryRead.
    /// </summary>
    public StartupStateRecord? Read()
    {
        TryRead(out var record);
        return record;
    }

    /// <summary>
    /// Reads the startup-state marker, distinguishing a TRANSIENT read failure (the file
    /// exists but a concurrent atomic replace momentarily locks it) from a genuine absence
    /// or a corrupt/unparseable record.
    ///
    /// Returns true when the result is definitive: the file was absent/empty (record == null),
    /// or it parsed. Returns false ONLY on an IOException/UnauthorizedAccessException -- the one
    /// case where "no record" is the operational truth we must not act on. Callers (the update
    /// orchestrator / RestoreBackupFinalizer) MUST defer their whole pass when this returns
    /// false, rather than treating the unreadable record as "no marker" and falling through to
    /// a new-build action. Silent only on the genuine absent/corrupt path -- the same
    /// never-throws contract as before, now with an exact signal.
    /// </summary>
    public bool TryRead(out StartupStateRecord? record)
    {
        try
        {
            // Cleared first so the out value is null on every path except a successful parse.
            record = null;
            if (!File.Exists(_filePath))
            {
                return true;
            }

            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return true;
            }

            // A JSON "null" literal deserializes to null and still counts as definitive.
            record = JsonSerializer.Deserialize<StartupStateRecord>(json, JsonDefaults.ReadOptions);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Transient contention with a concurrent AtomicWrite replace -- the file is
            // momentarily locked. Loudly distinct from "absent/corrupt" (not this catch)
            // so the next pass can succeed instead of seeing a false "no marker".
            CoreDiagnostics.Log(
                "STARTUP_STATE_READ_RETRY",
                $"startup-state read failed transiently ({ex.GetType().Name}); caller must defer this pass");
            record = null;
            return false;
        }
        catch
        {
            // Corrupt JSON or any other non-I/O failure is treated as definitive absence.
            record = null;
            return true;
        }
    }
}
