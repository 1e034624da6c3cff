/*
 * Backs an admin tab for a shared headless host. The view model turns the controller's state into
 * display strings and polls the live connection every five seconds for a session list, a version
 * string and a health probe. It also drives start, restart, stop and machine-enrollment actions
 * through commands. Controller events and the timer feed the same label update, and a flag stops
 * refreshes from overlapping. Restart and stop ask the user first when sessions are in flight, and
 * Dispose stops the timer and detaches the controller handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using QuaraLia.Core.Abstractions;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.ViewModels;

namespace QuaraLia.ViewModels;

/// <summary>One row of the Sessions list — an externally-driven session currently registered
/// with the shared headless host.</summary>
public sealed class HeadlessSessionRow
{
    /// <summary>
    /// Holds a snapshot only; a session's changed state appears when the next refresh rebuilds the
    /// whole Sessions list with new rows.
    /// </summary>
    public HeadlessSessionRow(string sessionId, string workingDirectory, bool inFlight)
    {
        SessionId = sessionId;
        WorkingDirectory = workingDirectory;
        InFlight = inFlight;
    }

    public string SessionId { get; }
    public string WorkingDirectory { get; }

    /// <summary>True while that session is processing a prompt.</summary>
    public bool InFlight { get; }
    public string InFlightText => InFlight ? "In-flight" : "Idle";
}

/// <summary>ViewModel backing the "Headless Host" tab — the operational surface for the
/// shared headless relay/host (started, stopped, restarted via
/// <see cref="HeadlessRuntimeController"/>).</summary>
public sealed class HeadlessAdminViewModel : ViewModelBase, IDisposable
{
    private readonly HeadlessRuntimeController _controller;
    private readonly MachineEnrollmentService _enrollment;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Kept as fields so Dispose can unsubscribe the exact delegate instances that were added; a
    /// fresh lambda would not match, and the handler would stay attached.
    /// </summary>
    private readonly Action _stateChangedHandler;
    private readonly Action _autoRestartedHandler;
    private bool _disposed;
    /// <summary>
    /// Set for the duration of a refresh so that a timer tick or command arriving mid-refresh
    /// returns at once instead of issuing a second round of host commands.
    /// </summary>
    private bool _refreshing;

    public ObservableCollection<HeadlessSessionRow> Sessions { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ConnectMachineCommand { get; }

    private string _connectionState = "";
    private string _processState = "";
    private string _processId = "";
    private string _versionText = "—";
    private string _healthText = "—";
    private string _statusLine = "";
    private string _connectStatus = "";
    private bool _showStop;
    private bool _isConnecting;

    public HeadlessAdminViewModel(
        HeadlessRuntimeController controller,
        QuaraLia.Core.Services.CloudAuthService? auth = null,
        Func<bool>? isAuthenticated = null,
        Func<System.Threading.CancellationToken, Task<(bool ok, string code, string error)>>? mintPairingCode = null,
        MachineEnrollmentService? enrollment = null)
    {
        _controller = controller;
        // Production passes nothing and gets the default enrollment service.
        _enrollment = enrollment ??
            new MachineEnrollmentService(controller, auth, isAuthenticated, mintPairingCode: mintPairingCode);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Start and restart can execute only on the beta channel, stop only while the host is
        // running, and connect only while no enrollment is running.
        StartCommand = new AsyncRelayCommand(StartAsync, () => IsBeta);
        RestartCommand = new AsyncRelayCommand(RestartAsync, () => IsBeta);
        StopCommand = new AsyncRelayCommand(StopAsync, () => ShowStop);
        ConnectMachineCommand = new AsyncRelayCommand(ConnectMachineAsync, () => !IsConnecting);

        _stateChangedHandler = () => RunOnUI(UpdateStateLabels);
        _autoRestartedHandler = () => RunOnUI(() =>
        {
            // Falls back to the local clock when the controller has no recorded auto-restart time,
            // so the status line always shows a time.
            var when = _controller.LastAutoRestartAt ?? DateTime.Now;
            StatusLine = $"Auto-restarted after hang at {when:HH:mm:ss}";
        });
        _controller.StateChanged += _stateChangedHandler;
        _controller.AutoRestarted += _autoRestartedHandler;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The async tick handler returns void, so an exception it let escape would surface on the
        // dispatcher; it is logged here instead.
        _refreshTimer.Tick += async (_, _) =>
        {
            try { await RefreshAsync(); }
            catch (Exception ex) { DiagnosticLogger.Log("HEADLESS_ADMIN", ex.Message); }
        };

        UpdateStateLabels();
    }

    /// <summary>Starts the tab's 5s auto-refresh and refreshes once right away.</summary>
    public async Task StartAutoRefreshAsync()
    {
        // The timer starts before the first refresh; a tick that lands while that refresh is still
        // awaiting becomes a no-op through the _refreshing flag.
        _refreshTimer.Start();
        await RefreshAsync();
    }

    // --- properties ----------------------------------------------------------------------

    public string ConnectionState
    {
        get => _connectionState;
        private set => SetProperty(ref _connectionState, value);
    }

    public string ProcessState
    {
        get => _processState;
        private set => SetProperty(ref _processState, value);
    }

    public string ProcessId
    {
        get => _processId;
        private set => SetProperty(ref _processId, value);
    }

    public bool IsBeta => _controller.IsBetaChannel;

    public bool ShowStop
    {
        get => _showStop;
        private set => SetProperty(ref _showStop, value);
    }

    public string VersionText
    {
        get => _versionText;
        private set => SetProperty(ref _versionText, value);
    }

    public string HealthText
    {
        get => _healthText;
        private set => SetProperty(ref _healthText, value);
    }

    public string StatusLine
    {
        get => _statusLine;
        private set => SetProperty(ref _statusLine, value);
    }

    public string ConnectStatus
    {
        get => _connectStatus;
        private set => SetProperty(ref _connectStatus, value);
    }

    /// <summary>True while a "Connect this machine" enrollment attempt is in flight. Disables
    /// <see cref="ConnectMachineCommand"/> to de-duplicate clicks and gate the UI
    /// "Connecting…" state.</summary>
    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            // Requery is forced only when the value actually changes, which re-evaluates the
            // !IsConnecting predicate so the connect button disables and re-enables.
            if (SetProperty(ref _isConnecting, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    // --- actions -------------------------------------------------------------------------

    private void UpdateStateLabels()
    {
        var state = _controller.State;
        ConnectionState = state switch
        {
            HeadlessRuntimeState.Connected => "Connected",
            HeadlessRuntimeState.Reconnecting => "Reconnecting",
            HeadlessRuntimeState.Starting => "Starting",
            HeadlessRuntimeState.Failed => "Failed",
            _ => "Stopped",
        };
        // Starting, Connected and Reconnecting count as running. Reconnecting, for example, shows
        // Stop and the text Running, while Failed or Stopped hides Stop.
        var running = state is HeadlessRuntimeState.Starting or HeadlessRuntimeState.Connected
            or HeadlessRuntimeState.Reconnecting;
        ShowStop = running;
        ProcessState = running ? "Running" : "Not running";
        // A null process id is shown as a dash with a reason instead of a number.
        ProcessId = _controller.ProcessId is int pid ? pid.ToString() : "— (reused / not owned)";

        // When the host is down, the probe fields and session list are blanked rather than left at
        // their last values.
        if (!running)
        {
            VersionText = "—";
            HealthText = "—";
            Sessions.Clear();
        }

        CommandManager.InvalidateRequerySuggested();
    }

    private async Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try { await RefreshCoreAsync(); }
        finally { _refreshing = false; }
    }

    /// <summary>Sessions (session.list), version (machine.describe) and health (/health probe),
    /// each best-effort — a failing probe leaves its field at its last known value without
    /// blocking the others.</summary>
    private async Task RefreshCoreAsync()
    {
        // Labels are refreshed first so the tab reflects controller state even when no connection
        // is available for the probes below.
        UpdateStateLabels();

        var conn = _controller.ActiveConnection;
        // Without a live connection none of the three probes runs; only the session list is
        // cleared here.
        if (conn is null || !conn.IsConnected)
        {
            RunOnUI(() => Sessions.Clear());
            return;
        }

        try
        {
            // Each probe gets its own five-second token, so a slow session.list does not use up
            // the time of machine.describe.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var result = await conn.SendCommandAsync("session.list", cancellationToken: cts.Token).ConfigureAwait(false);
            // Parsing runs before RunOnUI; the finished list then replaces every row of the bound
            // collection at once.
            var rows = ParseSessions(result);
            RunOnUI(() =>
            {
                Sessions.Clear();
                foreach (var row in rows) Sessions.Add(row);
            });
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_ADMIN", "session.list refresh failed: " + ex.Message);
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var result = await conn.SendCommandAsync("machine.describe", cancellationToken: cts.Token).ConfigureAwait(false);
            var version = ParseVersion(result);
            // A reply without a version string shows unknown; a failed or timed-out call keeps the
            // previous text.
            RunOnUI(() => VersionText = version ?? "unknown");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_ADMIN", "machine.describe refresh failed: " + ex.Message);
        }

        try
        {
            // The outer timeout is one second longer than the probe's own timeout, so the probe
            // can normally report Timeout itself before this token cancels it.
            using var cts = new CancellationTokenSource(HeadlessHealthWatchdog.ProbeTimeout + TimeSpan.FromSeconds(1));
            var health = await HeadlessHealthWatchdog.DefaultProbeAsync(_controller.HostPort, cts.Token).ConfigureAwait(false);
            RunOnUI(() => HealthText = health switch
            {
                HeadlessHealthProbeResult.Healthy => "Healthy",
                HeadlessHealthProbeResult.Timeout => "Not responding (timeout)",
                _ => "Not running (refused)",
            });
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_ADMIN", "/health probe failed: " + ex.Message);
        }
    }

    private static System.Collections.Generic.List<HeadlessSessionRow> ParseSessions(JsonElement result)
    {
        var list = new System.Collections.Generic.List<HeadlessSessionRow>();
        // Expects data.sessions to be an array; any other shape yields an empty list, which then
        // clears the Sessions collection.
        if (result.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object &&
            data.TryGetProperty("sessions", out var sessions) && sessions.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in sessions.EnumerateArray())
            {
                // Missing or non-string fields fall back: sessionId to an empty string,
                // workingDirectory to a dash, and inFlight to false unless it is the JSON literal
                // true. A string "true", for example, counts as idle.
                var sessionId = item.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                    ? sid.GetString() ?? "" : "";
                var wd = item.TryGetProperty("workingDirectory", out var w) && w.ValueKind == JsonValueKind.String
                    ? w.GetString() : null;
                var inFlight = item.TryGetProperty("inFlight", out var f) && f.ValueKind == JsonValueKind.True;
                list.Add(new HeadlessSessionRow(sessionId, string.IsNullOrEmpty(wd) ? "—" : wd!, inFlight));
            }
        }

        return list;
    }

    /// <summary>
    /// Reads data.headlessVersion from the machine.describe reply and returns null for any other
    /// shape or type.
    /// </summary>
    private static string? ParseVersion(JsonElement result)
    {
        if (result.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object &&
            data.TryGetProperty("headlessVersion", out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString();

        return null;
    }

    private async Task StartAsync()
    {
        // Rechecked because the method can run without going through the command predicate; off
        // the beta channel nothing happens.
        if (!IsBeta) return;
        await _controller.EnsureStartedAsync();
        await RefreshAsync();
    }

    private async Task RestartAsync()
    {
        if (!IsBeta) return;
        // Confirmation comes before the restart, so a declined prompt leaves the host and its
        // sessions untouched.
        if (!await ConfirmInFlightAsync("restart")) return;
        await _controller.RestartAsync();
        await RefreshAsync();
    }

    private async Task StopAsync()
    {
        if (!await ConfirmInFlightAsync("stop")) return;
        await _controller.StopAsync();
        await RefreshAsync();
    }

    /// <summary>"Connect this machine": enrolls this machine with the cloud relay through the
    /// enrollment service and reports the outcome in <see cref="ConnectStatus"/>.</summary>
    internal async Task ConnectMachineAsync()
    {
        // The early return and the flag together drop repeated clicks while an attempt is running.
        if (IsConnecting) return;
        IsConnecting = true;
        ConnectStatus = "Connecting this machine…";
        try
        {
            // The whole enrollment attempt is given sixty seconds; if cancellation or any other
            // failure throws, the catch below reports its message.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var result = await _enrollment.EnsureEnrolledExclusiveAsync(cts.Token);
            // A null result means another enrollment holds the exclusive slot, so the tab reports
            // that and refreshes without treating it as a failure.
            if (result is null) { ConnectStatus = "Connecting already in progress…"; await RefreshAsync(); return; }
            // Any outcome other than the three named ones gets the failure text, with the
            // service's detail when it has one.
            ConnectStatus = result.Value.Outcome switch
            {
                MachineEnrollmentOutcome.NotAuthenticated => "Sign in to the cloud first",
                MachineEnrollmentOutcome.AlreadyEnrolled => "This machine is already connected.",
                MachineEnrollmentOutcome.Enrolled =>
                    "This machine is now connected — reachable via cloud.example. Restart the host so the relay link picks up the new profile.",
                _ => "Connection failed: " + (result.Value.Detail ?? "unknown error"),
            };
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ConnectStatus = "Connection failed: " + ex.Message;
        }
        finally
        {
            // Reset in finally so a failed or cancelled attempt still re-enables the command.
            IsConnecting = false;
        }
    }

    /// <summary>If clients are currently in flight, asks the user before interrupting them.
    /// Returns false if the user declines.</summary>
    private async Task<bool> ConfirmInFlightAsync(string verb)
    {
        var inFlight = await _controller.CountInFlightAsync();
        // A count of zero or less skips the prompt; with three in flight during a restart, the
        // message reads 3 active session(s) will be interrupted by this restart.
        if (inFlight <= 0) return true;

        var proceed = false;
        // The message box is shown through the application dispatcher, and the captured flag
        // carries the user's answer back out of the callback.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var result = MessageBox.Show(
                $"{inFlight} active session(s) will be interrupted by this {verb}. Continue?",
                "Headless Host", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            proceed = result == MessageBoxResult.Yes;
        });

        return proceed;
    }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (_disposed) return;
        _disposed = true;
        _refreshTimer.Stop();
        _controller.StateChanged -= _stateChangedHandler;
        _controller.AutoRestarted -= _autoRestartedHandler;
    }
}
