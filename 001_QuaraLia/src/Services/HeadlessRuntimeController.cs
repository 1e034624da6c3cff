using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Services.Components;

namespace QuaraLia.Services;

/// <summary>
/// The single owner of the headless control-plane host's lifecycle —
/// ensure-started / stop / restart, the wire-disconnect → auto-restart loop,
/// and the <see cref="HeadlessRuntimeState"/> machine.
///
/// Composes HeadlessLifecycleManager (host-process bring-up),
/// HeadlessControlPlaneSupervisor (the shared loopback connection that
/// survives host restarts) and the health watchdog.
///
/// No WPF and no ViewModel — it keeps working headless. Owners observe state
/// transitions via <see cref="StateChanged"/>.
/// </summary>
public sealed class HeadlessRuntimeController : IAsyncDisposable
{
    // One at a time: ensure-started vs stop vs restart vs the auto-restart the
    // watchdog triggers — serialized so the supervisor/watchdog handles swap
    // atomically and no caller sees a half-built binding.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HeadlessLifecycleManager _lifecycle;
    private readonly AppSettings _settings;
    private readonly Action<string> _onGiveUp;
    private readonly Action<ISharedHeadlessConnection?> _publishConnection;
    private readonly Func<HeadlessControlPlaneSupervisor> _supervisorFactory;
    private readonly HeadlessHealthWatchdog? _watchdog;
    private readonly object _disposeLock = new();

    private readonly object _stateLock = new();
    private volatile HeadlessRuntimeState _state = HeadlessRuntimeState.Stopped;
    /// <summary>
    /// DateTime cannot be marked volatile, so the timestamp is boxed. The reference swap publishes
    /// the value atomically, and readers unbox a complete DateTime or see null.
    /// </summary>
    private volatile object? _lastAutoRestartAtBox;
    private volatile HeadlessControlPlaneSupervisor? _supervisor;
    private volatile ISharedHeadlessConnection? _activeConnection;
    private volatile bool _disposed;

    public HeadlessRuntimeState State => _state;
    public event Action? StateChanged;

    /// <summary>
    /// Raised before a watchdog hang-recovery restart proceeds — the owner
    /// can use it to finish an in-flight turn before the host is killed.
    /// Handler exceptions are swallowed.
    /// </summary>
    public event Action? AutoRestarted;
    public DateTime? LastAutoRestartAt => _lastAutoRestartAtBox is DateTime at ? at : null;
    public int HostPort => _lifecycle.Port;
    /// <summary>
    /// Ordinal comparison, so only the exact lowercase "beta" selects the beta channel. "Beta" does
    /// not.
    /// </summary>
    public bool IsBetaChannel => string.Equals(_settings.UpdateChannel, "beta", StringComparison.Ordinal);

    /// <summary>Process id of the spawned host, when the lifecycle manager knows it.</summary>
    public int? ProcessId => _lifecycle.ProcessId;
    public ISharedHeadlessConnection? ActiveConnection => _activeConnection;

    /// <summary>
    /// <paramref name="publishConnection"/> receives the bound control-plane
    /// connection whenever the active one changes (supervisor instance on
    /// connect/reconnect, null on stop/failure). The controller does not own
    /// the subscribers; publishing is the seam.
    /// </summary>
    public HeadlessRuntimeController(
        HeadlessLifecycleManager lifecycle,
        AppSettings settings,
        Action<string> onGiveUp,
        Action<ISharedHeadlessConnection?> publishConnection)
        : this(lifecycle, settings, onGiveUp, publishConnection,
            () => new HeadlessControlPlaneSupervisor(lifecycle, onGiveUp))
    {
        // Only this constructor builds a watchdog. The internal constructor leaves it null, so
        // every use goes through ?. and that path never hang-recovers. The predicate makes the
        // watchdog act only while the state says the control plane is serving.
        _watchdog = new HeadlessHealthWatchdog(
            lifecycle.Port,
            () => _state is HeadlessRuntimeState.Connected or HeadlessRuntimeState.Reconnecting,
            AutoRestartAsync,
            onGiveUp,
            () => _activeConnection);
    }

    /// <summary>
    /// Takes a supervisor factory and builds no watchdog; every other field is set the same way as
    /// through the public constructor.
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

