using System.Net.Http;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services;

/// <summary>
/// Surface-only health watchdog for the headless host. On a fixed interval it probes the
/// host's local <c>/health</c> endpoint and, through the shared headless connection, the
/// control plane (<c>machine.describe</c>). After <see cref="MaxConsecutiveTimeouts"/>
/// consecutive /health timeouts, or <see cref="MaxConsecutiveControlPlaneFailures"/>
/// consecutive control-plane failures, on a host that should be up, it logs a warning.
///
/// Revive-only boundary: this watchdog never restarts or kills the host. A host that is
/// really gone is recovered by the supervisor's own reconnect loop.
/// </summary>
public sealed class HeadlessHealthWatchdog : IDisposable
{
    /// <summary>Protective cadence: 3×30 s unresponsive = ~90 s to notice a hang. Cheap HTTP probe.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>Timeout is the HANG signature; keep it generous enough that a briefly-busy host
    /// (one slow request) does not flap.</summary>
    public const int MaxConsecutiveTimeouts = 3;

    /// <summary>Each /health probe uses its own linked timeout, well under the 30 s poll interval
    /// so a single hung socket never stalls the loop.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Each control-plane probe uses its own linked timeout. A <c>machine.describe</c>
    /// round-trip normally resolves in milliseconds, so this is deliberately well above normal
    /// latency while still short enough that the probe never stalls the
    /// <see cref="PollInterval"/> cadence.</summary>
    public static readonly TimeSpan ControlPlaneProbeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Control-plane probe over the shared headless connection. It catches the case the
    /// /health probe is blind to: an HTTP listener that still answers <c>/health</c> while the
    /// WebSocket dispatch loop behind it has wedged. It rides the connection the caller
    /// provides and never opens a client of its own.
    /// </summary>
    public static async Task<HeadlessControlPlaneProbeResult> DefaultControlPlaneProbeAsync(
        Func<ISharedHeadlessConnection> connectionProvider, CancellationToken ct)
    {
        ISharedHeadlessConnection? a = connectionProvider();
        // Null and disconnected are treated alike and reset the control-plane counter. Only a
        // failure on a live connection counts toward the threshold.
        if (a == null || !a.IsConnected)
            // No live connection at all: nothing to probe, not a control-plane verdict.
            return HeadlessControlPlaneProbeResult.NotConnected;

        try
        {
            // The linked source ends the command when the caller cancels or after
            // ControlPlaneProbeTimeout, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ControlPlaneProbeTimeout);

            // `machine.describe` is read-only. Reaching it means the WS dispatch loop is
            // genuinely servicing commands, not merely that the HTTP listener answered /health.
            await a.SendCommandAsync("machine.describe", null, cts.Token)
                  .ConfigureAwait(false);
            return HeadlessControlPlaneProbeResult.Healthy;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return HeadlessControlPlaneProbeResult.Unresponsive;
        }
    }

    /// <summary>
    /// Consecutive control-plane probe failures required before the control-plane warning
    /// is logged.
    /// </summary>
    public const int MaxConsecutiveControlPlaneFailures = 2;

    /// <summary>Shared probe client; HttpClient is designed to be reused (it pools sockets).</summary>
    private static readonly HttpClient _healthHttp = new();

    private readonly Func<CancellationToken, Task<HeadlessHealthProbeResult>> _probe;
    private readonly Func<CancellationToken, Task<HeadlessControlPlaneProbeResult>> _controlPlaneProbe;
    private readonly Func<bool> _shouldBeUp;
    private readonly Func<Task> _onHangRestartAsync;
    private readonly Action<string> _surfaceBanner;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _pollInterval;
    private readonly int _maxConsecutiveTimeouts;
    private readonly int _maxConsecutiveControlPlaneFailures;

    /// <summary>
    /// Guards _cts and _disposed across Start, Stop and Dispose.
    /// </summary>
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private bool _disposed;

    /// <summary>
    /// Production constructor. The /health probe targets the given local port; the
    /// control-plane probe rides the shared connection returned by
    /// <paramref name="connectionProvider"/>.
    /// </summary>
    public HeadlessHealthWatchdog(
        int port,
        Func<bool> shouldBeUp,
        Func<Task> onHangRestartAsync,
        Action<string> surfaceBanner,
        Func<ISharedHeadlessConnection> connectionProvider)
        : this(
            probe: ct => DefaultProbeAsync(port, ct),
            shouldBeUp: shouldBeUp,
            onHangRestartAsync: onHangRestartAsync,
            surfaceBanner: surfaceBanner,
            delay: (d, ct) => Task.Delay(d, ct),
            pollInterval: PollInterval,
            maxConsecutiveTimeouts: MaxConsecutiveTimeouts,
            controlPlaneProbe: ct => DefaultControlPlaneProbeAsync(connectionProvider, ct),
            maxConsecutiveControlPlaneFailures: MaxConsecutiveControlPlaneFailures)
    {
    }

