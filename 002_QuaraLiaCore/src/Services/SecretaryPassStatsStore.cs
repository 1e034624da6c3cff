using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Counters live in one JSON file shared by several processes. Every read and mutation reloads the
/// file under both locks, so the in-memory value is only a cache of the last committed file.
/// </summary>
public class SecretaryPassStatsStore
{
    private static readonly string DefaultDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary");
    private readonly string _dir;
    private readonly string _path;
    private readonly CrossProcessStoreLock _storeLock;
    /// <summary>
    /// Guards threads within this process and is always taken before the cross-process lock, never
    /// the other way round.
    /// </summary>
    private readonly object _lock = new();
    private SecretaryPassStats _stats = new();

    public SecretaryPassStatsStore(string? dirOverride = null)
    {
        _dir = dirOverride ?? DefaultDir;
        _path = Path.Combine(_dir, "pass-stats.json");
        _storeLock = new CrossProcessStoreLock(_path, "SECRETARY_PASS_STATS");
        Load();
    }

    /// <inheritdoc cref="CrossProcessStoreLock.Unsynchronized"/>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    /// <summary>Test-only: forced transient disk-read failure.</summary>
    internal Func<bool>? ReadFaultHookForTests;

    /// <summary>Committed snapshot under the cross-process lock (lead + workers share one file).</summary>
    public SecretaryPassStats Read()
    {
        // Reloads before returning so counts written by other processes are visible. The shallow
        // copy from `with` keeps callers from replacing fields on the cached instance.
        lock (_lock)
        {
            using var guard = _storeLock.Acquire();
            ReloadLocked();
            return Clone(_stats);
        }
    }

    /// <summary>
    /// Any other kind changes no counter, but the file is still reloaded and rewritten.
    /// </summary>
    public void RecordMaterialized(SecretaryMaterializedKind kind) =>
        Mutate(s =>
        {
            switch (kind)
            {
                case SecretaryMaterializedKind.Todo:
                    s.MaterializedTodoCount++;
                    break;
                case SecretaryMaterializedKind.Backlog:
                    s.MaterializedBacklogCount++;
                    break;
            }
        });

    /// <summary>
    /// A commit-chore candidate that did not reach the ledger — a workspace/run marker, or a
    /// below-quorum / declined vote. Proposals carry no stable id to ledger, so the counter plus
    /// the per-chat diagnostics is what keeps the loss visible (remediation 2026-07-20).
    /// </summary>
    public void RecordDroppedCommitChore() => Mutate(s => s.DroppedCommitChoreCount++);

    /// <summary>A revival candidate rejected for lacking any explicit reopen signal on every lens.</summary>
    public void RecordDroppedNoRetirementSignal() => Mutate(s => s.DroppedNoRetirementSignalCount++);

    /// <summary>
    /// TotalBreaches accumulates. The Last* fields describe only the most recent breach, and the
    /// timestamp is in UTC.
    /// </summary>
    public void RecordBreach(SecretaryCapBreachKind kind, long count) =>
        Mutate(s =>
        {
            s.TotalBreaches++;
            s.LastBreachKind = kind;
            s.LastBreachAt = DateTime.UtcNow;
            s.LastBreachCount = count;
        });

    private void Mutate(Action<SecretaryPassStats> mutate)
    {
        lock (_lock)
        {
            using var guard = _storeLock.Acquire();
            // Never persist a mutation computed from unread or reset in-memory defaults after a
            // transient I/O failure: the compare-and-swap below cannot tell those apart from a
            // legitimately empty store (codex thread 020, :552). Adopt fresh disk first.
            if (!ReloadLocked())
                return;
            // Applied to the state just reloaded under the cross-process lock, so increments made
            // by other processes since the last read are kept.
            mutate(_stats);
            if (!PersistJson(SerializeLocked()))
            { // The write failed — do not leave the mutation on display without disk backing (:552 residual).
                DiscardUnpersistedMutationLocked();
                CoreDiagnostics.Log("SECRETARY_PASS_STATS", "Save failed — mutation rolled back to disk.");
            }
        }
    }

