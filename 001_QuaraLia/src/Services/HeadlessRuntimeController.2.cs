using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Services;

/// <summary>
/// Owns the lifecycle of the shared headless host for one QuaraLia instance.
///
/// <see cref="EnsureStartedAsync"/> brings up the headless host and publishes a connected
/// <see cref="HeadlessControlPlaneSupervisor"/> through the injected publish callback, so new
/// terminal sessions route over the shared loopback host.
///
/// The controller is idempotent (EnsureStarted may be called multiple times; second and later calls
/// are no-ops while a healthy supervisor exists).
///
/// Supervisor reconnects flip <see cref="State"/> between
/// <see cref="HeadlessRuntimeState.Connected"/> and
/// <see cref="HeadlessRuntimeState.Reconnecting"/> via the supervisor's
/// OnDisconnected / OnReconnected / OnGaveUp events; OnGaveUp flips to
/// <see cref="HeadlessRuntimeState.Failed"/>. Every transition raises <see cref="StateChanged"/>.
/// </summary>
public sealed class HeadlessRuntimeController : IAsyncDisposable
{
    private readonly HeadlessLifecycleManager _lifecycle;
    private readonly AppSettings _settings;
    private readonly Action<string> _onGiveUp;
    private readonly Action<ISharedHeadlessConnection?> _publishConnection;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _disposeLock = new();
    private readonly object _stateLock = new();
    private readonly Func<HeadlessControlPlaneSupervisor> _supervisorFactory;
    // Hang watchdog — probes the host's /health and drives AutoRestartAsync. Constructed only in the
    // public ctor; the internal test ctor leaves it null.
    private readonly HeadlessHealthWatchdog? _watchdog;

    // Boxed timestamp of the last automatic restart; written only in AutoRestartAsync under _gate.
    private volatile object? _lastAutoRestartAtBox;

    private volatile HeadlessControlPlaneSupervisor? _supervisor;
    private volatile ISharedHeadlessConnection? _activeConnection;
    private volatile bool _disposed;

    /// <summary>
    /// Written only inside SetState under _stateLock; readers take the volatile value without
    /// locking.
    /// </summary>
    private volatile HeadlessRuntimeState _state = HeadlessRuntimeState.Stopped;

    /// <summary>Current lifecycle state.</summary>
    public HeadlessRuntimeState State => _state;

    /// <summary>
    /// Fires on every state transition. Marshal to the UI thread before touching UI elements.
    /// </summary>
    public event Action? StateChanged;

    /// <summary>
    /// Fires when an automatic restart begins, after <see cref="LastAutoRestartAt"/> has been stamped.
    /// Marshal to the UI thread before touching UI elements.
    /// </summary>
    public event Action? AutoRestarted;

    /// <summary>
    /// Local timestamp of the most recent automatic restart, or null if none has fired this session.
    /// </summary>
    public DateTime? LastAutoRestartAt
    {
        get
        {
            return _lastAutoRestartAtBox is DateTime t ? t : null;
        }
    }

    /// <summary>Loopback port the host serves.</summary>
    public int HostPort => _lifecycle.Port;

    /// <summary>True when UpdateChannel is "beta".</summary>
    public bool IsBetaChannel => string.Equals(_settings.UpdateChannel, "beta", StringComparison.Ordinal);

    /// <summary>PID of the spawned host when this app owns it; null otherwise.</summary>
    public int? ProcessId => _lifecycle.ProcessId;

    /// <summary>Active shared connection; null until <see cref="State"/> reaches Connected.</summary>
    public ISharedHeadlessConnection? ActiveConnection => _activeConnection;

