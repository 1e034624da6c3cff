using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Persists the single <see cref="RollbackIncident"/> (<c>rollback-incident.json</c> in
/// local state). At most one exists — one version is enough to stop the
/// update→crash loop.
/// </summary>
/// <remarks>
/// Reads and writes are serialized by an in-process lock; mutations return a success flag
/// so callers can treat a failed persist as a retry.
/// </remarks>
public class RollbackIncidentStore
{
    /// <summary>Local-state incident file path (default location).</summary>
    public static string DefaultFilePath =>
        Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "rollback-incident.json");

    private readonly string _filePath;
    // In-process lock: keeps each read and write of the incident file atomic within this instance.
    private readonly object _lock = new();

    public RollbackIncidentStore(string? filePath = null)
    {
        // A null or whitespace path selects DefaultFilePath.
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath!;
    }

    /// <summary>Load the incident, or null if none exists / the read fails / file is corrupt.</summary>
    public RollbackIncident? Load()
    {
        TryLoad(out var incident);
        return incident;
    }

    /// <summary>
    /// Load the incident and say whether the read is trustworthy. <c>false</c> means a
    /// TRANSIENT read failure (sharing violation / permission race), so the caller should
    /// defer; a corrupt file still reports <c>true</c> with no incident, since waiting
    /// cannot help there.
    /// </summary>
    public bool TryLoad(out RollbackIncident? incident)
    {
        lock (_lock)
        {
            try
            {
                incident = null;
                // A missing or blank file is a trustworthy "no incident", not a retry case.
                if (!File.Exists(_filePath)) return true;

                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json)) return true;

                // A JSON "null" literal deserializes to a null incident and is still a trustworthy
                // read.
                incident = JsonSerializer.Deserialize<RollbackIncident>(json, JsonDefaults.ReadOptions);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Transient — caller decides: deferral is the only safe recourse
                // (the file may exist and parse on the next pass).
                CoreDiagnostics.Log("ROLLBACK_INCIDENT_READ_RETRY",
                    $"rollback-incident read failed transiently ({ex.GetType().Name}); caller must defer this pass");
                incident = null;
                return false;
            }
            catch
            {
                // Corrupt JSON / bad DateTime format → treated as no incident,
                // and the read is trustworthy: the file is readable, its content unusable.
                incident = null;
                return true;
            }
        }
    }

    /// <summary>Persist the incident durably via atomic write. Returns false on failure.</summary>
    public bool Save(RollbackIncident incident)
    {
        // A null incident returns false without touching disk.
        if (incident == null) return false;

        lock (_lock)
        {
            try
            {
                // Writes use JsonDefaults.Options while reads use ReadOptions, so both sides must
                // stay compatible.
                var json = JsonSerializer.Serialize(incident, JsonDefaults.Options);
                FileHelper.AtomicWrite(_filePath, json);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A transient rename/open failure is reported so the caller can re-attempt
                // (these store mutations are idempotent).
                CoreDiagnostics.Log("ROLLBACK_INCIDENT_WRITE_RETRY",
                    $"rollback-incident write failed ({ex.GetType().Name}); not persisted, caller must re-attempt");
                return false;
            }
        }
    }

    /// <summary>
    /// Delete the incident file. Returns false when a file existed but could not be deleted:
    /// like <c>Save</c>, the delete side is non-silent so a stale incident never goes
    /// unnoticed. Absent file → true (nothing to do).
    /// </summary>
    public bool Delete()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_filePath))
                    File.Delete(_filePath);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CoreDiagnostics.Log("ROLLBACK_INCIDENT_DELETE_RETRY",
                    $"rollback-incident delete failed ({ex.GetType().Name}); file left in place, caller must re-attempt");
                return false;
            }
        }
    }

    /// <summary>
    /// Open a new incident for <paramref name="failedVersion"/>, or return the existing
    /// incident for the SAME failed version unchanged. A different failed version replaces
    /// the incident (continued attempts at one failed version must not reset attempted/dates).
    /// </summary>
    public RollbackIncident? OpenOrGet(string? failedVersion, DateTime nowUtc)
    {
        TryOpenOrGet(failedVersion, nowUtc, out var incident);
        return incident;
    }

    /// <summary>
    /// Like <see cref="OpenOrGet"/>, but returns false when the existing incident could NOT be
    /// read (transient failure); the fresh incident is then not saved, so an incident that was
    /// merely not seen is never replaced.
    /// A VALID failed version matches an existing incident via version comparison; an INVALID
    /// one never matches and is stored as given.
    /// </summary>
    public bool TryOpenOrGet(string? failedVersion, DateTime nowUtc, out RollbackIncident? incident)
    {
        // A valid version is stored in normalized form, so later comparisons against it are
        // normalized on both sides.
        var valid = VersionString.TryNormalize(failedVersion, out var normalizedFailed);
        // An INVALID failed version is kept as given, so it can never match a real incident.
        if (!valid)
            normalizedFailed = failedVersion;

        var loaded = TryLoad(out var existing);
        // Reuse requires all of the following: a trustworthy read, an existing incident, a valid
        // input, a normalizable stored version, and an equal comparison. Anything else opens a
        // fresh incident.
        if (loaded && existing is not null &&
            valid && VersionString.TryNormalize(existing.FailedVersion, out var existingNorm) &&
            VersionHealthLedger.CompareVersions(existingNorm, normalizedFailed) == 0)
        {
            incident = existing;
            return true;
        }

        incident = new RollbackIncident { FailedVersion = normalizedFailed, StartedUtc = nowUtc };
        if (!loaded)
            return false;   // don't clobber an existing incident we merely failed to read
        Save(incident);
        return true;
    }

    /// <summary>
    /// Record a rung attempt (the TARGET version — what we swapped back to). Skips the
    /// disk write when the version is already recorded. Returns whether a write happened.
    /// </summary>
    public bool RecordAttempt(RollbackIncident incident, string targetVersion)
    {
        ArgumentNullException.ThrowIfNull(incident);
        if (string.IsNullOrWhiteSpace(targetVersion)) return false;

        // A deserialized incident may carry a null list.
        incident.Attempted ??= new List<string>();
        // Duplicates are detected by version comparison, not string equality.
        if (incident.Attempted.Any(a => VersionHealthLedger.CompareVersions(a, targetVersion) == 0))
            return false;

        incident.Attempted.Add(targetVersion);
        return Save(incident);
    }

    /// <summary>
    /// Remove a recorded rung attempt (the counterpart of <see cref="RecordAttempt"/>).
    /// A rollback launch that could not even be STARTED must leave no trace: otherwise the
    /// next failure from that exact target would dead-end as "already tried".
    /// Returns whether a write happened.
    /// </summary>
    public bool ForgetAttempt(RollbackIncident incident, string targetVersion)
    {
        ArgumentNullException.ThrowIfNull(incident);
        if (string.IsNullOrWhiteSpace(targetVersion)) return false;
        if (incident.Attempted is not { Count: > 0 }) return false;

        // RemoveAll drops every equivalent entry, not just the first one.
        var removed = incident.Attempted.RemoveAll(
            a => VersionHealthLedger.CompareVersions(a, targetVersion) == 0);
        // Disk is written only when something was actually removed.
        return removed > 0 && Save(incident);
    }

    /// <summary>Note that the user declined the last-known-good prompt. Returns whether a write happened.</summary>
    public bool MarkUserDeclined(RollbackIncident incident)
    {
        ArgumentNullException.ThrowIfNull(incident);
        incident.UserDeclined = true;
        return Save(incident);
    }

    /// <summary>
    /// Latch that the reinstall notice has been shown. Returns whether THIS call won the
    /// latch — false means another pass already showed it (or the write failed), so the
    /// caller must not popup again.
    /// </summary>
    public bool MarkReinstallNoticeShown(RollbackIncident incident)
    {
        ArgumentNullException.ThrowIfNull(incident);
        // An already-latched incident returns false without writing.
        if (incident.ReinstallNoticeShown) return false;
        incident.ReinstallNoticeShown = true;
        return Save(incident);
    }

    /// <summary>
    /// Close the incident once the current version has run without failure for at least
    /// <paramref name="healthyThresholdMinutes"/> (minimum 1). Returns whether it was closed.
    /// </summary>
    public bool CloseIfHealthRestored(string? currentVersion, VersionHealthLedger ledger,
        int healthyThresholdMinutes)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        // With no incident there is nothing to close, and the ledger is never consulted.
        if (Load() is null) return false;
        if (!VersionString.TryNormalize(currentVersion, out var current)) return false;

        // A failed ledger read must not be taken as "healthy" and close the incident.
        if (!ledger.TryGetAll(out var health)) return false;
        // The floor is 1 minute, so 0 or a negative value behaves as 1.
        var threshold = Math.Max(1, healthyThresholdMinutes);
        // A matching record counts once it has gone at least threshold minutes since its last
        // failure. With a threshold of 30, 45 qualifies and 29 does not.
        var currentHealthy = health.Any(r =>
            VersionString.TryNormalize(r.Version, out var v)
            && VersionHealthLedger.CompareVersions(v, current) == 0
            && !(r.MinutesSinceLastFailure < threshold));

        // The incident counts as closed only if the delete succeeds.
        return currentHealthy && Delete();
    }
}