    /// <summary>
    /// Internal seam: every external dependency (the probes, the should-be-up gate,
    /// the callbacks, the delay function and the thresholds) is injected so the logic is
    /// exercisable without a real wait and without attaching to the real host.
    ///
    /// The <c>controlPlaneProbe</c> parameter is optional: a null probe is substituted with
    /// a probe that always reports <see cref="HeadlessControlPlaneProbeResult.NotConnected"/>,
    /// which keeps the control-plane layer inert.
    /// </summary>
    internal HeadlessHealthWatchdog(
        Func<CancellationToken, Task<HeadlessHealthProbeResult>> probe,
        Func<bool> shouldBeUp,
        Func<Task> onHangRestartAsync,
        Action<string> surfaceBanner,
        Func<TimeSpan, CancellationToken, Task> delay,
        TimeSpan pollInterval,
        int maxConsecutiveTimeouts,
        Func<CancellationToken, Task<HeadlessControlPlaneProbeResult>>? controlPlaneProbe = null,
        int maxConsecutiveControlPlaneFailures = MaxConsecutiveControlPlaneFailures)
    {
        _probe = probe;

        // Absent → every tick reports NotConnected → the control-plane counter is held at 0
        // and only the /health layer decides.
        _controlPlaneProbe = controlPlaneProbe ?? (static _ =>
            Task.FromResult(HeadlessControlPlaneProbeResult.NotConnected));

        _shouldBeUp = shouldBeUp;
        _onHangRestartAsync = onHangRestartAsync;
        _surfaceBanner = surfaceBanner;
        _delay = delay;
        _pollInterval = pollInterval;
        _maxConsecutiveTimeouts = maxConsecutiveTimeouts;
        _maxConsecutiveControlPlaneFailures = maxConsecutiveControlPlaneFailures;
    }