    /// <summary>
    /// Composition-root ctor — builds its own <see cref="HeadlessControlPlaneSupervisor"/> per
    /// EnsureStarted call so StopAsync→EnsureStartedAsync flows do not leak supervisor state
    /// (the factory closure captures the <paramref name="lifecycle"/>).
    /// </summary>
    public HeadlessRuntimeController(
        HeadlessLifecycleManager lifecycle,
        AppSettings settings,
        Action<string> onGiveUp,
        Action<ISharedHeadlessConnection?> publishConnection)
        : this(
            lifecycle,
            settings,
            onGiveUp,
            publishConnection,
            supervisorFactory: () => new HeadlessControlPlaneSupervisor(lifecycle, onGiveUp))
    {
        // The watchdog probes the lifecycle's port, is active only while Connected or Reconnecting,
        // and recovers a hung host through AutoRestartAsync.
        _watchdog = new HeadlessHealthWatchdog(
            lifecycle.Port,
            isActive: () => _state is HeadlessRuntimeState.Connected or HeadlessRuntimeState.Reconnecting,
            autoRestart: AutoRestartAsync,
            onGiveUp: onGiveUp);
    }

    /// <summary>
    /// Internal constructor — enables unit testing without a real supervisor (no real spawn pipe,
    /// no live polling). Tests substitute a factory that returns a deterministic stand-in.
    /// </summary>
    internal HeadlessRuntimeController(
        HeadlessLifecycleManager lifecycle,
        AppSettings settings,
        Action<string> onGiveUp,
        Action<ISharedHeadlessConnection?> publishConnection,
        Func<HeadlessControlPlaneSupervisor> supervisorFactory)
    {
        _lifecycle = lifecycle;
        _settings = settings;
        _onGiveUp = onGiveUp;
        _publishConnection = publishConnection;
        _supervisorFactory = supervisorFactory;
    }

    public async Task EnsureStartedAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureStartedCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            SetState(HeadlessRuntimeState.Stopped);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Stop the supervisor, kill the host we spawned (if any), then start a fresh host and reconnect.
            await RestartCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Restart that rebinds the host profile (e.g. after a sign-in or account switch). A running host
    /// we did not spawn would not be killed by <see cref="HeadlessLifecycleManager.KillSpawnedHostAsync"/>,
    /// so every running host is force-stopped by process name before a fresh one is started.
    /// </summary>
    public async Task RebindRestartAsync()
    {
        // Sessions in flight do not block the rebind; they are only counted and logged.
        var inFlight = await CountInFlightAsync().ConfigureAwait(false);
        if (inFlight > 0)
        {
            DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                $"RebindRestart interrupting {inFlight} in-flight session(s) without confirm " +
                "(account switch / fresh sign-in is an explicit user act — decision #3 divergence).");
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            SetState(HeadlessRuntimeState.Stopped);
            // Kill by process name, independent of ownership, so the respawn binds the new profile.
            var killed = await _lifecycle.ForceStopAllHostsAsync().ConfigureAwait(false);
            if (killed > 0)
            {
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    $"RebindRestart force-stopped {killed} running host(s) machine-wide before respawning under the new profile.");
            }
            await EnsureStartedCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shared STOP→KILL→START body. Assumes the caller already owns <see cref="_gate"/>.
    /// </summary>
    private async Task RestartCoreAsync()
    {
        await StopCoreAsync().ConfigureAwait(false);
        SetState(HeadlessRuntimeState.Stopped);
        // Only a host this app spawned is killed; an attached host survives, so the restart may
        // reconnect to it.
        await _lifecycle.KillSpawnedHostAsync().ConfigureAwait(false);
        await EnsureStartedCoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The watchdog's auto-restart action. Runs the same stop → kill-spawned-host → start sequence as a
    /// manual restart, under <see cref="_gate"/>, but only while Connected or Reconnecting. Killing the
    /// spawned host first ensures a hung host is replaced rather than reconnected to.
    /// </summary>
    internal async Task AutoRestartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Never restart from Stopped/Failed/Starting — a user Stop or teardown won the gate first.
            if (_state is not (HeadlessRuntimeState.Connected or HeadlessRuntimeState.Reconnecting))
            {
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    $"Auto-restart skipped — state is {_state} (a user Stop/teardown won the gate first).");
                return;
            }