    /// <summary>
    /// Total response budget of the headless `session.list` in-flight probe;
    /// on timeout or failure the count is reported as unknown.
    /// </summary>
    internal TimeSpan InFlightProbeBudget { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Bring the control plane up, or do nothing when it is already healthy.</summary>
    public async Task EnsureStartedAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await EnsureStartedCoreAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            SetState(HeadlessRuntimeState.Stopped);
        }
        finally { _gate.Release(); }
    }

    public async Task RestartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await RestartCoreAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The headless host's own in-flight session count — the
    /// <c>session.list</c> projection (<c>data.sessions[].inFlight</c>),
    /// read over the loopback control plane.
    /// </summary>
    /// <returns>
    /// null = UNKNOWN (not connected while not stopped, timeout, malformed,
    /// or any failure).
    /// </returns>
    public async Task<int?> CountInFlightAsync()
    {
        // Reads the volatile field once, so a concurrent stop that clears it cannot null the
        // reference between the check and the send.
        var c = _activeConnection;
        if (c is null || !c.IsConnected)
        {
            // With no connection, a stopped runtime has no active sessions;
            // any other state leaves the count unknown.
            return _state == HeadlessRuntimeState.Stopped ? 0 : null;
        }
        try
        {
            // When the budget elapses, the send is cancelled. That surfaces as an exception and is
            // reported as null, not 0.
            using var cts = new CancellationTokenSource(InFlightProbeBudget);
            var response = await c.SendCommandAsync("session.list", null, cts.Token)
                .ConfigureAwait(false);
            if (response.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("sessions", out var sessions)
                && sessions.ValueKind == JsonValueKind.Array)
            {
                var count = 0;
                // An entry with no inFlight property, or any value other than JSON true, counts as
                // idle. An empty sessions array yields a known 0.
                foreach (var s in sessions.EnumerateArray())
                    if (s.TryGetProperty("inFlight", out var f)
                        && f.ValueKind == JsonValueKind.True)
                        count++;
                return count;
            }
            return null; // shape the host doesn't serve — unknown
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_CONTROLLER", $"CountInFlightAsync failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Asks the host whether it is idle (<c>chat.isHostIdle</c>). Not connected,
    /// timeout or any failure counts as not idle.
    /// </summary>
    public async Task<bool> IsHostIdleAsync()
    {
        var c = _activeConnection;
        if (c is null || !c.IsConnected)
            return false;
        try
        {
            // A fixed 5-second budget, independent of InFlightProbeBudget.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var response = await c.SendCommandAsync("chat.isHostIdle", null, cts.Token)
                .ConfigureAwait(false);
            return response.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("idle", out var idle)
                && idle.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_CONTROLLER", $"IsHostIdleAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Respawn under the current appsettings (e.g. after an account switch).
    /// Unlike <see cref="RestartAsync"/>, which kills only the spawned host,
    /// this force-stops every running host machine-wide before respawning.
    /// </summary>
    public async Task RebindRestartAsync()
    {
        // The probe runs before the gate is taken, so the count can be stale by the time the stop
        // begins. It only decides what gets logged and never blocks the restart.
        var inFlight = await CountInFlightAsync().ConfigureAwait(false);
        // A known zero is the quiet case; a positive or unknown count is
        // logged before the force-stop proceeds without confirmation.
        if (inFlight is { } n and > 0)
            DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                $"RebindRestart interrupting {n} in-flight session(s) without confirm " +
                "(account switch / fresh sign-in is an explicit user act — decision #3 divergence).");
        else if (inFlight is null)
            DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                "RebindRestart proceeding without confirm; in-flight count UNKNOWN (probe did not answer) — decision #3 divergence.");
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            SetState(HeadlessRuntimeState.Stopped);
            // Runs after the spawned host is stopped, to catch hosts this instance did not spawn.
            // Every host is killed, not just this controller's.
            var killed = await _lifecycle.ForceStopAllHostsAsync().ConfigureAwait(false);
            if (killed > 0)
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    $"RebindRestart force-stopped {killed} running host(s) machine-wide before respawning under the new profile.");
            await EnsureStartedCoreAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The binary-swap verb: run <paramref name="swapBinary"/> and revive the
    /// control plane. Idleness is re-checked inside the gate, so a host that
    /// is mid-turn defers instead of being killed.
    /// </summary>
    public async Task<SwapOutcome> SwapRestartAsync(Func<Task<bool>> swapBinary)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-check idleness inside the gate — the caller's pre-swap idle
            // read is only advisory; authority lives here.
            if (_activeConnection is { IsConnected: true } && !await IsHostIdleAsync().ConfigureAwait(false))
            {
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    "SwapRestart deferred — host is mid-turn (confirmed inside the gate); " +
                    "staged binary left in place.");
                return SwapOutcome.Deferred;
            }
            await StopCoreAsync().ConfigureAwait(false);
            SetState(HeadlessRuntimeState.Stopped);
            var killed = await _lifecycle.ForceStopAllHostsAsync().ConfigureAwait(false);
            if (killed > 0)
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    $"SwapRestart force-stopped {killed} running host(s) machine-wide to release the headless binary before the OTA swap.");
            // The binary is released before the swap callback runs.
            var swapped = false;
            // An exception from the callback counts as a failed swap. The host is still relaunched
            // below.
            try { swapped = await swapBinary().ConfigureAwait(false); }
            catch (Exception ex) { DiagnosticLogger.Log("HEADLESS_CONTROLLER", $"SwapRestart swap callback threw: {ex.Message}"); }
            // Relaunches whether or not the swap succeeded, so a failed swap never leaves the
            // control plane down.
            await EnsureStartedCoreAsync().ConfigureAwait(false);
            if (!swapped)
            {
                DiagnosticLogger.Log("HEADLESS_CONTROLLER", "SwapRestart swap failed — relaunched the old host.");
                return SwapOutcome.Failed;
            }
            // Log whether the relaunched host reconnected.
            if (_state != HeadlessRuntimeState.Connected)
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    $"SwapRestart applied the staged binary but the new host did not reconnect (state={_state}); " +
                    "bytes are updated, control plane is in-process fallback until the next bring-up.");
            else
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    "SwapRestart applied the staged binary and relaunched the host.");
            // Applied means the bytes were swapped. It is returned even when the relaunched host
            // did not reach Connected.
            return SwapOutcome.Applied;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Callers must already hold the gate. Only the host this manager spawned is killed, unlike the
    /// machine-wide stop in the rebind and swap paths.
    /// </summary>
    private async Task RestartCoreAsync()
    {
        await StopCoreAsync().ConfigureAwait(false);
        SetState(HeadlessRuntimeState.Stopped);
        await _lifecycle.KillSpawnedHostAsync().ConfigureAwait(false);
        await EnsureStartedCoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Watchdog hang-recovery restart. Skips unless the state says the control plane is actually serving
    /// (Connected or Reconnecting), so a user Stop/teardown that won the gate first is not undone.
    /// </summary>
    internal async Task AutoRestartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_state is not (HeadlessRuntimeState.Connected or HeadlessRuntimeState.Reconnecting))
            {
                DiagnosticLogger.Log("HEADLESS_CONTROLLER",
                    $"Auto-restart skipped — state is {_state} (a user Stop/teardown won the gate first).");
                return;
            }
            // Stamped before the restart, so the time is recorded even if the restart fails.
            _lastAutoRestartAtBox = DateTime.Now;
            // Notify the owner before the restart; handler failures are swallowed.
            try { AutoRestarted?.Invoke(); } catch { }
            DiagnosticLogger.Log("HEADLESS_CONTROLLER", "Auto-restart (watchdog hang recovery) — restarting host.");
            await RestartCoreAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Callers must hold the gate. After dispose this is a no-op, leaving whatever state was last
    /// set.
    /// </summary>
    private async Task EnsureStartedCoreAsync()
    {
        if (_disposed) return;
        var existing = _supervisor;
        if (existing is not null)
        {
            // Failed is the give-up state: re-ensuring gets a fresh attempt,
            // otherwise an already-serving supervisor short-circuits.
            if (_state != HeadlessRuntimeState.Failed) return;
            // The failed supervisor is detached from the fields before disposal, so events it
            // raises while disposing fail the ReferenceEquals filter.
            _supervisor = null;
            _activeConnection = null;
            await DisposeQuietlyAsync(existing).ConfigureAwait(false);
        }

        SetState(HeadlessRuntimeState.Starting);
        DiagnosticLogger.Log("HEADLESS_CONTROLLER", $"EnsureStarted: bringing up headless control plane (channel={_settings.UpdateChannel}).");

        var supervisor = _supervisorFactory();
        bool ok;
        try { ok = await supervisor.StartAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            ok = false;
            DiagnosticLogger.Log("HEADLESS_CONTROLLER", $"EnsureStarted StartAsync threw: {ex.Message}");
        }

        // A failed start disposes the new supervisor and never starts the watchdog. The next
        // EnsureStarted retries from Failed.
        if (!ok)
        {
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
            SetState(HeadlessRuntimeState.Failed);
            return;
        }

        // Wire the lifecycle callbacks BEFORE publishing, so the connection the
        // owner wakes on is already driven by an observing supervisor.
        supervisor.OnDisconnected += ex => OnSupervisorDisconnected(supervisor, ex);
        supervisor.OnReconnected += () => OnSupervisorReconnected(supervisor);
        supervisor.OnGaveUp += () => OnSupervisorGaveUp(supervisor);

        bool adopted;
        // Pairs with the lock in DisposeAsync. If dispose ran during StartAsync, the new
        // supervisor is not stored and is disposed here, so it cannot outlive the controller.
        lock (_disposeLock)
        {
            adopted = !_disposed;
            if (adopted)
            {
                _supervisor = supervisor;
                _activeConnection = supervisor;
            }
        }

        if (!adopted)
        {
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
            return;
        }

        // Published before the state becomes Connected, so StateChanged observers already find the
        // connection.
        _publishConnection(supervisor);
        SetState(HeadlessRuntimeState.Connected);
        _watchdog?.Start();
        DiagnosticLogger.Log("HEADLESS_CONTROLLER", "EnsureStarted: connected — new sessions route over the shared loopback host.");
    }

    private async Task StopCoreAsync()
    {
        // Stopped first so it does not probe a connection being torn down. This method never sets
        // the state; every caller sets Stopped afterwards.
        _watchdog?.Stop();
        var supervisor = _supervisor;
        _supervisor = null;
        _activeConnection = null;
        // Subscribers are told to drop the connection before it is disposed.
        _publishConnection(null);
        if (supervisor is not null)
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
    }

    // Supervisor lifecycle events may arrive while the gate is held — never
    // await the gate here. Events of a superseded supervisor are ignored.
    private void OnSupervisorDisconnected(HeadlessControlPlaneSupervisor source, Exception ex)
    {
        // StopCoreAsync clears _supervisor before disposing, so a disconnect raised by that
        // dispose is filtered out here. It does not flip the state to Reconnecting.
        if (!ReferenceEquals(source, _supervisor)) return; // a superseded generation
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
    /// Redeem an enrollment code through the lifecycle manager. Does not take
    /// the gate.
    /// </summary>
    public Task<(bool Ok, string Message)> RunEnrollCodeAsync(string code, CancellationToken ct)
        => _lifecycle.RunEnrollCodeAsync(code, ct);

    /// <summary>
    /// Setting the current state again raises nothing. The event fires outside the lock and may
    /// arrive on any thread, since callers resume with ConfigureAwait(false).
    /// </summary>
    private void SetState(HeadlessRuntimeState next)
    {
        lock (_stateLock)
        {
            if (_state == next) return;
            _state = next;
        }
        try { StateChanged?.Invoke(); } catch { }
    }

    private static async Task DisposeQuietlyAsync(HeadlessControlPlaneSupervisor supervisor)
    {
        try { await supervisor.DisposeAsync().ConfigureAwait(false); }
        catch { }
    }

    public ValueTask DisposeAsync() => DisposeAsync(false);

    /// <summary>
    /// Dispose the runtime: stop the watchdog and the supervisor, then dispose
    /// the lifecycle manager, passing <paramref name="keepAlive"/> through.
    /// </summary>
    public async ValueTask DisposeAsync(bool keepAlive)
    {
        HeadlessControlPlaneSupervisor? supervisor;
        // Only the first call proceeds. Setting _disposed under _disposeLock makes
        // EnsureStartedCoreAsync's adopt check see it. The gate is not taken, so dispose can
        // overlap a running verb.
        lock (_disposeLock)
        {
            if (_disposed) return;
            _disposed = true;
            supervisor = _supervisor;
            _supervisor = null;
            _activeConnection = null;
        }

        _watchdog?.Dispose();
        if (supervisor is not null)
            await DisposeQuietlyAsync(supervisor).ConfigureAwait(false);
        // The lifecycle manager is disposed last, after the supervisor that uses it.
        _lifecycle.Dispose(keepAlive);
    }
}
