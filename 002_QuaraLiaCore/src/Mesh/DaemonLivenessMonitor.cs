/*
 * Decides, once per tick, whether the daemon should end itself because neither the relay
 * connection nor the health endpoint has been confirmed for too long. When a timer factory is
 * supplied, a periodic timer calls OnTick, which runs Tick and passes any SelfTerminate decision
 * to the optional callback; without one, Tick runs only through RunOnceForTest. Tick carries two
 * timestamps from call to call: the start of the unconfirmed window and the time of the previous
 * tick. The self-exit stamp used for throttling is not held here but read and written through the
 * injected delegates.
 */
using System;
using System.Globalization;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Result of one tick: SelfTerminate carries the reason text that was also logged, while None
/// carries a null reason.
/// </summary>
public sealed record DaemonLivenessDecision(DaemonLivenessAction Action, string? Reason)
{
    public static readonly DaemonLivenessDecision None = new(DaemonLivenessAction.None, null);
    public static DaemonLivenessDecision SelfTerminate(string reason) =>
        new(DaemonLivenessAction.SelfTerminate, reason);
}

public sealed record DaemonLivenessOptions(
    TimeSpan UnconfirmedThreshold,
    TimeSpan MinIntervalBetweenSelfExits,
    TimeSpan? MaxUnobservedTickGap = null)
{
    /// <summary>
    /// Defaults are self-exit after 120s without confirmation and at most one self-exit per 5
    /// minutes; the tick-gap limit stays null, so Tick falls back to DefaultMaxUnobservedTickGap.
    /// </summary>
    public DaemonLivenessOptions() : this(
        UnconfirmedThreshold: TimeSpan.FromSeconds(120),
        MinIntervalBetweenSelfExits: TimeSpan.FromMinutes(5))
    { }
}

public sealed class DaemonLivenessMonitor : IDisposable
{
    public static readonly TimeSpan DefaultTickInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Ten tick intervals, 150s with the 15s default; Tick treats a longer gap between ticks as a
    /// suspend or clock jump, not as lost liveness.
    /// </summary>
    public static readonly TimeSpan DefaultMaxUnobservedTickGap = TimeSpan.FromTicks(DefaultTickInterval.Ticks * 10);

    private const string LogCategory = "DAEMON_LIVENESS";

    private readonly Func<DateTime> _clock;
    private readonly Func<HealthProbe> _probe;
    private readonly Func<bool> _shutdownRequested;
    private readonly DaemonLivenessOptions _options;
    private readonly Func<DateTime?> _readLastSelfExit;
    private readonly Action<DateTime> _recordSelfExit;
    private readonly Action<DaemonLivenessDecision>? _onSelfTerminate;
    private readonly IPeriodicTimer? _timer;

    /// <summary>
    /// Start of the current unconfirmed window; it stays null until a tick sets it.
    /// </summary>
    private DateTime? _lastConfirmedUtc;
    /// <summary>
    /// Time of the previous Tick call, used for gap detection.
    /// </summary>
    private DateTime? _lastTickUtc;
    private bool _disposed;

    public DaemonLivenessMonitor(
        Func<DateTime> clock, Func<HealthProbe> probe, Func<bool> shutdownRequested,
        Func<DateTime?> readLastSelfExit, Action<DateTime> recordSelfExit,
        DaemonLivenessOptions? options = null,
        Action<DaemonLivenessDecision>? onSelfTerminate = null,
        IPeriodicTimerFactory? timerFactory = null)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _shutdownRequested = shutdownRequested ?? throw new ArgumentNullException(nameof(shutdownRequested));
        _readLastSelfExit = readLastSelfExit ?? throw new ArgumentNullException(nameof(readLastSelfExit));
        _recordSelfExit = recordSelfExit ?? throw new ArgumentNullException(nameof(recordSelfExit));
        _options = options ?? new DaemonLivenessOptions();
        _onSelfTerminate = onSelfTerminate;

