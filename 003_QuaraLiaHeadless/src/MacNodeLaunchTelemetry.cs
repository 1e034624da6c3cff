using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// The headless node's launch-history wiring. It stamps a row PENDING at
/// start, then — on a detached survival thread — waits the short-session
/// threshold and finalizes the row: <see cref="LaunchHistoryStore.MarkSurvivedDetailed"/>
/// once the node outlived the threshold and the injected service-up signal
/// (see <see cref="AttachServiceConfirmedSignal"/>) confirms it, or
/// <see cref="LaunchHistoryStore.MarkBouncedDetailed"/> when it is disposed
/// after a graceful stop was noted. No finalize leaves the PENDING row.
/// </summary>
internal sealed class MacNodeLaunchTelemetry : IDisposable
{
    /// <summary>Log prefix for this class's diagnostics.</summary>
    private const string LogPrefix = "launch-telemetry:";
    private readonly LaunchHistoryStore _store;
    private readonly string _version;
    private readonly int _pid;
    private readonly TimeSpan _shortSessionThreshold;
    /// <summary>Overall budget for one finalize's transient-failure retries.</summary>
    private const int MarkBudgetMs = 2500;
    /// <summary>
    /// Owned survival thread — deliberately NOT a ThreadPool task and NOT
    /// awaited: a named background thread sleeping the threshold does not hold
    /// the pool and dies with the process.
    /// </summary>
    private System.Threading.Thread? _survivalThread;
    /// <summary>
    /// Cancelled only by Dispose. The survival wait observes it through the token's wait handle.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private readonly object _armLock = new();
    /// <summary>
    /// _started and _disposed are 0/1 flags flipped with Interlocked.Exchange, so each transition
    /// happens once across threads.
    /// </summary>
    private int _started;
    private int _disposed;
    /// <summary>
    /// Volatile because the caller's thread writes it and the survival thread reads it after its
    /// wait.
    /// </summary>
    private volatile bool _closeAsBounce;

    /// <summary>
    /// The injected survival bar. Null = no signal attached, and the run reads
    /// as confirmed: the verdict is then the threshold alone.
    /// </summary>
    private volatile Func<bool>? _serviceConfirmed;
    private int _unconfirmedLogged;

    public Guid LaunchId { get; private set; }

    /// <summary>The underlying launch-history store.</summary>
    public LaunchHistoryStore Store => _store;

    public MacNodeLaunchTelemetry(LaunchHistoryStore store, string version, int pid,
        TimeSpan? shortSessionThreshold = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _version = version ?? "";
        _pid = pid;
        // The default threshold is 2 minutes. An unconfirmed run is re-checked every threshold,
        // e.g. every 2 minutes until the bar goes up.
        _shortSessionThreshold = shortSessionThreshold ?? TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Stamp this launch's PENDING row. Call it EARLY so a launch killed
    /// mid-startup still leaves a durable row. Returns the new launch id.
    /// </summary>
    public Guid BeginLaunch()
    {
        // Each call stamps a new row and replaces LaunchId. Start keys off LaunchId, so it must
        // come after this.
        LaunchId = _store.BeginLaunch(_version, _pid);
        return LaunchId;
    }

    /// <summary>
    /// Arm the survival clock on a fresh detached thread. Idempotent — a second
    /// call is a no-op. No-op until <see cref="BeginLaunch"/> stamped a row and
    /// after Dispose.
    /// </summary>
    public void Start()
    {
        // Checked before _started, so an early Start does not use up the one-shot flag, and a
        // later Start after BeginLaunch can still arm.
        if (LaunchId == Guid.Empty) return;
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        // Dispose sets _disposed and then reads _survivalThread under this same lock. Either
        // Dispose sees the thread and joins it, or Start sees _disposed and spawns nothing.
        lock (_armLock)
        {
            // Dispose from another thread may have run already — never spawn
            // a survival loop that could outlive the instance.
            if (Volatile.Read(ref _disposed) == 1) return;
            var ct = _cts.Token;
            _survivalThread = new System.Threading.Thread(() => SurvivalLoop(ct))
            {
                IsBackground = true,
                Name = "MacNodeLaunchTelemetry-Survival",
            };
            _survivalThread.Start();
        }
    }

    /// <summary>
    /// A graceful stop happened this boot. If the survival thread is still
    /// waiting when the instance is disposed, it finalizes the row as bounced.
    /// </summary>
    public void NoteGracefulStop()
    {
        // Read only when the wait is cancelled. Once SURVIVED is stamped, this has no effect.
        _closeAsBounce = true;
    }

    /// <summary>
    /// Attach the injected survival bar: the delegate returns true once the
    /// node is confirmed serving. Null delegate = the run reads as confirmed.
    /// </summary>
    public void AttachServiceConfirmedSignal(Func<bool> serviceConfirmed)
    {
        // Can be attached after Start, because the loop reads the field at each check.
        _serviceConfirmed = serviceConfirmed;
    }

    /// <summary>
    /// A bounce was detected at startup; treated like a graceful stop for the
    /// finalize.
    /// </summary>
    public void NoteStartupBounce()
    {
        _closeAsBounce = true;
    }

    /// <summary>
    /// Cancel the survival wait and let the thread exit. Idempotent.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try { _cts.Cancel(); } catch { }
        System.Threading.Thread? thread;
        lock (_armLock) { thread = _survivalThread; }
        // Join (bounded) so disposing the token source cannot race the
        // survival loop's pending wait on the token's wait handle.
        bool joined = true;
        // A thread that was never started leaves thread null, which counts as joined. The 6 s
        // budget covers a finalize under its 2.5 s retry budget on the cancelled path.
        try { joined = thread?.Join(DisposeJoinBudget) ?? true; } catch { joined = false; }
        if (joined)
        {
            try { _cts.Dispose(); } catch { }
        }
        // else: leave the token source to its finalizer rather than block Dispose.
    }