    /// <summary>
    /// After a rejected persist, converge in-memory state with the committed file, or with
    /// defaults when the file is missing or cannot be read. Never keeps the mutated values:
    /// without disk backing they would advance counters that were never committed.
    /// </summary>
    private void DiscardUnpersistedMutationLocked()
    {
        // Cross-process defaults converge under the same held store lock (:1149).
        if (!File.Exists(_path))
        {
            // No file means nothing was ever committed, so defaults already match disk.
            _stats = new SecretaryPassStats();
            return;
        }
        if (!ReloadLocked()) // unreadable — drop the unpersisted values and fall back to defaults
            _stats = new SecretaryPassStats();
    }

    /// <summary>
    /// Runs once from the constructor. The temp sweep happens before the first read. A failed read
    /// here leaves defaults in memory, which is harmless because Read and Mutate reload anyway.
    /// </summary>
    private void Load()
    {
        lock (_lock)
        {
            // Crash-orphaned .tmp from a power loss survives forever otherwise (thread 019, :472).
            FileHelper.SweepAbandonedTemps(_path);
            ReloadLocked();
        }
    }

    /// <summary>
    /// Caller holds the cross-process lock. Serializes the current
    /// <see cref="_stats"/> without touching the disk, so the caller can hand the
    /// text to <see cref="PersistJson"/>.
    /// </summary>
    private string SerializeLocked() =>
        JsonSerializer.Serialize(_stats, SecretaryPassStatsJsonContext.Default.SecretaryPassStats);

    /// <summary>
    /// Commits <paramref name="json"/> to the file through <see cref="FileHelper.AtomicWrite"/>.
    /// The caller holds the cross-process lock across the write.
    /// </summary>
    /// <returns> Whether the commit succeeded.</returns>
    private bool PersistJson(string json)
    {
        try
        {
            FileHelper.AtomicWrite(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_PASS_STATS", "Save failed: " + ex.Message);
            return false;
        }
    }

    private static SecretaryPassStats Clone(SecretaryPassStats s) => s with { };

    /// <summary>Adopt the committed disk value. Caller holds the lock.</summary>
    private bool ReloadLocked()
    {
        // One retry only: at most one 100 ms sleep while the cross-process lock is held.
        const int maxAttempts = 2;
        for (var attempt = 0; ; attempt++)
        { // keep transient retry bounded — I/O under the cross-process lock must not block indefinitely (thread 015, :552)
            try
            {
                // A missing file counts as success and leaves the current in-memory values
                // unchanged.
                if (!File.Exists(_path)) { return true; }
                if (ReadFaultHookForTests?.Invoke() == true)
                { // test seam: a simulated transient read failure must reach the transient catch.
                    throw new IOException("simulated transient read failure (test seam)");
                }
                var text = File.ReadAllText(_path);
                // A JSON literal null deserializes to null and is replaced with defaults.
                _stats = JsonSerializer.Deserialize(text, SecretaryPassStatsJsonContext.Default.SecretaryPassStats)
                          ?? new SecretaryPassStats();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { // Transient lock/AV contention NEVER becomes {} — that was a one-shot O_TRUNC loss (:318).
                // The first failure retries. The second returns false, so Mutate skips both the
                // mutation and the write.
                if (attempt < maxAttempts - 1)
                {
                    Thread.Sleep(100);
                    continue;
                }
                CoreDiagnostics.Log("SECRETARY_PASS_STATS", "Reload unavailable (transient, no backup taken): " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Anything other than an I/O or access error, such as malformed JSON, is treated
                // as corruption. The file is copied aside, replacing any earlier .corrupt copy.
                // Defaults are adopted and success is reported, so the next mutation overwrites
                // the file with counts starting from zero.
                CoreDiagnostics.Log("SECRETARY_PASS_STATS", "Load failed: " + ex.Message);
                try
                {
                    var backup = _path + ".corrupt";
                    File.Copy(_path, backup, true);
                    CoreDiagnostics.Log("SECRETARY_PASS_STATS", "Corrupt file backed up to " + backup);
                }
                catch { /* ignore */ }
                _stats = new SecretaryPassStats();
                return true;
            }
        }
    }
}
