using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Models;

namespace QuaraLia.Services.Reputation;

/// <summary>
/// Persists one <see cref="ReputationRecord"/> per identity as a JSON file in
/// <c>%APPDATA%/QuaraLia/reputation/</c>. Per-identity <see cref="SemaphoreSlim"/> locks
/// prevent concurrent corruption.
/// </summary>
public partial class ReputationStore
{
    private readonly string _baseDir;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>
    /// Initializes a new instance of <see cref="ReputationStore"/>.
    /// </summary>
    /// <param name="appDataDir">
    /// The directory under which the <c>reputation/</c> store lives. When <c>null</c>,
    /// defaults to <c>%APPDATA%/QuaraLia</c>.
    /// </param>
    public ReputationStore(string? appDataDir = null)
    {
        string root = appDataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaraLia");
        _baseDir = Path.Combine(root, "reputation");
    }

    /// <summary>
    /// Canonicalizes and sanitizes an agent identity for use as a filename.
    /// Lowercases, replaces the character set <c>[^a-z0-9.-]</c> with <c>-</c>,
    /// appends a 16-char SHA-256 hash suffix for collision resistance,
    /// and truncates to 250 chars. Empty <c>IdentityRaw</c> → <c>empty-{hash}</c>.
    /// </summary>
    public static string SanitizeIdentity(string identityRaw)
    {
        // A null identity also lands here and hashes as the empty string, so null and "" share one
        // file and one lock.
        if (string.IsNullOrEmpty(identityRaw))
        {
            return $"empty-{ComputeHash16(identityRaw ?? "")}";
        }

        var lower = identityRaw.ToLowerInvariant();
        // Every disallowed character becomes one dash each, so "a/b c" and "a_b_c" both yield
        // "a-b-c"; only the hash suffix keeps them apart.
        var sanitized = AllowedCharsRegex().Replace(lower, "-");
        // The hash is taken from the raw input, not the lowercased form, so "Agent" and "agent"
        // sanitize to the same prefix but get different suffixes and stay separate files.
        var hash = ComputeHash16(identityRaw);
        var result = $"{sanitized}-{hash}";

        // Truncation cuts from the end, so a long identity loses part or all of its hash suffix;
        // the 250 cap sits below the common 255-char filename limit, leaving room for ".json".
        if (result.Length > 250)
        {
            result = result.Substring(0, 250);
        }

        return result;
    }

    private static string ComputeHash16(string raw)
    {
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = SHA256.HashData(bytes);
        // 16 hex characters keep the first 8 bytes (64 bits) of the SHA-256 digest.
        return Convert.ToHexStringLower(hash).Substring(0, 16);
    }

    [GeneratedRegex(@"[^a-z0-9.\-]")]
    private static partial Regex AllowedCharsRegex();

    /// <summary>
    /// Returns the full file path for an identity's reputation record.
    /// </summary>
    public string GetFilePath(string identityRaw)
    {
        return Path.Combine(_baseDir, SanitizeIdentity(identityRaw) + ".json");
    }