            // Stamp the restart instant under the gate, then notify subscribers.
            _lastAutoRestartAtBox = DateTime.Now;
            try { AutoRestarted?.Invoke(); }
            catch { /* a subscriber fault must never abort the restart */ }

            DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                "Auto-restart (watchdog hang recovery) — restarting host.");
            await RestartCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Unlocked variant — assumes the caller already owns <see cref="_gate"/>.</summary>
    private async Task EnsureStartedCoreAsync()
    {
        // A dispose that completes while StartAsync is running is caught again by the _disposeLock
        // check below.
        if (_disposed) return;

        var priorSupervisor = _supervisor;
        var priorState = _state;
        // Starting and Reconnecting also take this path; only Failed, or having no supervisor,
        // leads to a fresh start.
        if (priorSupervisor is not null && priorState != HeadlessRuntimeState.Failed)
        {
            // Idempotent fast path — a repeat EnsureStartedAsync on a healthy runtime must not respawn.
            return;
        }

        if (priorSupervisor is not null && priorState == HeadlessRuntimeState.Failed)
        {
            // Dispose the failed supervisor before the fresh start.
            _supervisor = null;
            _activeConnection = null;
            await DisposeQuietlyAsync(priorSupervisor).ConfigureAwait(false);
        }

        SetState(HeadlessRuntimeState.Starting);
        DiagnosticLogger.Log("HEADLESS_CONTROLLER",
            $"EnsureStarted: bringing up headless control plane (channel={_settings.UpdateChannel}).");

        // Each start builds a fresh supervisor.
        var supervisor = _supervisorFactory();
        bool ready;
        try
        {
            ready = await supervisor.StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ready = false;
            DiagnosticLogger.Log("HEADLESS_CONTROLLER", "EnsureStarted StartAsync threw: " + ex.Message);
        }

        if (!ready)
        {
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
            SetState(HeadlessRuntimeState.Failed);
            return;
        }

        // Each handler captures its own supervisor so events from a replaced supervisor are
        // ignored by the ReferenceEquals checks.
        supervisor.OnDisconnected += ex => OnSupervisorDisconnected(supervisor, ex);
        supervisor.OnReconnected += () => OnSupervisorReconnected(supervisor);
        supervisor.OnGaveUp += () => OnSupervisorGaveUp(supervisor);

        bool shouldPublish;
        // Same lock as DisposeAsync, so either the supervisor is stored before dispose takes it or
        // dispose has already run and this one is discarded.
        lock (_disposeLock)
        {
            shouldPublish = !_disposed;
            if (shouldPublish)
            {
                _supervisor = supervisor;
                _activeConnection = supervisor;
            }
        }

        if (!shouldPublish)
        {
            // Dispose raced the start — tear down cleanly; don't publish a ghost connection.
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
            return;
        }

        // Published outside the lock; the callback must therefore tolerate a later null publish
        // from a concurrent dispose.
        _publishConnection(supervisor);
        SetState(HeadlessRuntimeState.Connected);
        _watchdog?.Start();
        DiagnosticLogger.Log("HEADLESS_CONTROLLER", "EnsureStarted: connected — new sessions route over the shared loopback host.");
    }

    /// <summary>Unlocked variant — assumes the caller already owns <see cref="_gate"/>.</summary>
    private async Task StopCoreAsync()
    {
        // The watchdog stops first so it never observes a half torn-down connection.
        _watchdog?.Stop();

        var supervisor = _supervisor;
        _supervisor = null;
        _activeConnection = null;

        // The host process itself is not killed here; callers that need that do it explicitly.
        _publishConnection(null);

        if (supervisor is not null)
        {
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
        }
    }

    private void OnSupervisorDisconnected(HeadlessControlPlaneSupervisor source, Exception? _)
    {
        // Ignores events from a supervisor that has been replaced or stopped but is still raising
        // events while it shuts down.
        if (!ReferenceEquals(source, _supervisor)) return;
        SetState(HeadlessRuntimeState.Reconnecting);
    }

    private void OnSupervisorReconnected(HeadlessControlPlaneSupervisor source)
    {
        if (!ReferenceEquals(source, _supervisor)) return;
        _publishConnection(source);
        SetState(HeadlessRuntimeState.Connected);
    }

    private void OnSupervisorGaveUp(HeadlessControlPlaneSupervisor source)
    {
        if (!ReferenceEquals(source, _supervisor)) return;
        _publishConnection(null);
        SetState(HeadlessRuntimeState.Failed);
    }

    /// <summary>
    /// Runs the headless host's `enroll &lt;code&gt;` subcommand.
    /// </summary>
    public Task<(bool Success, string Output)> RunEnrollCodeAsync(string code, CancellationToken ct)
        => _lifecycle.RunEnrollCodeAsync(code, ct);

    /// <summary>
    /// Counts sessions currently in flight on the host (session.list's inFlight flag). Returns 0 when
    /// there is no connection or on any transport failure.
    /// </summary>
    public async Task<int> CountInFlightAsync()
    {
        var connection = _activeConnection;
        if (connection is null || !connection.IsConnected)
        {
            return 0;
        }

        try
        {
            // Bounded to 5 s so a hung host cannot stall RebindRestartAsync; a timeout logs and
            // counts as 0.
            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await connection.SendCommandAsync("session.list", null, probeCts.Token).ConfigureAwait(false);
            if (response.TryGetProperty("data", out var data)
                && data.ValueKind == System.Text.Json.JsonValueKind.Object
                && data.TryGetProperty("sessions", out var sessions)
                && sessions.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var count = 0;
                foreach (var session in sessions.EnumerateArray())
                {
                    // Only a JSON true counts; a missing flag, "true" as a string, or 1 does not.
                    if (session.TryGetProperty("inFlight", out var inFlight)
                        && inFlight.ValueKind == System.Text.Json.JsonValueKind.True)
                    {
                        count++;
                    }
                }

                return count;
            }

            return 0;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_CONTROLLER", "CountInFlightAsync failed: " + ex.Message);
            return 0;
        }
    }

    private void SetState(HeadlessRuntimeState next)
    {
        lock (_stateLock)
        {
            // Repeated transitions to the same state raise no event; the handler runs outside the
            // lock so a handler can call back in without a deadlock.
            if (_state == next) return;
            _state = next;
        }
        try { StateChanged?.Invoke(); }
        catch { /* swallow — subscriber bugs must not break state machine */ }
    }

    private static async Task DisposeQuietlyAsync(HeadlessControlPlaneSupervisor supervisor)
    {
        try { await supervisor.DisposeAsync().ConfigureAwait(false); }
        catch { /* tolerated */ }
    }

    public ValueTask DisposeAsync() => DisposeAsync(keepAlive: false);

    /// <summary>
    /// Dispose the controller, optionally leaving the spawned host running. With keepAlive=true the
    /// lifecycle manager does not kill the host, so the next launch finds it already running and attaches.
    /// </summary>
    public async ValueTask DisposeAsync(bool keepAlive)
    {
        HeadlessControlPlaneSupervisor? supervisor;
        // Shares _disposeLock with the publish step in EnsureStartedCoreAsync so a supervisor
        // cannot be published after dispose.
        lock (_disposeLock)
        {
            if (_disposed) return;
            _disposed = true;
            supervisor = _supervisor;
            _supervisor = null;
            _activeConnection = null;
        }

        // The watchdog is disposed before the supervisor so it can never act on a torn-down host.
        _watchdog?.Dispose();

        if (supervisor is not null)
        {
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
        }

        // Runs last and without _gate, so an in-flight EnsureStartedCoreAsync may still be running
        // against the lifecycle; lifecycle disposal cancels its polling.
        _lifecycle.Dispose(keepAlive);
    }
}
