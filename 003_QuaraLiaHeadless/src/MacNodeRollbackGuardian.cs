using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using QuaraLia.Core;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// Mac-node rollback watchdog. Detects "this exact build is crash-looping in short sessions" and
/// invokes the install path one more time with <c>QUARALIA_ROLLBACK_ONLY=1</c>, restoring the
/// previous build out of the staged <c>.rollback</c> snapshot.
///
/// ALL pure logic (stash availability + launch-history decision) lives in Core
/// (<see cref="MacNodeRollbackDecider"/>, <see cref="MacNodeStashInspector"/>,
/// <see cref="NodeBannedVersionsStore"/> + <see cref="IMacRollbackLauncher"/>). This class is only the
/// ~30 s loop + disk reads (<c>.rollback/headless/quaralia-headless</c> size + <c>.consumed</c> sentinel) +
/// launcher wiring; every disk access is wrapped in catch-and-continue because a thrown exception
/// in a daemon background thread would take the process down.
/// </summary>
internal sealed class MacNodeRollbackGuardian : IDisposable
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Only throttles the "refused" log line; the decision is still re-run on every sweep.
    /// </summary>
    private static readonly TimeSpan NoStashLogCooldown = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Applies to both the retry deferral and its log line: a rollback off this same version less
    /// than 60 minutes ago blocks another launch.
    /// </summary>
    private static readonly TimeSpan SameVersionRetryCooldown = TimeSpan.FromMinutes(60);
    private const string LogPrefix = "rollback:";

    // Injectable dependencies so the orchestrator surface (Start/Tick/LaunchRollback) is
    // unit-testable without a real daemon tick, banned-versions write, or child process.
    private readonly string _ownVersion;
    private readonly string _binDir;
    private readonly string _rollbackDir;
    private readonly string _updatesDir;
    private readonly IMacRollbackLauncher _launcher;
    private readonly NodeBannedVersionsStore _bannedStore;
    private readonly NodeRollbackEventStore? _rollbackEventStore;
    private readonly Func<StashAvailability> _stashAvailability;
    private readonly Func<IReadOnlyList<LaunchHistoryRecord>> _launchHistory;
    private readonly Func<DateTime> _clock;
    private readonly TimeSpan _window;
    private readonly TimeSpan _shortSessionThreshold;
    private readonly int _minShortLaunches;
    private readonly Guid _currentLaunchId;

    private Thread? _sweepThread;
    private readonly CancellationTokenSource _loopCts = new();
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// 0 = idle, 1 = a tick is running; only changed through Interlocked.
    /// </summary>
    private int _ticking;
    /// <summary>
    /// MinValue lets the first message of each kind log at once.
    /// </summary>
    private DateTime _noStashLogAllowedAtUtc = DateTime.MinValue;
    private DateTime _retryLogAllowedAtUtc = DateTime.MinValue;

    /// <param name="ownVersion">The version THIS daemon is running.</param>
    /// <param name="binDir">The install dir.</param>
    /// <param name="updatesDir">Download staging dir — checked for an in-flight swap and receives the
    /// rollback in-flight marker.</param>
    /// <param name="launcher">Injectable so tests never spawn a real <c>install-daemon.sh</c> run.</param>
    /// <param name="bannedStore">This daemon's banned-versions store: the running version is recorded as
    /// failed before a rollback launch, and the banned list is read on every tick.</param>
    /// <param name="stashAvailability">Production wires the disk inspector through
    /// <see cref="ReadStashFromDisk"/>; tests pass a delegate directly.</param>
    /// <param name="launchHistory">Production reads a fresh launch-history snapshot per tick; tests pass
    /// an in-memory list.</param>
    /// <param name="clock">Defaults to <see cref="DateTime.UtcNow"/>.</param>
    /// <param name="window">Defaults to 60 minutes.</param>
    /// <param name="shortSessionThreshold">Defaults to 2 minutes.</param>
    /// <param name="minShortLaunches">Defaults to 3.</param>
    /// <param name="currentLaunchId">The active instance's id, so the loop doesn't count its own
    /// current launch as a crash-looped launch.</param>
    public MacNodeRollbackGuardian(
        string ownVersion,
        string binDir,
        string updatesDir,
        IMacRollbackLauncher launcher,
        NodeBannedVersionsStore bannedStore,
        Func<StashAvailability> stashAvailability,
        Func<IReadOnlyList<LaunchHistoryRecord>> launchHistory,
        Func<DateTime>? clock = null,
        TimeSpan? window = null,
        TimeSpan? shortSessionThreshold = null,
        int minShortLaunches = 3,
        Guid currentLaunchId = default,
        NodeRollbackEventStore? rollbackEventStore = null)
    {
        // A null version becomes "", and a blank version never matches a recorded rollback, so it
        // never triggers the retry cooldown.
        _ownVersion = ownVersion ?? "";
        _binDir = binDir ?? throw new ArgumentNullException(nameof(binDir));
        // Same .rollback path that ReadStashFromDisk inspects, so the launcher restores the stash
        // that was judged usable.
        _rollbackDir = Path.Combine(_binDir, ".rollback");
        _updatesDir = updatesDir ?? "";
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _bannedStore = bannedStore ?? throw new ArgumentNullException(nameof(bannedStore));
        _rollbackEventStore = rollbackEventStore;
        _stashAvailability = stashAvailability ?? throw new ArgumentNullException(nameof(stashAvailability));
        _launchHistory = launchHistory ?? throw new ArgumentNullException(nameof(launchHistory));
        _clock = clock ?? (static () => DateTime.UtcNow);
        _window = window ?? TimeSpan.FromMinutes(60);
        _shortSessionThreshold = shortSessionThreshold ?? TimeSpan.FromMinutes(2);
        _minShortLaunches = minShortLaunches;
        _currentLaunchId = currentLaunchId;
    }

    /// <summary>Starts the sweep loop; a second call is a no-op.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        _sweepThread = new Thread(() => SweepLoop(_loopCts.Token))
        {
            IsBackground = true,
            Name = "MacNodeRollbackGuardian-Sweep",
        };
        _sweepThread.Start();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancel signals the wait handle, so a sweep thread parked in WaitOne wakes at once.
        try { _loopCts.Cancel(); } catch { }
        // Only dispose the CTS after the loop thread has actually observed the cancel and returned,
        // so a pending WaitOne never touches a disposed token source.
        var thread = _sweepThread;
        bool joined = true;
        // A never-started guardian has no thread and counts as joined; if the join times out, the
        // CTS is left undisposed.
        try { joined = thread?.Join(TimeSpan.FromSeconds(2)) ?? true; } catch { joined = false; }
        if (joined) { try { _loopCts.Dispose(); } catch { } }
    }

    private void SweepLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Tick runs before the first wait, so the first sweep happens right after Start
                // and then every 30 s.
                Tick();
                // WaitOne returns true when the token is cancelled, which ends the loop without
                // sitting out the rest of the interval.
                if (ct.WaitHandle.WaitOne(SweepInterval)) break;
            }
        }
        catch (Exception ex)
        {
            // Never kill the daemon over a watchdog failure — the catch is the last line before a
            // background thread's silent death.
            HeadlessFileLog.Echo($"{LogPrefix}  sweep loop error (swallowed) — {ex.Message}");
        }
    }

    /// <summary>Test seam: runs exactly one tick synchronously instead of waiting for the loop.</summary>
    internal void RunOnceForTest() => Tick();

    /// <summary>
    /// One tick — OUTER catch so a single tick's unexpected exception can't kill the rollback loop.
    /// </summary>
    private void Tick()
    {
        // Re-entrance guard: a tick that finds a tick still in flight simply skips.
        if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0) return;
        try
        {
            RunTick();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MAC_ROLLBACK_GUARDIAN",
                $"tick failed ({ex.GetType().Name}): {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    private void RunTick()
    {
        // Read once so the swap check, the decision and both cooldowns all use the same instant.
        var now = _clock();

        // Mid-swap guard: while the installer is mid-swap the new bundle isn't in place yet,
        // so skip the whole tick while the swap is in flight.
        if (RollbackSwapWindow.SwapIsInFlight(_updatesDir, now)) return;

        // Each reader falls back to a no-op value (NoStash, no launches, no bans), so a failed
        // read can never produce a rollback on its own.
        var stash = SafeStash();
        var loaded = SafeHistory();
        var banned = SafeBanned();

        var decision = MacNodeRollbackDecider.Decide(
            _ownVersion, loaded, now, _window, _shortSessionThreshold, _minShortLaunches, _currentLaunchId, stash, banned);

        switch (decision.Verdict)
        {
            case MacRollbackVerdict.RollBack:
                // A recorded rollback from this same version means an earlier launch ran and the
                // node is still on that build, so relaunching would only repeat it.
                if (SameVersionRetryIsCoolingDown(now, out var lastAttemptUtc))
                {
                    // The deferral repeats on every sweep, so the log line is limited to once per
                    // cooldown.
                    if (now >= _retryLogAllowedAtUtc)
                    {
                        HeadlessFileLog.Echo(
                            $"{LogPrefix}  rollback deferred — a rollback off {_ownVersion} was already launched at {lastAttemptUtc:O} and this node is STILL running {_ownVersion}, so that attempt did not " +
                            $"restore anything. Not retrying for {(int)SameVersionRetryCooldown.TotalMinutes} min " +
                            "(the node stays up on the current build; see ~/Library/Logs/QuaraLia/rollback.log for why the restore failed).");
                        _retryLogAllowedAtUtc = now + SameVersionRetryCooldown;
                    }
                    break;
                }
                LaunchRollback(decision);
                break;
            case MacRollbackVerdict.NotLooping:
                break;
            case MacRollbackVerdict.NoUsableStash:
                if (now >= _noStashLogAllowedAtUtc)
                {
                    HeadlessFileLog.Echo($"{LogPrefix}  rollback refused — {decision.Reason} (node left on the current build; nothing usable in .rollback to restore).");
                    _noStashLogAllowedAtUtc = now + NoStashLogCooldown;
                }
                break;
            // Any other verdict is ignored.
            default:
                break;
        }
    }

    /// <summary>
    /// Order matters: the ban, then the note, then the marker, then the launch. If the launch
    /// throws, the ban and the note are already on disk.
    /// </summary>
    private void LaunchRollback(MacNodeRollbackDecision decision)
    {
        // Durable banned version FIRST — stamp the store BEFORE launching install-daemon.sh.
        _bannedStore.RecordFailed(_ownVersion);
        // Write a durable rollback note BEFORE we launch, so the next instance can surface it.
        RecordRollbackNote(decision);

        WriteInFlightMarker();

        try
        {
            // A throw is caught below; the ban, note and marker written above stay in place.
            _launcher.LaunchRollback(_binDir, _rollbackDir);
            HeadlessFileLog.Echo($"{LogPrefix}  rolling back from {_ownVersion} — {decision.Reason} " +
                $"(launched install-daemon.sh with QUARALIA_ROLLBACK_ONLY=1 against {_rollbackDir}).");
        }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo($"{LogPrefix}  rollback launch FAILED ({ex.GetType().Name}: {ex.Message}) — daemon left running");
        }
    }

    private bool SameVersionRetryIsCoolingDown(DateTime now, out DateTime lastAttemptUtc)
    {
        lastAttemptUtc = default;
        // With no event store there is no record of earlier attempts, so a rollback is never held
        // back.
        if (_rollbackEventStore is null) return false;

        NodeRollbackEvent? evt;
        try
        {
            evt = _rollbackEventStore.Load();
        }
        catch
        {
            // An unreadable store counts as "no earlier attempt", so the rollback goes ahead.
            return false;
        }
        if (evt is null) return false;
        if (string.IsNullOrWhiteSpace(_ownVersion)) return false;
        // Versions are compared trimmed and case-insensitively, so " 1.2.0" and "1.2.0" count as
        // the same build.
        if (!string.Equals(evt.FromVersion?.Trim(), _ownVersion.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        if (evt.TimestampUtc == default) return false;

        // An Unspecified kind is taken as already UTC; a Local kind is converted.
        var timestampUtc = evt.TimestampUtc.Kind != DateTimeKind.Unspecified
            ? evt.TimestampUtc.ToUniversalTime()
            : DateTime.SpecifyKind(evt.TimestampUtc, DateTimeKind.Utc);
        var age = now.ToUniversalTime() - timestampUtc;
        // An event from the future (clock skew) does not block. An event 59 min old defers; one 60
        // min old does not.
        if (age < TimeSpan.Zero || age >= SameVersionRetryCooldown) return false;

        lastAttemptUtc = timestampUtc;
        return true;
    }

    private void RecordRollbackNote(MacNodeRollbackDecision decision)
    {
        if (_rollbackEventStore is null) return;
        // A failed note write is logged and does not stop the launch.
        try
        {
            _rollbackEventStore.Record(_ownVersion, toVersion: null, reason: decision.Reason, nowUtc: _clock());
        }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo($"{LogPrefix}  could not write the rollback note — {ex.Message}");
        }
    }

    private void WriteInFlightMarker()
    {
        try
        {
            // With no updates dir there is nowhere to put the marker, so none is written.
            if (string.IsNullOrWhiteSpace(_updatesDir)) return;
            Directory.CreateDirectory(_updatesDir);
            var marker = Path.Combine(_updatesDir, "rollback-inflight");
            // The marker holds the launch time in round-trip "O" format, UTC, culture-invariant.
            File.WriteAllText(marker, _clock().ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo($"{LogPrefix}  could not write the rollback in-flight marker — {ex.Message}");
        }
    }

    // A tick MUST be no-op-on-throw: a failed stash read returns NoStash so the decider stays a no-op.
    private StashAvailability SafeStash()
    {
        try { return _stashAvailability(); }
        catch { return StashAvailability.Absent; }
    }

    // A failed launch-history read returns an empty list so the decider sees "no launches in window".
    private IReadOnlyList<LaunchHistoryRecord> SafeHistory()
    {
        // A null result is treated the same as a failed read.
        try { return _launchHistory() ?? Array.Empty<LaunchHistoryRecord>(); }
        catch { return Array.Empty<LaunchHistoryRecord>(); }
    }

    // An empty list is the "no bans" sentinel so a daemon tick can never die on a banned-file IO error.
    private IReadOnlyCollection<string> SafeBanned()
    {
        try { return _bannedStore.ReadBanned(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Production stash inspector — checks the daemon payload in the stash (new and legacy layout),
    /// reads the <c>.consumed</c> sentinel, and classifies via
    /// <see cref="MacNodeStashInspector.EvaluateAutoRestorable"/>.
    /// </summary>
    internal static StashAvailability ReadStashFromDisk(string binDir)
    {
        try
        {
            var rollbackDir = Path.Combine(binDir, ".rollback");
            var payloadDaemon = Path.Combine(rollbackDir, "headless", "quaralia-headless");   // daemon payload
            var rollbackDaemon = Path.Combine(rollbackDir, "quaralia-headless");              // legacy flat layout
            var consumedSentinel = Path.Combine(rollbackDir, ".consumed");

            // A zero-byte daemon file counts as absent, so a truncated stash is not offered for
            // restore.
            var payloadPresent = IsPresentNonEmpty(payloadDaemon);
            var legacyRollbackPresent = IsPresentNonEmpty(rollbackDaemon);
            // Only the sentinel's existence matters, not its contents.
            var consumed = File.Exists(consumedSentinel);
            return MacNodeStashInspector.EvaluateAutoRestorable(payloadPresent, legacyRollbackPresent, consumed);
        }
        catch
        {
            // A network-mounted bin dir can still raise IOException / UnauthorizedAccessException.
            // Return NoStash so the decider stays a no-op tick.
            return StashAvailability.Absent;
        }
    }

    private static bool IsPresentNonEmpty(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length > 0;
        }
        catch
        {
            // Corrupt path / IO error → "not present".
            return false;
        }
    }
}