    /// <summary>
    /// Idempotent start: cancels any prior poll loop and starts a fresh one.
    /// </summary>
    public void Start()
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            // Once disposed, Start does nothing, so a loop can never begin after Dispose.
            if (_disposed) return;
            _cts?.Cancel();
            // The token is captured in a local so the task below runs with this Start's token even
            // if _cts is replaced later. Cancelling the previous source makes any earlier loop
            // exit at its next cancellation check.
            cts = _cts = new CancellationTokenSource();
        }
        // The task is never awaited. RunAsync catches everything at its outer level, so the task
        // does not fault.
        _ = Task.Run(() => RunAsync(cts.Token));
    }

    /// <summary>
    /// Idempotent stop: cancels the current loop (used when the app is shutting
    /// down cleanly, so the watchdog never mistakes a clean shutdown for a hang).
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            // Clearing the field means a later Start creates a new source instead of cancelling
            // one that is already cancelled.
            _cts = null;
        }
    }

    /// <summary>Cancels the loop and disposes the watchdog.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            // The flag is set under the same lock Start takes, so a concurrent Start either runs
            // before this and is cancelled here, or sees the flag and returns.
            _disposed = true;
            _cts?.Cancel();
            _cts = null;
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The decision logic lives in a small, side-effect-free state machine; the loop
        // only owns the cadence (delay → probe → engine → log) and the exception swallow
        // that keeps the watchdog from rethrowing.
        var engine = new DecisionEngine(
            _maxConsecutiveTimeouts,
            _maxConsecutiveControlPlaneFailures);

        try
        {
            // The loop runs until its own token is cancelled. It continues through every probe
            // outcome.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before the first probe, so nothing is probed until one
                    // interval after Start. A tick can last up to 30 s of delay plus 5 s of
                    // /health plus 10 s of control-plane probing, which is 45 s. Three timeouts
                    // can therefore take up to about 135 s to fire, not 90 s.
                    await _delay(_pollInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // An injected delay may finish without throwing after cancellation, so
                // cancellation is checked again before probing.
                if (ct.IsCancellationRequested) return;

                // Skipping here leaves both counters untouched rather than resetting them. A
                // streak built before a should-be-down period carries over once the host should be
                // up again.
                if (!_shouldBeUp())
                {
                    continue; // Host deliberately stopped; do not probe, do not surface.
                }

                HeadlessHealthProbeResult result;
                try
                {
                    result = await _probe(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A throwing probe counts as a timeout, so it adds to the hang streak instead
                    // of stopping the loop.
                    CoreDiagnostics.Log("HEADLESS", $"Watchdog probe threw (treated as timeout): {ex.Message}");
                    result = HeadlessHealthProbeResult.Timeout;
                }

                // A throwing control-plane probe is treated as an unresponsive verdict,
                // symmetric with the /health-probe-throws handling above.
                HeadlessControlPlaneProbeResult controlPlaneResult;
                try
                {
                    // Both probes run on every tick, one after the other. The control-plane probe
                    // still runs when /health has just timed out.
                    controlPlaneResult = await _controlPlaneProbe(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("HEADLESS", $"Watchdog control-plane probe threw (treated as unresponsive): {ex.Message}");
                    // Counting a throw as Unresponsive means it advances the control-plane streak.
                    controlPlaneResult = HeadlessControlPlaneProbeResult.Unresponsive;
                }

                bool shouldSurface = engine.Evaluate(result);
                // The two counters are independent. Both may cross their thresholds on the same
                // tick, which produces one combined message.
                bool shouldSurfaceControlPlane = engine.EvaluateControlPlane(controlPlaneResult);

                CoreDiagnostics.Log(
                    "HEADLESS",
                    $"Watchdog tick: probe={result}, consecutiveTimeouts={engine.ConsecutiveTimeouts}, " +
                    $"controlPlaneProbe={controlPlaneResult}, consecutiveControlPlaneFailures={engine.ConsecutiveControlPlaneFailures}, " +
                    $"restart=False (auto-restart retired: revive-only ruling).");

                if (shouldSurface || shouldSurfaceControlPlane)
                {
                    // Build a single combined message rather than emitting two per tick.
                    var reasons = new System.Collections.Generic.List<string>();
                    if (shouldSurface)
                    {
                        reasons.Add(
                            $"{_maxConsecutiveTimeouts} consecutive /health timeouts on a live host (HTTP hang)");
                    }
                    if (shouldSurfaceControlPlane)
                    {
                        reasons.Add(
                            $"{_maxConsecutiveControlPlaneFailures} consecutive control-plane (machine.describe) " +
                            $"failures on a live connection (WS dispatch loop wedged while /health is green)");
                    }
                    CoreDiagnostics.Log(
                        "HEADLESS",
                        $"Watchdog: {string.Join(" AND ", reasons)} — NOT restarting (revive-only " +
                        $"ruling: the host is alive). A genuine death is the supervisor's reconnect loop to recover, not ours.");
                }
            }
        }
        catch (Exception ex)
        {
            // Defensive: the loop must never throw; the worst case is the watchdog
            // stops observing, which is safe.
            CoreDiagnostics.Log("HEADLESS", $"Watchdog loop error (swallowed): {ex.Message}");
        }
    }

    /// <summary>
    /// Cheap HTTP liveness probe against the host's local <c>/health</c> endpoint, using the
    /// shared static <see cref="HttpClient"/>.
    /// </summary>
    public static async Task<HeadlessHealthProbeResult> DefaultProbeAsync(
        int port, CancellationToken ct)
    {
        // Catch order maps the outcomes. HttpRequestException means the connection failed and
        // becomes Refused, which resets the counter. A cancellation the caller did not ask for
        // means the 5 s ceiling fired and becomes Timeout. The caller's own cancellation is
        // rethrown, and anything else becomes Timeout.
        try
        {
            // Cancel the request after a 5-second ceiling via a linked timeout token so a
            // wedged host is reported as a hang.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(ProbeTimeout);

            // The probe always targets loopback, so only a host on this machine is checked.
            var uri = new Uri($"http://127.0.0.1:{port}/health");
            using var response = await _healthHttp
                .GetAsync(uri, timeoutCts.Token)
                .ConfigureAwait(false);

            // Only 2xx counts as healthy. Any other status adds to the timeout streak just like a
            // hang.
            if (response.IsSuccessStatusCode)
            {
                return HeadlessHealthProbeResult.Healthy;
            }

            CoreDiagnostics.Log(
                "HEADLESS",
                $"Watchdog /health returned HTTP {(int)response.StatusCode} (host answered but unhealthy — treated as unresponsive).");
            return HeadlessHealthProbeResult.Timeout;
        }
        catch (HttpRequestException)
        {
            // No listener bound — the supervisor's reconnect loop owns recovery of a host
            // that is actually gone.
            return HeadlessHealthProbeResult.Refused;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own 5-second safety timeout fired → treated as a hang.
            return HeadlessHealthProbeResult.Timeout;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation is rethrown rather than mapped to a result, so the loop
            // can return instead of counting a tick.
            throw; // Let the loop observe cancellation.
        }
        catch
        {
            // Any other failure: count as a hang, since we cannot prove the process is gone.
            return HeadlessHealthProbeResult.Timeout;
        }
    }

    /// <summary>
    /// Pure decision state machine. Evaluates one probe result; returns whether the
    /// consecutive-failure threshold has just been crossed.
    ///
    /// <list type="bullet">
    ///   <item><description><see cref="HeadlessHealthProbeResult.Healthy"/>     → reset counter, return false.</description></item>
    ///   <item><description><see cref="HeadlessHealthProbeResult.Timeout"/>     → increment; fire exactly once when counter reaches
    ///       the threshold (subsequent timeouts do NOT re-fire until a non-Timeout resets it).</description></item>
    ///   <item><description><see cref="HeadlessHealthProbeResult.Refused"/>     → reset counter, return false.</description></item>
    /// </list>
    ///
    /// Callers must gate Evaluate() on the should-be-up flag — this engine is
    /// intentionally ignorant of user intent.
    /// </summary>
    internal sealed class DecisionEngine
    {
        private readonly int _maxConsecutiveTimeouts;
        private readonly int _maxConsecutiveControlPlaneFailures;
        private int _consecutiveTimeouts;
        private int _consecutiveControlPlaneFailures;

        public DecisionEngine(
            int maxConsecutiveTimeouts,
            int maxConsecutiveControlPlaneFailures = MaxConsecutiveControlPlaneFailures)
        {
            _maxConsecutiveTimeouts = maxConsecutiveTimeouts;
            _maxConsecutiveControlPlaneFailures = maxConsecutiveControlPlaneFailures;
        }

        /// <summary>
        /// This is only read for the per-tick log line.
        /// </summary>
        public int ConsecutiveTimeouts => _consecutiveTimeouts;

        public int ConsecutiveControlPlaneFailures => _consecutiveControlPlaneFailures;

        public bool Evaluate(HeadlessHealthProbeResult result)
        {
            switch (result)
            {
                case HeadlessHealthProbeResult.Healthy:
                // Refused resets the streak. A host that stops listening in the middle of a streak
                // therefore never reaches the hang threshold.
                case HeadlessHealthProbeResult.Refused:
                    // Either a healthy host OR a clean "host isn't up" result;
                    // both prove the host is not wedged, so reset.
                    _consecutiveTimeouts = 0;
                    return false;

                case HeadlessHealthProbeResult.Timeout:
                    _consecutiveTimeouts++;
                    // The threshold fires exactly once per wedged run: the equality
                    // never trips again until a non-Timeout resets the counter.
                    return _consecutiveTimeouts == _maxConsecutiveTimeouts;

                // A result not listed above leaves the counter as it is and never fires.
                default:
                    return false;
            }
        }

        /// <summary>
        /// The same state machine applied to the control-plane signal.
        ///
        /// <list type="bullet">
        ///   <item><description><see cref="HeadlessControlPlaneProbeResult.Healthy"/> → reset counter, return false.</description></item>
        ///   <item><description><see cref="HeadlessControlPlaneProbeResult.NotConnected"/> → reset counter, return false, so the
        ///       layer is inert when there is no control plane to probe.</description></item>
        ///   <item><description><see cref="HeadlessControlPlaneProbeResult.Unresponsive"/> → increment; fire exactly once when the
        ///       counter reaches the threshold. Same no-rearm rule as <see cref="Evaluate"/>.</description></item>
        /// </list>
        /// </summary>
        public bool EvaluateControlPlane(HeadlessControlPlaneProbeResult result)
        {
            switch (result)
            {
                case HeadlessControlPlaneProbeResult.Healthy:
                // NotConnected resets the streak, so a dropped connection clears any control-plane
                // failures counted so far.
                case HeadlessControlPlaneProbeResult.NotConnected:
                    // Healthy OR nothing-to-probe-yet: the control plane is not
                    // wedged, so reset.
                    _consecutiveControlPlaneFailures = 0;
                    return false;

                case HeadlessControlPlaneProbeResult.Unresponsive:
                    _consecutiveControlPlaneFailures++;
                    // Fires exactly once per wedged run (same no-rearm rule as Evaluate()).
                    return _consecutiveControlPlaneFailures == _maxConsecutiveControlPlaneFailures;

                // A result not listed above leaves the counter as it is and never fires.
                default:
                    return false;
            }
        }
    }
}