    /// <summary>
    /// Reads an identity's reputation record under its per-identity lock.
    /// Returns <c>null</c> when the file does not exist or contains corrupt JSON.
    /// </summary>
    public async Task<ReputationRecord?> LoadAsync(string identity)
    {
        var path = GetFilePath(identity);
        // Checked before taking the lock so a missing record costs no semaphore; checked again
        // inside because a concurrent writer may create it in between.
        if (!File.Exists(path))
        {
            return null;
        }

        // The lock is keyed by the sanitized name, so raw identities that sanitize alike share one
        // semaphore and one file.
        var semaphore = GetLock(identity);
        await semaphore.WaitAsync();
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(path);
            try
            {
                return JsonSerializer.Deserialize<ReputationRecord>(json, JsonDefaults.ReadOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Writes (upserts) an identity's reputation record under its per-identity lock.
    /// </summary>
    public async Task SaveAsync(ReputationRecord record)
    {
        var semaphore = GetLock(record.Identity);
        await semaphore.WaitAsync();
        try
        {
            // Created on every save so the first write succeeds even when the store directory has
            // never existed.
            Directory.CreateDirectory(_baseDir);
            var filePath = GetFilePath(record.Identity);
            var json = JsonSerializer.Serialize(record, JsonDefaults.Options);
            await File.WriteAllTextAsync(filePath, json);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Loads every persisted identity record.
    /// Enumerates all <c>*.json</c> files in the reputation directory, takes each file's own
    /// per-identity lock (so it serializes correctly against concurrent <see cref="LoadAsync"/>,
    /// <see cref="SaveAsync"/> and the other locked operations), deserializes with
    /// <see cref="JsonDefaults.ReadOptions"/> skipping corrupt files, and returns the
    /// successfully loaded <see cref="ReputationRecord"/> list.
    /// </summary>
    public async Task<List<ReputationRecord>> LoadAllAsync()
    {
        var results = new List<ReputationRecord>();
        if (!Directory.Exists(_baseDir))
        {
            return results;
        }

        foreach (var filePath in Directory.GetFiles(_baseDir, "*.json"))
        {
            // The file name is already the sanitized key, so this takes the same semaphore GetLock
            // would return for that identity.
            var sanitized = Path.GetFileNameWithoutExtension(filePath);
            var semaphore = _locks.GetOrAdd(sanitized, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();
            try
            {
                if (!File.Exists(filePath))
                {
                    // The file can vanish between enumeration and acquiring the lock; continue
                    // still runs the finally and releases the semaphore.
                    continue;
                }

                var json = await File.ReadAllTextAsync(filePath);
                try
                {
                    var record = JsonSerializer.Deserialize<ReputationRecord>(json, JsonDefaults.ReadOptions);
                    if (record != null)
                    {
                        // A file holding the JSON literal null deserializes to null and is dropped
                        // rather than added.
                        results.Add(record);
                    }
                }
                catch (JsonException)
                {
                    // Corrupt JSON — skip this file individually, don't abort.
                    continue;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        return results;
    }

    /// <summary>
    /// Loads the record for <paramref name="identity"/> under its per-identity lock.
    /// If the record does not exist yet (or is corrupt), a fresh zero-filled baseline
    /// is created, persisted, and returned. Because the load and the conditional create
    /// happen under the same lock, concurrent callers cannot produce a
    /// TOCTOU double-write.
    /// </summary>
    public async Task<ReputationRecord> GetOrCreateAsync(string identity)
    {
        var semaphore = GetLock(identity);
        await semaphore.WaitAsync();
        try
        {
            // The internal helpers are used because SemaphoreSlim is not reentrant; calling
            // LoadAsync or SaveAsync here would wait on the lock already held and never return.
            var existing = await LoadInternalAsync(identity);
            if (existing != null)
            {
                return existing;
            }

            // A corrupt file also yields null here, so it is overwritten with this baseline and
            // its old contents are lost.
            var record = new ReputationRecord
            {
                Identity = identity,
                Profile = TrustProfile.New,
            };
            await SaveInternalAsync(record);
            return record;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Record the outcome of a task. Loads the record (starting a fresh one if absent),
    /// increments counters under per-identity lock.
    /// </summary>
    public async Task RecordTaskOutcome(string identity, bool succeeded, bool escalated)
    {
        var semaphore = GetLock(identity);
        await semaphore.WaitAsync();
        try
        {
            // A missing or corrupt record restarts from zero, and the save below replaces whatever
            // was on disk.
            var record = await LoadInternalAsync(identity);
            if (record == null)
            {
                record = new ReputationRecord { Identity = identity, Profile = TrustProfile.New };
            }

            // TasksSucceeded and TasksFailed always sum to TasksTotal; TasksEscalated counts
            // independently of success.
            record.TasksTotal++;
            if (succeeded) record.TasksSucceeded++;
            else record.TasksFailed++;
            if (escalated) record.TasksEscalated++;

            await SaveInternalAsync(record);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Append a single reputation incident under the per-identity lock.
    /// </summary>
    public async Task AddIncident(string identity, ReputationIncident incident)
    {
        var semaphore = GetLock(identity);
        await semaphore.WaitAsync();
        try
        {
            var record = await LoadInternalAsync(identity);
            if (record == null)
            {
                record = new ReputationRecord { Identity = identity, Profile = TrustProfile.New };
            }

            record.Incidents.Add(incident);
            await SaveInternalAsync(record);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// The team pipeline's task end (the orchestrator's OnPhaseCompleted): Done succeeds, a review cap or a
    /// hand-off to the user is escalated, and a failed task is also a high incident.
    /// </summary>
    public async Task RecordPhaseOutcome(string identity, string taskId, PhaseStatus status)
    {
        await RecordTaskOutcome(identity, status == PhaseStatus.Done, status is PhaseStatus.MaxReviewReached or PhaseStatus.Escalated);
        if (status == PhaseStatus.Failed)
            await AddIncident(identity, new ReputationIncident(DateTime.UtcNow, "task-failed", IncidentSeverity.High, "The task failed.", taskId));
    }

    /// <summary>
    /// Validate + apply a trust-profile transition under
    /// the per-identity lock. Allowed transitions append a
    /// <see cref="ReputationTransition"/>; forbidden transitions are rejected with
    /// the gating approver role and a structured reason.
    /// </summary>
    public async Task<TransitionResult> ApplyTransitionAsync(
        string identity,
        TrustProfile target,
        string by,
        string reason)
    {
        var semaphore = GetLock(identity);
        await semaphore.WaitAsync();
        try
        {
            var record = await LoadInternalAsync(identity);
            if (record == null)
            {
                record = new ReputationRecord { Identity = identity, Profile = TrustProfile.New };
            }

            // Validation runs on the freshly loaded record inside the lock, so no concurrent
            // counter or incident update can slip between the check and the write.
            var result = TransitionValidator.ValidateTransition(record, target);
            if (!result.Allowed)
            {
                // A refusal writes nothing, so a refused transition on an absent identity does not
                // create its file.
                return result;
            }

            var from = record.Profile;
            record.Profile = target;
            record.Transitions.Add(new ReputationTransition(
                DateTime.UtcNow, from, target, by, reason));
            await SaveInternalAsync(record);
            return result;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Deterministic disqualification: if the identity has a high/critical
    /// incident since its most recent rehabilitation, auto-transition to
    /// <see cref="TrustProfile.Disqualified"/>.
    /// </summary>
    public async Task CheckAutoDisqualification(string identity)
    {
        var semaphore = GetLock(identity);
        await semaphore.WaitAsync();
        try
        {
            var record = await LoadInternalAsync(identity);
            if (record == null)
            {
                // No record means no incidents, so nothing is created for an unknown identity.
                return;
            }

            // Returning here avoids appending a Disqualified→Disqualified transition on every
            // call.
            if (record.Profile == TrustProfile.Disqualified)
            {
                return;
            }

            // A Disqualified→New rehabilitation clears the incident history above it.
            // High/critical incidents older than the most recent Disqualified→New transition
            // are excluded from the check below, so a rehabilitated identity is not
            // immediately re-disqualified by the incidents that preceded it.
            var rehabilitation = record.Transitions.LastOrDefault(t =>
                t.To == TrustProfile.New && t.From == TrustProfile.Disqualified);
            // Incidents dated exactly at the rehabilitation instant are excluded because the
            // comparison below is strictly greater.
            var rehabCutoff = rehabilitation?.Date ?? DateTime.MinValue;

            // Disqualify if this identity has a high/critical incident and is currently
            // non-Disqualified.
            if (!record.Incidents.Any(i => i.Date > rehabCutoff
                && (i.Severity == IncidentSeverity.High || i.Severity == IncidentSeverity.Critical)))
            {
                return;
            }

            // This bypasses TransitionValidator; the validator allows any profile to Disqualified,
            // and the same-profile case was excluded above.
            var from = record.Profile;
            record.Profile = TrustProfile.Disqualified;
            record.Transitions.Add(new ReputationTransition(
                DateTime.UtcNow, from, TrustProfile.Disqualified,
                "system", "Auto-disqualified: high/critical incident"));
            await SaveInternalAsync(record);
        }
        finally
        {
            semaphore.Release();
        }
    }

    // ── Private helpers ──────────────────────────────────────────

    /// <summary>
    /// Internal load: no lock acquisition (caller already holds per-identity lock).
    /// </summary>
    private async Task<ReputationRecord?> LoadInternalAsync(string identity)
    {
        var path = GetFilePath(identity);
        if (!File.Exists(path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(path);
        try
        {
            return JsonSerializer.Deserialize<ReputationRecord>(json, JsonDefaults.ReadOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Internal save: no lock acquisition (caller already holds per-identity lock).
    /// </summary>
    private async Task SaveInternalAsync(ReputationRecord record)
    {
        Directory.CreateDirectory(_baseDir);
        var filePath = GetFilePath(record.Identity);
        var json = JsonSerializer.Serialize(record, JsonDefaults.Options);
        await File.WriteAllTextAsync(filePath, json);
    }

    private SemaphoreSlim GetLock(string identity)
    {
        var sanitized = SanitizeIdentity(identity);
        return _locks.GetOrAdd(sanitized, _ => new SemaphoreSlim(1, 1));
    }
}