        // Without a factory there is no timer, so Start and Stop do nothing.
        if (timerFactory is not null)
        {
            _timer = timerFactory.Create(DefaultTickInterval);
            _timer.Tick += OnTick;
        }
    }

    public void Start()
    {
        if (_disposed) { return; }
        _timer?.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
    }

    /// <summary>
    /// Unsubscribes before stopping, and OnTick also checks the flag, so a tick already in flight
    /// after Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        if (_timer is not null)
        {
            _timer.Tick -= OnTick;
            _timer.Stop();
        }
    }

    private void OnTick()
    {
        if (_disposed) { return; }                 // in-flight callback no-op safety
        var decision = Tick();
        if (decision.Action == DaemonLivenessAction.SelfTerminate)
        {
            _onSelfTerminate?.Invoke(decision);
        }
    }

    internal DaemonLivenessDecision RunOnceForTest() => Tick();

    /// <summary>
    /// Checks run in a fixed order, and any of them can end the tick with None: shutdown, a
    /// successful probe, the first unconfirmed tick, a tick gap, the threshold, then the throttle.
    /// Only when all of them pass is the stamp recorded and SelfTerminate returned. Example with
    /// defaults: confirmed at 0s, then probes fail every 15s; at 120s unconfirmedFor is 120s, not
    /// below the threshold, so with no self-exit in the last 5 minutes the monitor terminates.
    /// </summary>
    private DaemonLivenessDecision Tick()
    {
        var now = _clock();
        var previousTick = _lastTickUtc;
        // Stored before any early return, so the next tick measures its gap from this one even
        // after a shutdown or confirmed tick.
        _lastTickUtc = now;

        if (_shutdownRequested())
        {
            _lastConfirmedUtc = now;   // deliberate lifecycle — reset the window
            return DaemonLivenessDecision.None;
        }

        var probe = _probe();
        if (probe.RelayConnected || probe.HealthResponded)
        {
            _lastConfirmedUtc = now;
            return DaemonLivenessDecision.None;
        }

        if (_lastConfirmedUtc is null)
        {
            _lastConfirmedUtc = now;   // seed the window on first unconfirmed tick
            return DaemonLivenessDecision.None;
        }

        var maxGap = _options.MaxUnobservedTickGap ?? DefaultMaxUnobservedTickGap;
        if (previousTick is { } prev)
        {
            var gap = now - prev;
            // Example: a previous tick at 10:00:00 and now at 10:05:00 give a 300s gap, above the
            // 150s default, so the window restarts at now instead of counting the suspended time
            // as unconfirmed.
            if (gap > maxGap || gap < TimeSpan.Zero)   // also self-heals a backward step once it's behind us
            {
                _lastConfirmedUtc = now;
                CoreDiagnostics.Log(LogCategory,
                    "clock gap of " + ((int)gap.TotalSeconds).ToString(CultureInfo.InvariantCulture) +
                    "s between ticks (suspend or stepped clock) — liveness window re-anchored");
                return DaemonLivenessDecision.None;
            }
        }

        var unconfirmedFor = now - _lastConfirmedUtc.Value;
        if (unconfirmedFor < _options.UnconfirmedThreshold)
        {
            return DaemonLivenessDecision.None;
        }

        var lastSelf = _readLastSelfExit();
        // A stamp later than now is treated as unknown, so it cannot hold off self-exit until the
        // clock catches up with it.
        if (lastSelf is { } stamp && stamp > now)
        {
            CoreDiagnostics.Log(LogCategory,
                "last self-exit stamp is " + ((int)(stamp - now).TotalSeconds).ToString(CultureInfo.InvariantCulture) +
                "s in the FUTURE (stepped clock) — ignoring the throttle for this decision");
            lastSelf = null;
        }
        if (lastSelf is { } known && now - known < _options.MinIntervalBetweenSelfExits)
        {
            return DaemonLivenessDecision.None;   // machine throttle wins across processes
        }

        // Written before returning, so a later decision made within MinIntervalBetweenSelfExits is
        // throttled once readLastSelfExit returns this stamp.
        _recordSelfExit(now);
        var reason = BuildReason(unconfirmedFor, probe, lastSelf, now);
        CoreDiagnostics.Log(LogCategory, reason);
        return DaemonLivenessDecision.SelfTerminate(reason);
    }

    /// <summary>
    /// Only Tick calls this, and only after both probe flags were false, so relay and health always
    /// read Disconnected and no-response. Durations are truncated to whole seconds and whole
    /// minutes.
    /// </summary>
    private static string BuildReason(TimeSpan unconfirmedFor, HealthProbe probe, DateTime? lastSelfExit, DateTime now)
    {
        var unconfirmedSec = (int)unconfirmedFor.TotalSeconds;
        var relay = probe.RelayConnected ? "Connected" : "Disconnected";
        var health = probe.HealthResponded ? "responding" : "no-response";
        var lastSelfAgo = lastSelfExit is { } t
            ? ((int)(now - t).TotalMinutes).ToString(CultureInfo.InvariantCulture) + "m ago"
            : "none recorded";
        return string.Create(CultureInfo.InvariantCulture,
            $"service unconfirmed for {unconfirmedSec}s (relay={relay}, health={health}); last self-exit {lastSelfAgo}");
    }
}