    private static readonly TimeSpan DisposeJoinBudget = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The survival thread. Wait the threshold; a cancelled wait finalizes as
    /// BOUNCED only if a graceful stop was noted. Otherwise the node outlived
    /// the threshold — finalize as SURVIVED once the service-up bar confirms it,
    /// waiting another threshold each time it does not.
    /// </summary>
    private void SurvivalLoop(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // True only when Dispose cancelled the token. False means the full threshold
                // elapsed.
                if (ct.WaitHandle.WaitOne(_shortSessionThreshold))
                {
                    if (_closeAsBounce) MarkBouncedOnce(); // cancelled dispose: no write otherwise
                    return;
                }
                // A cancelled wait with no graceful stop noted writes nothing, so the row stays
                // PENDING.
                if (IsServiceConfirmed())
                {
                    MarkSurvivedOnce();
                    return;
                }
                // One diagnostic for the withheld-stamp case; the probe keeps
                // running and stamps when the bar goes up.
                if (Interlocked.Exchange(ref _unconfirmedLogged, 1) == 0)
                    HeadlessFileLog.Echo(LogPrefix + $"  launch {LaunchId} outlived the short-session threshold but is NOT confirmed serving " +
                        "(relay down AND /health silent) — withholding the SURVIVED stamp so a wedged build still reads as a failed launch");
                // Loop: re-check the bar after the next threshold wait.
            }
        }
        catch (Exception ex)
        {
            // Never let an exception escape the thread entry.
            HeadlessFileLog.Echo(LogPrefix + $"  survival thread error (swallowed) — {ex.Message}");
        }
    }

    /// <summary>
    /// Test seam: runs the same survived finalize the survival loop runs, so a
    /// test can finalize without sleeping the production threshold.
    /// </summary>
    internal void MarkSurvivedNowForTest()
    {
        MarkSurvivedOnce();
    }

    /// <summary>
    /// The injected service-up bar's current value. Null signal = confirmed.
    /// A throwing signal reads as confirmed.
    /// </summary>
    private bool IsServiceConfirmed()
    {
        var probe = _serviceConfirmed;
        if (probe == null) return true;
        // A throwing probe reads as confirmed, so a faulty signal ends in SURVIVED rather than an
        // endless wait.
        try { return probe(); }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo(LogPrefix + $"  liveness signal threw (read as confirmed) — {ex.Message}");
            return true;
        }
    }

    private void MarkSurvivedOnce()
    {
        MarkWithRetry(_store.MarkSurvivedDetailed, "survived");
    }

    private void MarkBouncedOnce()
    {
        MarkWithRetry(_store.MarkBouncedDetailed, "externally stopped");
    }

    /// <summary>
    /// One finalize, with a bounded retry while the launch history is locked,
    /// under a ~2.5s overall budget.
    /// </summary>
    private void MarkWithRetry(Func<Guid, LaunchSurvivalMark> mark, string what)
    {
        try
        {
            // TickCount64 is monotonic milliseconds, unaffected by changes to the wall clock.
            long deadline = Environment.TickCount64 + MarkBudgetMs;
            var outcome = LaunchSurvivalMark.NotPersisted;
            // At most 3 attempts, 150 ms apart, with no retry once 2.5 s have passed. For example,
            // three Locked outcomes cost about 300 ms of sleep plus the store calls.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                outcome = mark(LaunchId);
                // Only Locked retries. Every other outcome is final on the first attempt.
                if (outcome != LaunchSurvivalMark.NotPersisted || attempt == 2 || Environment.TickCount64 >= deadline) break;
                System.Threading.Thread.Sleep(150);
            }
            switch (outcome)
            {
                case LaunchSurvivalMark.Persisted:
                    return; // terminal stamp landed — the common, quiet path
                case LaunchSurvivalMark.RecordMissing:
                    HeadlessFileLog.Echo(LogPrefix + $"  could not mark launch {LaunchId} as {what} — no such row (evicted from the launch-history ring)");
                    break;
                // Covers Locked after the last attempt and any other outcome that is neither
                // Applied nor NotFound.
                default:
                    HeadlessFileLog.Echo(LogPrefix + $"  could not mark launch {LaunchId} as {what} — the launch history stayed locked; the row will read as a short launch");
                    break;
            }
        }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo(LogPrefix + $"  could not mark launch {LaunchId} as {what} — {ex.Message}");
        }
    }

    // ── Supervision gating (test seam) ──────────────────────────────────────

    /// <summary>
    /// True for the launchd-supervised node on macOS: the launchd environment
    /// flag equals "1". Pure classification, injected so tests can prove the gate.
    /// </summary>
    public static bool IsSupervisedMacNode(bool isMacOS, string? underLaunchdEnv) =>
        isMacOS && underLaunchdEnv == "1";

    /// <summary>
    /// The production gate: null on unsupervised hosts — no history write.
    /// </summary>
    public static MacNodeLaunchTelemetry? CreateIfSupervised(bool isMacOS, string? underLaunchdEnv,
        LaunchHistoryStore store, string version, int pid, TimeSpan? shortSessionThreshold = null)
    {
        // Any other value, including null or "true", counts as unsupervised, so no history row is
        // written.
        if (!IsSupervisedMacNode(isMacOS, underLaunchdEnv)) return null;
        return new MacNodeLaunchTelemetry(store, version, pid, shortSessionThreshold);
    }
}
