using System.Collections.Concurrent;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Path-scoped advisory <see cref="FileStream"/> lock per store file, taken EXCLUSIVELY
/// (<see cref="FileShare.None"/>) so it excludes other processes, behind a process-wide
/// <c>SemaphoreSlim</c> gate per lock path that serializes callers inside one process.
/// <para>
/// Contract — <c>Acquire</c> busy-waits at 300ms x5 by default. A sharing/ACL/IO failure does
/// NOT throw to the caller: the primitive degrades to unsynchronized process-local behavior —
/// <see cref="Unsynchronized"/> latches true, the caller's body still runs, and exactly one
/// diagnostic line is emitted under the given diag category.
/// </para>
/// </summary>
public sealed class CrossProcessStoreLock
{
    // Process-wide per-lock-path gates — independent instances over the same store file in one
    // process share one gate, since FileShare.None alone does not give in-process exclusion
    // reliably. Keyed by the full lock path, not the instance.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ProcessGates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _lockPath;
    private readonly string _diagCategory;
    private readonly int _attempts;
    private readonly TimeSpan _delay;

    // The ONE process gate for this lock path (ProcessGates) — an instance field, never
    // per-Acquire.
    private readonly SemaphoreSlim _processGate;

    // Upper bound the gate wait observes: the busy-wait budget (delay x attempts, at least one).
    private readonly TimeSpan _processGateBudget;

    /// <summary>
    /// Volatile, so a latch set by one thread is seen by Unsynchronized readers on others. It is
    /// never reset.
    /// </summary>
    private volatile bool _unsynchronized;

    public CrossProcessStoreLock(string storePath, string diagCategory,
        int attempts = 5, TimeSpan? delay = null)
    {
        // The store file itself is never opened here. Only the sibling "<store>.lock" is held.
        _lockPath = storePath + ".lock";
        _diagCategory = diagCategory;
        _attempts = attempts;
        _delay = delay ?? TimeSpan.FromMilliseconds(300);

        // Defaults give 300ms x 5 = 1.5s. Attempts of zero or less still allow one delay of gate
        // wait.
        _processGateBudget = _delay * Math.Max(1, _attempts);

        string gateKey;
        // The full path lets relative and absolute spellings of one store share a gate. An
        // unresolvable path falls back to the raw string rather than failing construction.
        try { gateKey = Path.GetFullPath(_lockPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { gateKey = _lockPath; }
        _processGate = ProcessGates.GetOrAdd(gateKey, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>The on-disk lock file's path.</summary>
    public string LockPath => _lockPath;

    /// <summary>Set-once latch: true once an acquire on this lock degraded to unsynchronized
    /// behavior (gate timeout, or the file stayed contended/ACL-blocked after the retry loop).</summary>
    public bool Unsynchronized => _unsynchronized;

    /// <summary>
    /// Take the lock EXCLUSIVELY — busy-waits through transient contention, then, if the file
    /// REMAINS locked/contended through all <c>attempts</c>, DEGRADES to unsynchronized
    /// process-local behavior instead of throwing: <see cref="Unsynchronized"/> latches true and
    /// exactly one diagnostic line is logged. The returned holder is always safe to dispose.
    /// </summary>
    public IDisposable Acquire()
    {
        // An in-process holder that stays busy past the budget makes this call degrade instead of
        // blocking indefinitely.
        var gateHeld = _processGate.Wait(_processGateBudget);
        if (!gateHeld) return DegradeUnsynchronized(gateHeld: false, reason: "gate-timeout");
        try
        {
            // i starts at 1, so attempts of 1 or less gives a single try that degrades on its
            // first IOException.
            for (var i = 1; ; i++)
            {
                try
                {
                    var dir = Path.GetDirectoryName(_lockPath);
                    // Without this, a missing directory would surface as an IOException and be
                    // retried as contention.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // FileShare.None is the cross-process exclusion. The handle stays open until
                    // the holder is disposed, and the file is never deleted.
                    var fs = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // From here on, the Holder owns the gate release.
                    return new Holder(fs, _processGate);
                }
                catch (IOException) when (i < _attempts)
                {
                    // busy-wait before the next attempt.
                    Thread.Sleep(_delay);
                }
                catch (IOException)
                {
                    // final attempt still contended — DEGRADE.
                    return DegradeUnsynchronized(gateHeld: true, reason: "file-contended");
                }
                catch (UnauthorizedAccessException)
                {
                    // ACL refusal — DEGRADE.
                    return DegradeUnsynchronized(gateHeld: true, reason: "acl-denied");
                }
            }
        }
        catch
        {
            // A throw after the gate is held must release it here — the returned Holder never
            // exists on this path.
            _processGate.Release();
            throw;
        }
    }

    // Non-blocking probe: returns false at once when the gate or the file is held.
    // Never barges the gate: a process holder returns false.
    public bool TryAcquire(out IDisposable holder)
    {
        // Wait(0) never blocks, so a process-local holder makes this return false at once.
        if (!_processGate.Wait(0)) { holder = Holder.NoOp; return false; }
        try
        {
            var dir = Path.GetDirectoryName(_lockPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var fs = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            holder = new Holder(fs, _processGate);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed file lock is NOT a held lock — release the gate we took so the member
            // isn't wedged for the process lifetime.
            _processGate.Release();
            holder = Holder.NoOp;
            return false;
        }
        catch
        {
            // Any other failure still releases before propagating.
            _processGate.Release();
            throw;
        }
    }

    private IDisposable DegradeUnsynchronized(bool gateHeld, string reason)
    {
        _unsynchronized = true;
        // Exchange makes the log once-only even when several threads degrade together.
        if (Interlocked.Exchange(ref _degradeLogged, 1) == 0)
            CoreDiagnostics.Log(_diagCategory,
                $"Cross-process store lock unavailable ({reason}) for '{_lockPath}' — proceeding " +
                "unsynchronized. Latched for this process; further degrades on this lock are not re-logged.");
        // When the gate is held it stays held for the degraded body's duration.
        return gateHeld ? new Holder(null, _processGate) : Holder.NoOp;
    }

    // One-shot latch for the degrade diagnostic — repeated log lines would add nothing once
    // the first one names it.
    private int _degradeLogged;

    // Disposal closes the held handle (when there is one) and releases the process gate.
    private sealed class Holder : IDisposable
    {
        private FileStream? _handle;
        private SemaphoreSlim? _gate;

        // Dispose() is idempotent: Interlocked.Exchange releases the gate at most once.
        public Holder(FileStream? handle, SemaphoreSlim? gate)
        {
            _handle = handle;
            _gate = gate;
        }

        public void Dispose()
        {
            try { _handle?.Dispose(); }
            catch
            {
                // Releasing our handle never fails the caller.
            }
            _handle = null;
            // Exchange keeps a double or concurrent Dispose from releasing the gate twice. NoOp
            // holds no gate.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }

        /// <summary>Returned when no gate and no file handle are held; disposal is a no-op.</summary>
        public static readonly Holder NoOp = new(null, null);
    }
}
