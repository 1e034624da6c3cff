/*
 * Polls a headless host's /health endpoint on a loopback port and restarts the host after a run of
 * probe timeouts. Start launches a background loop and cancels any earlier one. Each tick waits
 * the poll interval and skips probing while shouldBeUp returns false. Otherwise it sorts the probe
 * result into Healthy, Refused or Timeout and passes it to DecisionEngine. When the engine reports
 * a hang, a banner is shown and the restart callback runs; failures of either are only logged.
 * Stop and Dispose cancel the loop, and after Dispose, Start does nothing.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core;

namespace QuaraLia.Services;

public sealed class HeadlessHealthWatchdog : IDisposable
{
    /// <summary>
    /// With these defaults, a hang is declared on the third timed-out poll in a row, about 90
    /// seconds of polling plus up to 5 seconds per probe.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    public const int MaxConsecutiveTimeouts = 3;

    private readonly Func<CancellationToken, Task<HeadlessHealthProbeResult>> _probe;
    private readonly Func<bool> _shouldBeUp;
    private readonly Func<Task> _onHangRestartAsync;
    private readonly Action<string> _surfaceBanner;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _pollInterval;
    private readonly int _maxConsecutiveTimeouts;
    private readonly DecisionEngine _engine;

    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public HeadlessHealthWatchdog(
        int port,
        Func<bool> shouldBeUp,
        Func<Task> onHangRestartAsync,
        Action<string> surfaceBanner)
        : this(
            probe: ct => DefaultProbeAsync(port, ct),
            shouldBeUp: shouldBeUp,
            onHangRestartAsync: onHangRestartAsync,
            surfaceBanner: surfaceBanner,
            delay: (d, ct) => Task.Delay(d, ct),
            pollInterval: PollInterval,
            maxConsecutiveTimeouts: MaxConsecutiveTimeouts)
    {
    }

    internal HeadlessHealthWatchdog(
        Func<CancellationToken, Task<HeadlessHealthProbeResult>> probe,
        Func<bool> shouldBeUp,
        Func<Task> onHangRestartAsync,
        Action<string> surfaceBanner,
        Func<TimeSpan, CancellationToken, Task> delay,
        TimeSpan pollInterval,
        int maxConsecutiveTimeouts)
    {
        _probe = probe;
        _shouldBeUp = shouldBeUp;
        _onHangRestartAsync = onHangRestartAsync;
        _surfaceBanner = surfaceBanner;
        _delay = delay;
        _pollInterval = pollInterval;
        _maxConsecutiveTimeouts = maxConsecutiveTimeouts;
        _engine = new DecisionEngine(maxConsecutiveTimeouts);
    }

    /// <summary>
    /// Cancelling the old token and zeroing the count makes each Start begin a fresh streak on a
    /// new loop.
    /// </summary>
    public void Start()
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            if (_disposed) return;
            _cts?.Cancel();
            _engine.Reset();
            cts = _cts = new CancellationTokenSource();
        }
        _ = Task.Run(() => RunAsync(cts.Token));
    }

    /// <summary>
    /// Leaves _disposed false, so a later Start resumes polling.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = null;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _cts?.Cancel();
            _cts = null;
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // The delay comes before the probe, so the first health check runs one poll interval
            // after Start.
            while (!ct.IsCancellationRequested)
            {
                try { await _delay(_pollInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                if (ct.IsCancellationRequested) return;

                // Skipped ticks leave the streak count unchanged, so earlier timeouts still count
                // when probing resumes.
                if (!_shouldBeUp()) continue;

                HeadlessHealthProbeResult result;
                try { result = await _probe(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception pex)
                {
                    // Any throw other than this loop's own cancellation counts as a Timeout and
                    // adds to the streak.
                    CoreDiagnostics.Log("HEADLESS", "Watchdog probe threw (treated as timeout): " + pex.Message);
                    result = HeadlessHealthProbeResult.Timeout;
                }

                var hang = _engine.Evaluate(result);
                CoreDiagnostics.Log("HEADLESS",
                    $"Watchdog tick: probe={result}, consecutiveTimeouts={_engine.ConsecutiveTimeouts}, restart={hang}.");

                // Evaluate has already zeroed the count, so a host that stays hung needs three
                // more timeouts before the next restart.
                if (hang)
                {
                    CoreDiagnostics.Log("HEADLESS",
                        $"Watchdog: {_maxConsecutiveTimeouts} consecutive /health timeouts on a live host (hang) " +
                        "— triggering automatic restart with NO confirmation.");
                    try { _surfaceBanner("The headless host stopped responding and was automatically restarted."); } catch { }
                    try
                    {
                        await _onHangRestartAsync().ConfigureAwait(false);
                    }
                    catch (Exception rex)
                    {
                        CoreDiagnostics.Log("HEADLESS", "Watchdog auto-restart failed: " + rex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("HEADLESS", "Watchdog loop error (swallowed): " + ex.Message);
        }
    }

    /// <summary>
    /// A 2xx status is Healthy, and any other status is Timeout because the host answered. A
    /// connection failure (HttpRequestException) is Refused. The client's own 5s timeout, seen as
    /// TaskCanceledException while ct is not cancelled, is Timeout, and cancellation through ct is
    /// rethrown to end the loop.
    /// </summary>
    public static async Task<HeadlessHealthProbeResult> DefaultProbeAsync(int port, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = ProbeTimeout };
            using var resp = await http.GetAsync($"http://127.0.0.1:{port}/health", ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return HeadlessHealthProbeResult.Healthy;
            CoreDiagnostics.Log("HEADLESS",
                $"Watchdog /health returned HTTP {(int)resp.StatusCode} (host answered but unhealthy — treated as unresponsive).");
            return HeadlessHealthProbeResult.Timeout;
        }
        catch (HttpRequestException)
        {
            return HeadlessHealthProbeResult.Refused;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return HeadlessHealthProbeResult.Timeout;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return HeadlessHealthProbeResult.Timeout;
        }
    }

    /// <summary>
    /// Counts consecutive Timeout results; Healthy and Refused reset the count. With a maximum of
    /// 3, the sequence Timeout, Timeout, Healthy, Timeout, Timeout, Timeout yields false five times
    /// and then true. A maximum of 1 or less makes every Timeout report a hang.
    /// </summary>
    internal sealed class DecisionEngine
    {
        private readonly int _maxConsecutiveTimeouts;
        private int _consecutiveTimeouts;

        public DecisionEngine(int maxConsecutiveTimeouts)
        {
            _maxConsecutiveTimeouts = maxConsecutiveTimeouts;
        }

        public int ConsecutiveTimeouts => _consecutiveTimeouts;

        public void Reset() => _consecutiveTimeouts = 0;

        public bool Evaluate(HeadlessHealthProbeResult result)
        {
            switch (result)
            {
                case HeadlessHealthProbeResult.Healthy:
                case HeadlessHealthProbeResult.Refused:
                    _consecutiveTimeouts = 0;
                    return false;

                case HeadlessHealthProbeResult.Timeout:
                    _consecutiveTimeouts++;
                    if (_consecutiveTimeouts >= _maxConsecutiveTimeouts)
                    {
                        _consecutiveTimeouts = 0;
                        return true;
                    }
                    return false;

                // Any other enum value leaves the count as it was.
                default:
                    return false;
            }
        }
    }
}
