/*
 * Drives the admin panel for a headless host runtime. A 5-second DispatcherTimer and the
 * controller's StateChanged and AutoRestarted events both feed the bound labels. The events are
 * marshalled through RunOnUI, while RefreshAsync re-reads state and then, over the active
 * connection, queries session.list, machine.describe and the health probe, each with its own
 * timeout and catch. Start, Restart and Stop go to the controller, the latter two after an
 * in-flight confirmation. Connect and add-machine go to MachineEnrollmentService and share the
 * IsConnecting flag, so only one runs at a time. StartAutoRefreshAsync begins polling, and Dispose
 * stops the timer, detaches the handlers and clears any pairing code.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.Core.Services;
using System.Net.Http;
using System.Text.Json;

namespace QuaraLia.ViewModels;

    public sealed class HeadlessAdminViewModel : ViewModelBase, IDisposable
    {
        private readonly HeadlessRuntimeController _controller;
        private readonly MachineEnrollmentService _enrollment;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        /// <summary>
        /// Handlers are held in fields so Dispose can unsubscribe the same delegate instances that
        /// were subscribed.
        /// </summary>
        private readonly Action _stateChangedHandler;
        private readonly Action _autoRestartedHandler;
        private bool _disposed;
        /// <summary>
        /// Set for the length of one refresh so timer ticks and button-triggered refreshes never
        /// overlap.
        /// </summary>
        private bool _refreshing;

        private string _connectionState = "";
        private string _processState = "";
        private string _processId = "";
        private bool _showStop;
        private string _versionText = "—";
        private string _healthText = "—";
        private string _statusLine = "";
        // "Connect this machine" banner state.
        private bool _isConnecting;
        private string _connectStatus = "";
        // "Add machine" minted-code generator state.
        private bool _hasPairingCode;
        private string _pairingCode = "";
        private string _addMachineStatus = "";

        public HeadlessAdminViewModel(HeadlessRuntimeController controller,
            CloudAuthService? auth = null, Func<bool>? isAuthenticated = null,
            Func<CancellationToken, Task<(bool Ok, string? Code, string? Reason)>>? mintPairingCode = null,
            MachineEnrollmentService? enrollment = null)
        {
            _controller = controller;
            // When no service is injected, one is built from the controller and the optional auth,
            // sign-in check and code-minting delegate.
            _enrollment = enrollment ?? new MachineEnrollmentService(controller, auth, isAuthenticated, null, null, mintPairingCode);
            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            // Start and Restart are enabled only on the beta channel; Stop is enabled only while
            // ShowStop reports a running state.
            StartCommand = new AsyncRelayCommand(StartAsync, () => IsBeta);
            RestartCommand = new AsyncRelayCommand(RestartAsync, () => IsBeta);
            StopCommand = new AsyncRelayCommand(StopAsync, () => ShowStop);
            // Connect and Add machine share IsConnecting, so either one in flight disables both.
            ConnectMachineCommand = new AsyncRelayCommand(ConnectMachineAsync, () => !IsConnecting);
            AddMachineCommand = new AsyncRelayCommand(AddMachineAsync, () => !IsConnecting);
            CopyCodeCommand = new RelayCommand(CopyCode);

            _stateChangedHandler = () => RunOnUI(UpdateStateLabels);
            _autoRestartedHandler = () => RunOnUI(() =>
            {
                // Falls back to the current local time when the controller has no recorded restart
                // time.
                var at = _controller.LastAutoRestartAt ?? DateTime.Now;
                StatusLine = $"Auto-restarted after hang at {at:HH:mm:ss}";
            });

            _controller.StateChanged += _stateChangedHandler;
            _controller.AutoRestarted += _autoRestartedHandler;

            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // Exceptions from a tick are logged rather than left to escape the async event
            // handler.
            _refreshTimer.Tick += async (_, __) =>
            {
                try { await RefreshAsync(); }
                catch (Exception ex) { DiagnosticLogger.Log("HEADLESS_ADMIN", ex.Message); }
            };

            // Fills the labels immediately so the panel shows the controller state before the
            // first refresh.
            UpdateStateLabels();
        }

        public async Task StartAutoRefreshAsync()
        {
            // The timer only starts here; constructing the view-model alone does no polling, and
            // the first refresh runs at once rather than after 5 seconds.
            _refreshTimer.Start();
            await RefreshAsync();
        }

        public ObservableCollection<HeadlessSessionRow> Sessions { get; } = new();

        public ICommand RefreshCommand { get; }
        public ICommand StartCommand { get; }
        public ICommand RestartCommand { get; }
        public ICommand StopCommand { get; }
        /// <summary>Runs the exclusive enroll+reconnect operation for this machine and reports the
        /// result in <see cref="ConnectStatus"/>.</summary>
        public ICommand ConnectMachineCommand { get; }
        /// <summary>Mints a single-use pairing code from THIS (connected) machine's cloud session and
        /// shows it with a Copy button, so a second machine can redeem it.</summary>
        public ICommand AddMachineCommand { get; }
        public ICommand CopyCodeCommand { get; }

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

        /// <summary>
        /// Read from the controller on each access, not cached.
        /// </summary>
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

        /// <summary>Result line of the last "Connect this machine" run — empty until first use.</summary>
        public string ConnectStatus
        {
            get => _connectStatus;
            private set => SetProperty(ref _connectStatus, value);
        }

        /// <summary>True while a connect or add-machine operation is in flight; disables both buttons.</summary>
        public bool IsConnecting
        {
            get => _isConnecting;
            private set
            {
                // Commands whose CanExecute reads IsConnecting are re-queried through WPF's
                // CommandManager whenever it changes.
                if (SetProperty(ref _isConnecting, value))
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>The minted pairing code, shown exactly once; empty until "Add machine" mints one.</summary>
        public string PairingCode
        {
            get => _pairingCode;
            private set => SetProperty(ref _pairingCode, value);
        }

        /// <summary>True once a code has been minted — drives the code strip visibility and clears on Dispose.</summary>
        public bool HasPairingCode
        {
            get => _hasPairingCode;
            private set => SetProperty(ref _hasPairingCode, value);
        }

        /// <summary>Result line of the last "Add machine" generation — empty until first use.</summary>
        public string AddMachineStatus
        {
            get => _addMachineStatus;
            private set => SetProperty(ref _addMachineStatus, value);
        }

        private void UpdateStateLabels()
        {
            var state = _controller.State;
            // Any state not listed, including Stopped, shows as "Stopped"; Failed gets its own
            // label but still counts as not running below.
            ConnectionState = state switch
            {
                HeadlessRuntimeState.Connected => "Connected",
                HeadlessRuntimeState.Reconnecting => "Reconnecting",
                HeadlessRuntimeState.Starting => "Starting",
                HeadlessRuntimeState.Failed => "Failed",
                _ => "Stopped"
            };

            var show = state is HeadlessRuntimeState.Connected or HeadlessRuntimeState.Starting
                or HeadlessRuntimeState.Reconnecting;
            ShowStop = show;
            ProcessState = show ? "Running" : "Not running";
            // A null process id shows the reused/not-owned placeholder.
            ProcessId = _controller.ProcessId?.ToString() ?? "— (reused / not owned)";

            // When not running, version, health and sessions are reset so values from a previous
            // run are not left on screen.
            if (!show)
            {
                VersionText = "—";
                HealthText = "—";
                Sessions.Clear();
            }

            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        internal async Task RefreshAsync()
        {
            // Returns at once if a refresh is already running; the skipped call does not wait for
            // that one to finish.
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                await RefreshCoreAsync();
            }
            finally
            {
                _refreshing = false;
            }
        }

        private async Task RefreshCoreAsync()
        {
            // Labels are updated first so they are current even when the connection checks below
            // stop early.
            UpdateStateLabels();

            var connection = _controller.ActiveConnection;
            // Without a connected connection the session table is emptied, and the version and
            // health queries are skipped.
            if (connection is null || !connection.IsConnected)
            {
                RunOnUI(() => Sessions.Clear());
                return;
            }

            try
            {
                using var sessionsCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // ConfigureAwait(false) lets the rest continue off the UI thread, which is why
                // every later property change goes through RunOnUI.
                var sessionsResult = await connection
                    .SendCommandAsync("session.list", null, ct: sessionsCts.Token)
                    .ConfigureAwait(false);
                // Parsed before marshalling so only the finished list is handed to the UI thread.
                var rows = ParseSessions(sessionsResult);
                RunOnUI(() =>
                {
                    Sessions.Clear();
                    foreach (var row in rows)
                        Sessions.Add(row);
                });
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HEADLESS_ADMIN", $"session.list refresh failed: {ex.Message}");
            }

            // Each query has its own try, so a failed session list does not stop the version or
            // health checks.
            try
            {
                using var describeCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var describeResult = await connection
                    .SendCommandAsync("machine.describe", null, ct: describeCts.Token)
                    .ConfigureAwait(false);
                var version = ParseVersion(describeResult);
                // A missing or non-string version shows as "unknown".
                RunOnUI(() => VersionText = version ?? "unknown");
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HEADLESS_ADMIN", $"machine.describe refresh failed: {ex.Message}");
            }

            try
            {
                // Gives the probe one second more than its own ProbeTimeout.
                using var healthCts = new CancellationTokenSource(
                    HeadlessHealthWatchdog.ProbeTimeout + TimeSpan.FromSeconds(1));
                var health = await HeadlessHealthWatchdog.DefaultProbeAsync(
                    _controller.HostPort, healthCts.Token).ConfigureAwait(false);
                // Any result other than Healthy or Timeout is shown as refused.
                RunOnUI(() => HealthText = health switch
                {
                    HeadlessHealthProbeResult.Healthy => "Healthy",
                    HeadlessHealthProbeResult.Timeout => "Not responding (timeout)",
                    _ => "Not running (refused)"
                });
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HEADLESS_ADMIN", $"/health probe failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Expects {"data":{"sessions":[...]}}; any other shape gives an empty list. Example:
        /// {"sessionId":"a","inFlight":true} with no workingDirectory becomes the row ("a", "—",
        /// true); only a JSON true counts as in flight, so the string "true" reads as idle.
        /// </summary>
        private static List<HeadlessSessionRow> ParseSessions(JsonElement result)
        {
            var rows = new List<HeadlessSessionRow>();
            if (result.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("sessions", out var sessions)
                && sessions.ValueKind == JsonValueKind.Array)
            {
                foreach (var session in sessions.EnumerateArray())
                {
                    var sessionId = session.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String
                        ? sid.GetString() ?? "" : "";
                    var workingDir = session.TryGetProperty("workingDirectory", out var wd) && wd.ValueKind == JsonValueKind.String
                        ? wd.GetString() : null;
                    var inFlight = session.TryGetProperty("inFlight", out var infl) && infl.ValueKind == JsonValueKind.True;
                    rows.Add(new HeadlessSessionRow(sessionId, string.IsNullOrEmpty(workingDir) ? "—" : workingDir!, inFlight));
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns data.headlessVersion only when it is a JSON string, otherwise null.
        /// </summary>
        private static string? ParseVersion(JsonElement result)
        {
            if (result.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("headlessVersion", out var version)
                && version.ValueKind == JsonValueKind.String)
            {
                return version.GetString();
            }

            return null;
        }

        internal async Task StartAsync()
        {
            // Off the beta channel this does nothing, matching the command's CanExecute for direct
            // callers.
            if (!IsBeta)
                return;
            await _controller.EnsureStartedAsync();
            await RefreshAsync();
        }

        internal async Task RestartAsync()
        {
            if (!IsBeta)
                return;
            // A declined confirmation returns before the controller is touched.
            if (!await ConfirmInFlightAsync("restart"))
                return;
            await _controller.RestartAsync();
            await RefreshAsync();
        }

        private async Task StopAsync()
        {
            // Stop has no beta check here; it is gated only by ShowStop on the command and by the
            // in-flight confirmation.
            if (!await ConfirmInFlightAsync("stop"))
                return;
            await _controller.StopAsync();
            await RefreshAsync();
        }

        /// <summary>
        /// The "I just enrolled this machine in the cloud but the page still says Offline" button.
        /// Runs the exclusive enroll+reconnect operation and reports a user-readable result —
        /// "already connected" when there was nothing to do. Failures are contained in the
        /// bound status text.
        /// </summary>
        internal async Task ConnectMachineAsync()
        {
            if (IsConnecting) return;
            IsConnecting = true;
            ConnectStatus = "Connecting this machine…";
            try
            {
                // Bounds the enroll+reconnect to 60 seconds through the token passed to the
                // service; any exception it throws ends in the catch below as a failure message.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var result = await _enrollment.EnsureEnrolledExclusiveAsync(cts.Token);
                // Null means another caller holds the exclusive enroll+reconnect path.
                if (result is null)
                {
                    // A concurrent operation owns the exclusive enroll+reconnect path — show
                    // in-progress state instead of a second button-click result.
                    ConnectStatus = "Connecting already in progress…";
                    await RefreshAsync();
                    return;
                }
                // Any outcome other than the three named ones is reported as a failure with its
                // detail, or "unknown error" when there is none.
                ConnectStatus = result.Value.Outcome switch
                {
                    MachineEnrollmentOutcome.NotAuthenticated => "Sign in to the cloud first",
                    MachineEnrollmentOutcome.AlreadyEnrolled => "This machine is already connected.",
                    MachineEnrollmentOutcome.Enrolled =>
                        "This machine is now connected — reachable via relay.example. Restart the host so the relay link picks up the new profile.",
                    _ => "Connection failed: " + (result.Value.Detail ?? "unknown error")
                };
                // Refresh right away rather than waiting for the next 5s tick.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                ConnectStatus = "Connection failed: " + ex.Message;
            }
            finally
            {
                IsConnecting = false;
            }
        }

        /// <summary>
        /// The "Add machine" button: mints a single-use cloud pairing code from this machine's own
        /// connected session and shows it with a Copy button, so another machine can redeem it.
        /// Failures are contained in the bound status text (<c>Sign in to the cloud first</c> /
        /// <c>Could not create a code: …</c>), never raised to a command-dispatch handler.
        /// </summary>
        internal async Task AddMachineAsync()
        {
            if (IsConnecting) return;
            IsConnecting = true;
            AddMachineStatus = "Creating a pairing code…";
            // The previous code is cleared before minting, so a failed or busy attempt never
            // leaves an old code on screen.
            HasPairingCode = false;
            PairingCode = "";
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var (ok, code, reason, busy) = await _enrollment.MintForAnotherMachineAsync(cts.Token);
                // busy means another enrollment holds the service; no code is shown.
                if (busy)
                {
                    AddMachineStatus = "Another enrollment is in progress — try again.";
                    return;
                }
                if (!ok || string.IsNullOrWhiteSpace(code))
                {
                    // The sign-in reason is shown as it is, without the "Could not create a code"
                    // prefix; any other reason, or null, gets the prefix.
                    AddMachineStatus = reason == "Sign in to the cloud first"
                        ? "Sign in to the cloud first"
                        : "Could not create a code: " + (reason ?? "unknown error");
                    return;
                }
                PairingCode = code!;
                HasPairingCode = true;
                AddMachineStatus = "Single-use code — redeem it on the other machine within a few minutes before it expires.";
            }
            catch (Exception ex)
            {
                AddMachineStatus = "Could not create a code: " + ex.Message;
            }
            finally
            {
                IsConnecting = false;
            }
        }

        private void CopyCode(object? _)
        {
            // There is nothing to copy before a code is minted or after Dispose.
            if (string.IsNullOrEmpty(PairingCode)) return;
            try
            {
                // Failures of the clipboard call are reported in the status line instead of being
                // raised.
                System.Windows.Clipboard.SetText(PairingCode);
                AddMachineStatus = "Code copied to clipboard.";
            }
            catch (Exception ex)
            {
                AddMachineStatus = "Could not copy the code: " + ex.Message;
            }
        }

        // Overridable confirmation for restart/stop when active sessions are mid-turn (R11).
        // Unit tests replace this; production uses a WPF MessageBox. Returns true to proceed.
        internal Func<string, string, bool> _confirmPrompt = DefaultConfirmPrompt;

        private static bool DefaultConfirmPrompt(string message, string title)
        {
            bool proceed = false;
            var app = System.Windows.Application.Current;
            // Without a running WPF application no dialog can be shown, so the action is declined.
            if (app is null) return false;
            // Dispatcher.Invoke runs the dialog on the application thread and blocks the caller
            // until it is answered; No is the default button.
            app.Dispatcher.Invoke(() =>
            {
                var result = System.Windows.MessageBox.Show(message, title,
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);
                proceed = result == System.Windows.MessageBoxResult.Yes;
            });
            return proceed;
        }

        /// <summary>
        /// Restart/Stop on a beta owned runtime can interrupt sessions mid-turn. When at
        /// least one session is in-flight, ask the user to confirm — or explicitly call
        /// this out when the active connection can't be inspected at all. No in-flight
        /// sessions (or nothing to confirm against) proceeds silently.
        /// </summary>
        internal async Task<bool> ConfirmInFlightAsync(string verb)
        {
            // The controller returns a count, or null when it cannot inspect the connection.
            // Example: 2 with "restart" gives "2 active session(s) will be interrupted by this
            // restart. Continue?", while 0 proceeds without a prompt.
            var inFlight = await _controller.CountInFlightAsync();
            string message;
            if (inFlight is 0) return true;
            if (inFlight is null)
            {
                message = $"Could not confirm whether any session is mid-turn. Continue with this {verb} anyway?";
            }
            else
            {
                message = $"{inFlight} active session(s) will be interrupted by this {verb}. Continue?";
            }
            return _confirmPrompt(message, "Headless Host");
        }

        public void Dispose()
        {
            // Calls after the first do nothing.
            if (_disposed)
                return;
            _disposed = true;
            _refreshTimer.Stop();
            // Detaching the handlers stops the controller from calling into this disposed
            // view-model.
            _controller.StateChanged -= _stateChangedHandler;
            _controller.AutoRestarted -= _autoRestartedHandler;
            // The minted code is single-use secret material — clear it from the old window's state.
            PairingCode = "";
            HasPairingCode = false;
        }
    }

    public sealed class HeadlessSessionRow
    {
        public HeadlessSessionRow(string sessionId, string workingDirectory, bool inFlight)
        {
            SessionId = sessionId;
            WorkingDirectory = workingDirectory;
            InFlight = inFlight;
        }

        public string SessionId { get; }
        public string WorkingDirectory { get; }
        public bool InFlight { get; }
        /// <summary>
        /// Display text for the InFlight flag.
        /// </summary>
        public string InFlightText => InFlight ? "In-flight" : "Idle";
    }
