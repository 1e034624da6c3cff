/*
 * Builds and drives a WPF window that lists every machine the mesh client reports. It keeps one
 * MachineRow view-model per machine id in _rows, and each Refresh rebinds the list in pending,
 * online, then descriptor order. Refresh runs on load and whenever the mesh raises
 * MachinesChanged, queued onto the dispatcher. A 5-second DispatcherTimer, stopped while the
 * window is hidden, minimized or deactivated, fans out per-row probes: local reads for the own
 * machine, and relay commands such as machine.metrics, usage.get and node.account for online
 * peers. Network calls go through injectable delegates, most bound by default to
 * MeshClientService. Each async fetch is guarded by a per-machine in-flight set and writes back
 * only if its row is still in _rows. Closing the window stops polling, cancels open node login
 * sessions and then cancels the shared token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia;

/// <summary>
/// Primary-only "Profile Machines" — the machines enrolled for the paired
/// desktop profile: identity, online state, presence, and per-machine sign-in
/// and "Forget…" controls. Mesh unavailable / no-machines are inert states,
/// never an error — the window still renders.
/// </summary>
public partial class ProfileMachinesWindow : Window
{
    /// <summary>
    /// Source of the roster (Machines, Status, IsAvailable), the trusted self id and the local
    /// state root. It is also the default transport that the constructor binds every injectable
    /// send seam to.
    /// </summary>
    private readonly MeshClientService _mesh;
    /// <summary>
    /// One token for the window's lifetime, passed to every fetch and action. OnClosed cancels and
    /// disposes it, so work still running after close ends in the OperationCanceledException
    /// branches. Fetches leave rows untouched there, and actions clear their status text.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Live rows keyed by machine id, compared ordinally. The Apply*ToLiveRow helpers and the
    /// live-row checks test membership here. Once Refresh removes an id, a late reply for it is
    /// dropped instead of being written to a row no longer shown.
    /// </summary>
    private readonly Dictionary<string, MachineRow> _rows = new(StringComparer.Ordinal);

    /// <summary>
    /// Optional local services. Each null leaves the related own-machine feature inert: no usage
    /// snapshot shows NotAsked, no settings skips the root seed and the inventory, and
    /// SaveSelfProjectsRoot writes nothing unless both settings fields are set.
    /// </summary>
    private readonly UsageService? _usage;
    private readonly AppSettings? _settings;
    private readonly SettingsService? _settingsService;
    /// <summary>
    /// Built only when settings are supplied, with ttlMs 90_000 and maxProjects 200. It is rooted
    /// at the effective projects root, which is re-read through the lambda each time the inventory
    /// asks for it.
    /// </summary>
    private readonly MeshProjectInventory? _selfInventory;
    /// <summary>
    /// Parsed machine.describe replies per peer, added only by a successful, parsed reply.
    /// EnsureDescribe can therefore keep showing them while the machine is offline. RunUpdateAsync
    /// and OnSignInSucceeded remove an entry so that the next Refresh describes the machine again.
    /// </summary>
    private readonly Dictionary<string, MachineDescribeInfo> _describeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids with a describe request outstanding. HashSet.Add returning false makes a second request
    /// for the same id return at once, and the fetch's finally always removes the id.
    /// </summary>
    private readonly HashSet<string> _describeFetchInFlight = new(StringComparer.Ordinal);
    // A row's describe details (version/os/capabilities) arrive in two independent parts — the
    // identity frame and the git scan — each re-applying when its own fetch lands. Only apply when the
    // resolved pair actually changed, so a slow second round-trip can't re-create the row's collection
    // and yank off a scroll position the user already made.
    private readonly Dictionary<string, (MachineDescribeInfo Info, bool LastKnown)> _describeApplied =
        new(StringComparer.Ordinal);
    // Lazy per-row usage/metrics poll. Queried only while the window is Visible+foreground
    // by the shared timer below — never on minimize/hide. In-flight keys
    // guard against doubled requests if a rare overlap ever reaches the same machine.
    private readonly HashSet<string> _metricsFetchInFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by the peer usage fetch and the synchronous self-usage path; the latter adds and
    /// removes the id within one call.
    /// </summary>
    private readonly HashSet<string> _usageFetchInFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by node.account fetches and the own-machine account read, with the same
    /// add-then-release-in-finally pattern.
    /// </summary>
    private readonly HashSet<string> _accountFetchInFlight = new(StringComparer.Ordinal);
    // Last-known `node.dependencies` read per machine id — written only from a successful reply, so an
    // offline row can keep showing the last reading rather than faking a fresh probe.
    private readonly Dictionary<string, NodeDependencyView> _dependencyCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards node.dependencies requests per machine. A reading requested after a sign-in and one
    /// requested by Refresh cannot run concurrently for the same id.
    /// </summary>
    private readonly HashSet<string> _dependencyFetchInFlight = new(StringComparer.Ordinal);

    // Identity-retry cooldown in milliseconds (injectable for tests).
    internal int IdentityRetryCooldownMs { get; set; } = 30000;

    // Trusted basis only -- no roster-fallback identity (a plaintext
    // relay roster entry is copyable). Refresh() re-reads it after the retry
    // cooldown while it is still unknown.
    private string? _selfMachineId;

    // Reachability gate: a real descriptor-only roster entry with
    // a legitimately-unreadable identity must disable Forget rather than
    // enabling it for a row the leader-side gate would then refuse anyway.
    private bool _selfRowPresent;

    /// <summary>
    /// Environment.TickCount64 deadline before which Refresh won't re-read TrustedSelfMachineId. It
    /// starts at 0, so the first Refresh with no id always reads. After a null read at tick 100000
    /// with the default cooldown of 30000, the next read waits until tick 130000.
    /// </summary>
    private long _identityRetryAtTicks;

    /// <summary>
    /// Background-priority dispatcher timer: ticks run on the UI thread, and each tick calls
    /// PollMetrics.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;

    /// <summary>
    /// Number of status polls in a row without a readable object reply that the sign-in poll
    /// tolerates. The fifth miss ends the flow as failed, and any readable reply resets the count
    /// to zero.
    /// </summary>
    private const int MaxConsecutiveStatusFailures = 5;

    /// <summary>
    /// Forget eligibility needs both a trusted id and that id present in the roster. If either is
    /// missing, every row's CanForget is false and Refresh shows an explaining banner.
    /// </summary>
    private bool SelfIdentityKnown => _selfMachineId is not null && _selfRowPresent;

    /// <summary>
    /// Injectable unenroll seam (tests substitute; production delegates to
    /// <see cref="MeshClientService.UnenrollAsync"/>).
    /// </summary>
    internal Func<string, CancellationToken, Task<UnenrollResult>> ForgetUnenroll { get; set; }

    /// <summary>
    /// Injectable approve seam (tests substitute; production delegates to
    /// <see cref="MeshClientService.ApproveMachineAsync"/>).
    /// </summary>
    internal Func<string, CancellationToken, Task<MachineApprovalResult>> ApproveSend { get; set; }

    /// <summary>Injectable decline seam; production delegates to
    /// <see cref="MeshClientService.DeclineMachineAsync"/>.</summary>
    internal Func<string, CancellationToken, Task<MachineApprovalResult>> DeclineSend { get; set; }

    /// <summary>
    /// Per-machine "new arrival" tracking — see
    /// <see cref="AcknowledgedMachinesStore"/>.
    /// </summary>
    internal AcknowledgedMachinesStore AcknowledgedMachines { get; set; }

    /// <summary>
    /// How long one per-machine login-flow message round-trip may take before
    /// it is treated as a miss.
    /// </summary>
    private static readonly TimeSpan DefaultSignInTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Injectable login-flow seam (tests substitute; production delegates to
    /// <see cref="MeshClientService.SendCommandAsync"/>).
    /// </summary>
    internal Func<string, string, object?, TimeSpan, CancellationToken, Task<MeshResultFrame>> SignInSend { get; set; }

    /// <summary>
    /// Fresh usage route seam (production: MeshClientService.SendCommandAsync).
    /// </summary>
    internal Func<string, string, object?, CancellationToken, Task<MeshResultFrame>> UsageSend { get; set; }

    /// <summary>
    /// Node account route seam. It consumes node diagnostics already in hand and therefore does
    /// not require usage reachability, budget delivery, or token tier.
    /// </summary>
    internal Func<string, string, object?, CancellationToken, Task<MeshResultFrame>> NodeAccountSend { get; set; }

    /// <summary>Node dependency query seam (production: MeshClientService.SendCommandAsync).</summary>
    internal Func<string, string, object?, CancellationToken, Task<MeshResultFrame>> DependenciesSend { get; set; }

    /// <summary>Node installDependency action seam with an explicit client-side timeout.</summary>
    internal Func<string, string, object?, TimeSpan, CancellationToken, Task<MeshResultFrame>> InstallDependencySend { get; set; }

    /// <summary>Injectable browser launcher — production opens the node's login URL in the
    /// <em>machine's own</em> persistent browser profile. Receives the login URL and the
    /// per-machine profile directory.</summary>
    internal Action<string, string> OpenLoginUrlInBrowser { get; set; } = (url, profileDir) =>
    {
        // Only an absolute http or https URL is opened. The launcher receives the normalized
        // AbsoluteUri, not the raw string from the node's reply.
        if (!IsLaunchableLoginUrl(url, out string normalized)) return;
        // A launcher exception is swallowed so a failed browser start doesn't fail sign-in. By
        // this point the row already holds the URL, and its copy control is enabled.
        try { OAuthBrowserLauncher.OpenUrlInPersistentProfile(normalized, profileDir); }
        catch
        {
            /* best-effort: a launcher that cannot start is a swallowable miss */
        }
    };

    /// <summary>
    /// Accepts only non-blank strings that parse as absolute URIs with an http or https scheme. For
    /// example, "javascript:x" or a relative "/login" returns false and leaves normalized empty.
    /// </summary>
    private static bool IsLaunchableLoginUrl(string? url, out string normalized)
    {
        // Assigned up front because every early return must still set the out value.
        normalized = "";
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        // AbsoluteUri is the canonical escaped form; it is the one both opened and returned.
        normalized = uri.AbsoluteUri;
        return true;
    }

    /// <summary>Refreshes the host capability cache after a successful node sign-in.</summary>
    internal Action RefreshHostCapabilities { get; set; }

    /// <summary>Injectable self-account read seam for the local machine row.</summary>
    internal Func<MachineAccountView> SelfAccountReader { get; set; }

    /// <summary>Injectable settings.update seam (production delegates to MeshClientService.SendCommandAsync).</summary>
    internal Func<string, string, object?, CancellationToken, Task<MeshResultFrame>> SettingsUpdateSend { get; set; }

    /// <summary>Injectable self project refresh seam for immediate local Change... feedback.</summary>
    internal Func<CancellationToken, Task<ProjectInventorySnapshot>> SelfProjectsScan { get; set; }

    /// <summary>
    /// Seam for the Forget confirmation prompts, whose wording is
    /// <see cref="ForgetMachinePolicy"/>'s — tests inject a fixed answer.
    /// Production shows a standard modal warning asking "No / Yes", with No
    /// as the default.
    /// </summary>
    internal Func<string, string, bool> ConfirmForget { get; set; } = (message, caption) =>
        MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
        == MessageBoxResult.Yes;

    /// <summary>
    /// Rotates the self row's key locally. Injectable; the production wiring supplies the
    /// trusted basis and replacement-token handoff.
    /// </summary>
    internal Func<CancellationToken, Task<RotateResult>> RotateSelf { get; set; }

    /// <summary>Remote rotation transport (method, machine, payload, ct) — DI seam.</summary>
    internal Func<string, string, object?, CancellationToken, Task<MeshResultFrame>> RotateRemoteSend { get; set; }

    /// <summary>
    /// Result of a self-row rotation. RunRotateAsync checks Unavailable first, then AlreadyRotated,
    /// then Ok, so that order decides what a result carrying more than one flag displays.
    /// </summary>
    internal readonly record struct RotateResult(
        bool Ok,
        string? Error,
        bool AlreadyRotated = false,
        bool Unavailable = false)
    {
        public static RotateResult Success() => new(true, null);
        public static RotateResult Failed(string error) => new(false, error);
        /// <summary>
        /// Carries the guidance text as its error, although RunRotateAsync shows
        /// AlreadyRotatedGuidance directly whenever this flag is set.
        /// </summary>
        public static RotateResult AlreadyRotatedElsewhere() => new(false, AlreadyRotatedGuidance, AlreadyRotated: true);
        /// <summary>
        /// Unavailable results are shown as a non-error note, and Rotate all tallies them as "n/a".
        /// </summary>
        public static RotateResult NotAvailable(string message) => new(false, message, Unavailable: true);
    }

    /// <summary>
    /// Per-row result that RunRotateAllAsync turns into a summary tag. Skipped rows (offline,
    /// already rotating or cancelled) get no tag and are left out of the summary.
    /// </summary>
    private enum RotateRowOutcome { Skipped, Ok, Failed, Unavailable }

    /// <summary>
    /// Relay method sent to peer rows for key rotation; the own row uses the RotateSelf seam
    /// instead.
    /// </summary>
    internal const string RotateTokenMethod = "machine.rotateToken";
    /// <summary>
    /// Shown when the self seam reports AlreadyRotated, when a peer reply carries alreadyRotated
    /// true, or when a peer reply fails with an UNAUTHORIZED code.
    /// </summary>
    internal const string AlreadyRotatedGuidance =
        "This machine's key was already rotated elsewhere (possible theft). Use \"Forget…\" to remove it, then re-pair the machine.";
    /// <summary>
    /// Returned by MachineRow.RotateKeyTooltip while the row is offline. The same Online test gates
    /// RotateKeyCommand.
    /// </summary>
    internal const string RotateOfflineTooltip = "This machine must be online to rotate its key.";

    /// <summary>
    /// Re-entry guard for RunRotateAllAsync. A second click while a sequence runs returns at once,
    /// and the button is also disabled until the finally.
    /// </summary>
    private bool _rotatingAll;

    /// <summary>Injectable clipboard writer used by the login URL's copy control.</summary>
    internal Action<string> CopyToClipboard { get; set; } = text =>
    {
        // Clipboard.SetText can throw when the clipboard cannot be opened. The failure is
        // swallowed so a copy click never breaks the window.
        try { Clipboard.SetText(text); }
        catch { /* best-effort — a clipboard that cannot be written is a harmless miss */ }
    };

    /// <summary>Delay between <c>node.login.status</c> polls once <c>submitCode</c> succeeds.</summary>
    internal int SignInStatusPollDelayMs { get; set; } = 1000;

    /// <summary>Maximum status polls before the flow is treated as handed off/stale.</summary>
    internal int SignInStatusMaxPolls { get; set; } = 300;

    /// <param name="hostCapabilityCache">Optional — capability cache refreshed after a successful
    /// node sign-in.</param>
    /// <param name="usage">Optional — supplies the self row's usage snapshot. Peer rows never read
    /// this (see FetchUsageAsync).</param>
    /// <param name="settings">Optional — when set this window resolves its OWN project inventory
    /// itself, with <see cref="PathHelper.EffectiveNewProjectsRoot"/> giving the configured-or-default
    /// root.</param>
    /// <param name="settingsService">Optional — the raw settings.json store; the self row's ROOT
    /// EDIT control (<see cref="SaveProjectsRootAsync"/>) writes back THROUGH this store.</param>
    /// <param name="selfAccountReader">Optional — reads the local app's live account cache for the
    /// self machine row. Peer rows ride node.account and never consume this seam.</param>
    public ProfileMachinesWindow(MeshClientService mesh,
        Func<HostCapabilityCache>? hostCapabilityCache = null,
        UsageService? usage = null,
        AppSettings? settings = null,
        SettingsService? settingsService = null,
        Func<MachineAccountView>? selfAccountReader = null,
        AcknowledgedMachinesStore? acknowledgedMachines = null)
    {
        // Only the constructor assigns these, so the optional services stay fixed for the window's
        // lifetime.
        _mesh = mesh;
        _usage = usage;
        _settings = settings;
        _settingsService = settingsService;
        // Read once here; if it is null, Refresh retries under the cooldown rule.
        _selfMachineId = mesh.TrustedSelfMachineId;
        // The null-forgiving assignment lets a window be built without a store. Refresh reads it
        // with ?. and then treats every id as already acknowledged, so only CreatedAt decides
        // IsNew.
        AcknowledgedMachines = acknowledgedMachines!;
        // Every seam below defaults to the matching MeshClientService member and can be reassigned
        // after construction. Callers read the property at the moment they invoke it.
        ForgetUnenroll = _mesh.UnenrollAsync;
        ApproveSend = _mesh.ApproveMachineAsync;
        DeclineSend = _mesh.DeclineMachineAsync;
        SignInSend = _mesh.SendCommandAsync;
        UsageSend = _mesh.SendCommandAsync;
        NodeAccountSend = _mesh.SendCommandAsync;
        DependenciesSend = _mesh.SendCommandAsync;
        InstallDependencySend = _mesh.SendCommandAsync;
        // May stay null; ComputeSelfAccountAsync invokes it with ?. and falls back to the NotAsked
        // view.
        SelfAccountReader = selfAccountReader!;
        SettingsUpdateSend = _mesh.SendCommandAsync;
        // Default self rotation reports Unavailable, which the row shows as a non-error note and
        // Rotate all tallies as "n/a".
        RotateSelf = _ => Task.FromResult(RotateResult.NotAvailable("Token rotation is not available on this build."));
        RotateRemoteSend = _mesh.SendCommandAsync;
        // The cache factory is resolved on each call, and either the factory or its result may be
        // null; in that case the refresh does nothing.
        RefreshHostCapabilities = () => hostCapabilityCache?.Invoke()?.Refresh();
        // Stays null unless WireSelfProjectsScan assigns it below. ComputeSelfProjectsAsync
        // returns early on a null seam, so without settings the own row gets no project scan
        // unless the seam is set later.
        SelfProjectsScan = null!;
        if (_settings is not null)
        {
            _selfInventory = new MeshProjectInventory(
                gitService: null,
                nowUtc: null,
                ttlMs: 90_000,
                maxProjects: 200,
                root: () => PathHelper.EffectiveNewProjectsRoot(_settings.NewProjectsRoot));
            // Binds the seam to this inventory so each poll tick refreshes it only when stale.
            WireSelfProjectsScan(_selfInventory);
        }

        // Must run before the code below and the event handlers use named elements such as
        // MachinesList, StatusBanner and RotateAllButton.
        InitializeComponent();
        // Machine-row data is a 5s poll; pending approvals and
        // Forget outcomes stay admin/action triggered.
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        // Each tick probes the rows already in _rows. It does not re-read the roster, which
        // changes the rows only through Refresh.
        _pollTimer.Tick += (_, _) => PollMetrics();
        // The roster subscription is made on Loaded and removed on Closed, so MachinesChanged
        // can't drive Refresh on a closed window.
        Loaded += OnLoaded;
        Closed += OnClosed;
        // Visible-only polling: hide/minimize must make measured network zero.
        IsVisibleChanged += (_, _) => UpdatePolling();
        // Activation re-evaluates the gate and deactivation stops the timer, so a window behind
        // another app sends no probes.
        Activated += (_, _) => UpdatePolling();
        Deactivated += (_, _) => StopPolling();
        // Minimizing stops polling; any other state change re-runs the visibility gate, which can
        // restart it.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
                StopPolling();
            else
                UpdatePolling();
        };
    }

    /// <summary>
    /// First load: subscribe to roster changes, build rows, start polling if the gate allows, and
    /// probe once more.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed before the first Refresh, so a roster change raised meanwhile still queues
        // another Refresh.
        _mesh.MachinesChanged += OnMachinesChanged;
        Refresh();
        UpdatePolling();
        // An extra probe pass when the timer is on. If StartPolling has just probed, the
        // per-machine in-flight sets skip peer requests that are still outstanding.
        if (_pollTimer.IsEnabled) PollMetrics();
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, and RunRotateAllAsync's own finally re-enables the
    /// button.
    /// </summary>
    private void RotateAllButton_Click(object sender, RoutedEventArgs e) => _ = RunRotateAllAsync();

    /// <summary>
    /// Shutdown order matters: stop ticks, drop the roster subscription, tell nodes to drop open
    /// logins, then cancel the shared token.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        StopPolling();
        _mesh.MachinesChanged -= OnMachinesChanged;
        // Closing mid-flow must not leave a pending login attempt alive on
        // its node with no UI left to read, cancel, or reconnect to — only
        // for a row that actually holds a session (never started/terminal).
        foreach (MachineRow row in _rows.Values)
        {
            // Only rows holding a non-empty session id have a node-side login to cancel.
            // CancellationToken.None is used because _cts is cancelled just below and would abort
            // these sends.
            string? sessionId = row.SessionId;
            if (sessionId is { Length: > 0 })
                FireForgetLoginFlow(row.MachineId, sessionId, CancellationToken.None);
        }

        // Cancellation comes after the login-cancel sends so that they are not started on a
        // cancelled token. Exceptions are ignored, for example when an earlier call already
        // disposed the source.
        try
        {
            _cts.Cancel();
            _cts.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// MachinesPollingGate decides from IsVisible, and minimize is checked here too. Start and Stop
    /// are both idempotent, so repeated window events are harmless.
    /// </summary>
    private void UpdatePolling()
    {
        if (MachinesPollingGate.ShouldPoll(IsVisible) && WindowState != WindowState.Minimized)
            StartPolling();
        else
            StopPolling();
    }

    /// <summary>
    /// Probes immediately when the timer turns on, instead of waiting out the first 5-second
    /// interval. A timer already running is left alone, with no extra probe.
    /// </summary>
    private void StartPolling()
    {
        if (_pollTimer.IsEnabled) return;
        _pollTimer.Start();
        PollMetrics();
    }

    private void StopPolling() => _pollTimer.Stop();

    /// <summary>
    /// The own machine gets local computations on every tick, whatever its online flag. Peer rows
    /// are probed only while the roster reports them online. The async calls are not awaited; each
    /// continues on the dispatcher and reports through its Apply helper.
    /// </summary>
    private void PollMetrics()
    {
        // Single timer: every tick probes the same rows.
        foreach (MachineRow row in _rows.Values)
        {
            // With no trusted id yet, no row matches here, so the own machine is probed like a
            // peer until the id is read.
            if (IsSelfMachine(row.MachineId))
            {
                ComputeSelfMetricsAsync(row);
                ComputeSelfUsageAsync(row);
                ComputeSelfAccountAsync(row);
                ComputeSelfProjectsAsync(row);
            }
            else if (row.Online)
            {
                // Three independent requests per online peer, each with its own in-flight set, so
                // a slow metrics reply doesn't hold back usage or account.
                FetchMetricsAsync(row);
                FetchUsageAsync(row);
                FetchAccountAsync(row);
            }
        }
    }

    /// <summary>
    /// Ordinal match against the trusted self id. A null id makes every row a peer.
    /// </summary>
    private bool IsSelfMachine(string machineId)
    {
        string? selfId = _selfMachineId;
        return selfId is not null
            && string.Equals(machineId, selfId, StringComparison.Ordinal);
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the window's dispatcher, so it runs on the UI thread whichever
    /// thread raised MachinesChanged, without blocking the raiser.
    /// </summary>
    private void OnMachinesChanged() =>
        Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Reconciles _rows with the current roster, wires commands on new rows, removes vanished rows,
    /// rebinds the list and sets the status banner.
    /// </summary>
    private void Refresh()
    {
        IReadOnlyList<MeshMachineInfo> machines = _mesh.Machines;
        // An empty roster while rows exist is treated as a lost relay, not as every machine being
        // removed: rows, the bound list and _selfRowPresent are kept. For example, 3 rows and 0
        // machines gives true; 0 rows and 0 machines gives false, which allows the no-machines
        // banner.
        bool disconnectedTransition = machines.Count == 0 && _rows.Count > 0;

        // No trust yet: the re-read is rate-limited by the retry cooldown
        // (re-arm only after the deadline elapses), so an unreadable identity
        // is probed once per cooldown — not once per 5s poll.
        if (_selfMachineId is null && Environment.TickCount64 >= _identityRetryAtTicks)
        {
            // Runs at most once per cooldown while the id is unknown, and never again once an id
            // has been read.
            _selfMachineId = _mesh.TrustedSelfMachineId;

            // Re-armed only after another null read. A found id stays set, so this block is
            // skipped from then on.
            if (_selfMachineId is null)
                _identityRetryAtTicks = Environment.TickCount64 + IdentityRetryCooldownMs;
        }

        // Recompute the reachability basis whenever a real roster is present —
        // both directions (disappearance and a returning empty-machineId row
        // must each disable). The disconnected skip reads the PREVIOUS truthful
        // value, so a brief relay drop does not disable a valid Forget.
        if (!disconnectedTransition)
        {
            // Uses the id as updated by the retry above, so a roster that first yields the id
            // counts its self row in the same pass.
            string? selfId = _selfMachineId;
            _selfRowPresent = selfId is not null
                && machines.Any(m => string.Equals(m.MachineId, selfId, StringComparison.Ordinal));
        }

        // Pending first so the admin's approval target is visible without competing
        // with (or being reordered by) the live-presence ordering below.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A new list each pass. Assigning it as ItemsSource re-lays out the list in the new order,
        // while the row objects and their state are reused from _rows.
        var ordered = new List<MachineRow>();
        // (online, descriptor) order after pending.
        foreach (MeshMachineInfo m in machines
            .OrderByDescending(m => MachineRow.IsPendingApproval(m.ApprovalStatus))
            .ThenByDescending(m => m.Online)
            .ThenBy(m => m.Descriptor, StringComparer.OrdinalIgnoreCase))
        {
            // Records roster ids so that rows missing from this roster can be removed after the
            // loop.
            seen.Add(m.MachineId);
            if (_rows.TryGetValue(m.MachineId, out MachineRow? row))
            {
                // Existing rows re-evaluate Forget eligibility every pass, because the self id and
                // self-row presence can change between refreshes.
                row.SetForgetEligibility(IsSelfMachine(m.MachineId), SelfIdentityKnown);
                // Creates or drops the Forget command to follow the CanForget value just set.
                EnsureForgetCommand(row);
                row.UpdatePresence(m);
            }
            else
            {
                // New row: its presence fields are set in From, and its commands are wired below
                // before the row is stored.
                row = MachineRow.From(m, IsSelfMachine(m.MachineId), SelfIdentityKnown);
                // Each lambda below closes over this row instance. The CanExecute predicates read
                // its live flags, so a row's button disables while that row's action runs.
                MachineRow newRow = row;
                // Update needs the row online and no update already running on it.
                newRow.UpdateCommand = new AsyncRelayCommand(() => RunUpdateAsync(newRow), () => newRow.Online && !newRow.IsUpdating);
                // Rotation uses the same online test as RotateKeyTooltip. RunRotateAsync rechecks
                // both conditions, because Rotate all calls it without going through the command.
                newRow.RotateKeyCommand = new AsyncRelayCommand(
                    () => RunRotateAsync(newRow),
                    () => newRow.Online && !newRow.IsRotating);
                // Save follows CanEditProjectsRoot, which is always true for the own row and true
                // for a peer only while it is online.
                newRow.SaveProjectsRootCommand = new AsyncRelayCommand(
                    () => SaveProjectsRootAsync(newRow),
                    () => newRow.CanEditProjectsRoot && !newRow.IsSavingProjectsRoot);
                // The Install and Update CLI commands share the IsInstallingDependency busy flag.
                // Their visibility flags are mutually exclusive, so at most one of the two is
                // usable.
                newRow.InstallClaudeCliCommand = new AsyncRelayCommand(
                    () => RunInstallDependencyAsync(newRow, NodeDependencyAction.Install),
                    () => newRow.ShowInstallClaudeCliButton && !newRow.IsInstallingDependency);
                newRow.UpdateClaudeCliCommand = new AsyncRelayCommand(
                    () => RunInstallDependencyAsync(newRow, NodeDependencyAction.Update),
                    () => newRow.ShowUpdateClaudeCliButton && !newRow.IsInstallingDependency);
                // Approve and decline share IsApprovalActionInFlight, so one blocks the other
                // while a request is out.
                newRow.ApproveCommand = new AsyncRelayCommand(
                    () => RunApprovalAsync(newRow, approve: true),
                    () => newRow.IsPending && !newRow.IsApprovalActionInFlight);
                newRow.DeclineCommand = new AsyncRelayCommand(
                    () => RunApprovalAsync(newRow, approve: false),
                    () => newRow.IsPending && !newRow.IsApprovalActionInFlight);
                // Sign-in commands are wired separately; see WireSignInCommands.
                WireSignInCommands(newRow);
                EnsureForgetCommand(newRow);
                // Stored only after all commands are wired, so a lookup never finds a row without
                // them.
                _rows[m.MachineId] = newRow;
            }

            // Read BEFORE acknowledging so this scan still sees a machine seen
            // for the first time THIS process (a fresh store) as the missing
            // acknowledgement it is — then record it as acknowledged regardless.
            bool everSeen = AcknowledgedMachines?.IsAcknowledged(m.MachineId) ?? true;
            // A row is New if the relay's creation time is within the last 7 days, or if the store
            // had not acknowledged the id. For example, a machine created 10 days ago but unknown
            // to this store is New on this pass.
            row.SetNew(IsRecentlyCreated(m.CreatedAt) || !everSeen);
            // Acknowledged on every pass. On later passes the store no longer marks the row New,
            // and only the 7-day window can.
            AcknowledgedMachines?.Acknowledge(m.MachineId);

            // Describe query on first sight: one machine.describe round-trip feeds both the
            // identity details and the projects surface.
            EnsureDescribe(row);
            // node.dependencies is requested only for peer rows; own-machine rows never ask.
            EnsureDependencies(row);

            // Added in roster-sorted order: pending first, then online, then descriptor,
            // case-insensitively.
            ordered.Add(row);
        }

        // No roster contact does not remove previous machines.
        if (!disconnectedTransition)
        {
            // ToList copies the keys first, because the loop removes entries from _rows.
            foreach (string id in _rows.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                // A vanished row with an open login session gets a fire-and-forget cancel on the
                // window token, since no row remains to show its result.
                if (_rows.TryGetValue(id, out MachineRow? vanishedRow)
                    && vanishedRow.SessionId is { Length: > 0 } vanishedSessionId)
                    FireForgetLoginFlow(vanishedRow.MachineId, vanishedSessionId, _cts.Token);

                // _describeApplied goes too, so a returning machine gets its cached describe
                // applied to its new row. _describeCache and _dependencyCache entries are kept for
                // that return.
                _rows.Remove(id);
                _describeApplied.Remove(id);
            }

            // Skipped on a disconnected pass, so the list keeps showing the previous rows.
            MachinesList.ItemsSource = ordered;
        }

        // ForgetCommand.CanExecute is pushed-state, not polled — refresh
        // CommandManager's suggestion so the window reflects the current
        // relay state without waiting out the next push.
        CommandManager.InvalidateRequerySuggested();

        // Banners are checked in priority order, and the first match returns: mesh unavailable or
        // revoked, then an empty roster, then unknown self identity. Otherwise the banner is
        // hidden.
        if (!_mesh.IsAvailable || _mesh.Status == RelayLinkStatus.Revoked)
        {
            StatusBanner.Text = "Mesh unavailable — this machine is not enrolled or sign-in was rejected.";
            StatusBanner.Visibility = Visibility.Visible;
            return;
        }

        // Not shown on a disconnected pass; the identity check below then decides, using the
        // previous self-row presence.
        if (ordered.Count == 0 && !disconnectedTransition)
        {
            StatusBanner.Text = "No machines found for this profile yet.";
            StatusBanner.Visibility = Visibility.Visible;
            return;
        }

        // Reached only with a non-empty or disconnected roster and a usable mesh.
        if (!SelfIdentityKnown)
        {
            // An unreadable identity and a missing self row each get their own explanation.
            StatusBanner.Text = _selfMachineId is null
                ? "This machine's identity is unreadable — \"Forget…\" is unavailable until it can be read."
                : "This machine was not found in the profile's machine list — \"Forget…\" is unavailable while its own row cannot be identified.";
            StatusBanner.Visibility = Visibility.Visible;
            return;
        }

        StatusBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Drops the command when the row may not be forgotten, and otherwise creates one lazily. An
    /// eligible row thus keeps one command instance across refreshes, and its CanExecute still
    /// rechecks CanForget and blocks while a forget runs.
    /// </summary>
    private void EnsureForgetCommand(MachineRow row)
    {
        if (!row.CanForget)
        {
            row.ForgetCommand = null;
            return;
        }

        if (row.ForgetCommand is null)
            row.ForgetCommand = new AsyncRelayCommand(() => RunForgetAsync(row), () => row.CanForget && !row.IsForgetting);
    }

    /// <summary>
    /// Peer rows use a cached describe whenever one exists, online or offline. They fetch only when
    /// no entry exists and the row is online, so a cached entry is not refreshed until something
    /// removes it.
    /// </summary>
    private void EnsureDescribe(MachineRow row)
    {
        // The own machine's root seed comes from local settings, and its projects come from the
        // self scan on poll ticks.
        if (IsSelfMachine(row.MachineId))
        {
            // Own machine: no remote round-trip exists or is needed. The ROOT EDIT's initial seed
            // is the effective configured-or-default projects root (PathHelper.EffectiveNewProjectsRoot).
            if (_settings is not null)
                row.SetProjectsRootText(PathHelper.EffectiveNewProjectsRoot(_settings.NewProjectsRoot));
            return;
        }

        // Cache hits are reapplied on every Refresh pass; the check below limits the costly part.
        if (_describeCache.TryGetValue(row.MachineId, out MachineDescribeInfo? cached))
        {
            // SetDescribe only sets texts and runs every pass; only the project list is guarded.
            row.SetDescribe(cached.Os, cached.Version, cached.Capabilities, cached.LastRollback);
            // Offline rows mark their projects as last-known. An entry applied while online and
            // seen again after the machine goes offline differs only in this flag, so it is
            // reapplied.
            bool remote = !row.Online;
            // A DIFFERENT describe object or a changed last-known flag must reach the row; an
            // identical pair is left alone so the projects list is not rebuilt needlessly.
            if (!_describeApplied.TryGetValue(row.MachineId, out (MachineDescribeInfo Info, bool LastKnown) applied)
                || !ReferenceEquals(applied.Info, cached)
                || applied.LastKnown != remote)
            {
                _describeApplied[row.MachineId] = (cached, remote);
                row.SetProjects(cached.Projects, cached.ScannedRoot, cached.ProjectsNote, remote);
            }
        }
        else if (row.Online)
        {
            // Not awaited; the reply reaches the row through ApplyDescribeToLiveRow.
            FetchDescribeAsync(row);
        }
    }

    /// <summary>
    /// One describe request per peer, applied to the row if it is still live, and cached only when
    /// the node answered with a readable reply.
    /// </summary>
    private async Task FetchDescribeAsync(MachineRow row)
    {
        string machineId = row.MachineId;
        // Empty ids and ids already being described are skipped; the finally always releases the
        // id.
        if (string.IsNullOrEmpty(machineId) || !_describeFetchInFlight.Add(machineId))
            return;

        try
        {
            // Sent through _mesh directly rather than through one of the injectable seams.
            MeshResultFrame result = await _mesh.SendCommandAsync("machine.describe", machineId, null, _cts.Token);
            if (!result.Ok)
            {
                // A node that cannot describe itself — suppress the machine-identity details
                // rather than inventing a match against an unreadable reply.
                ApplyDescribeToLiveRow(machineId, MachineDescribeInfo.Empty);
                return;
            }

            MachineDescribeInfo info = ParseDescribe(result.Data);
            // Cached before applying, so a row recreated later for this id can reuse it.
            _describeCache[machineId] = info;
            ApplyDescribeToLiveRow(machineId, info);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are logged only: the row keeps its previous describe, and no cache
            // entry is written.
            DiagnosticLogger.Log("MESH_CLIENT", $"machine.describe failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _describeFetchInFlight.Remove(machineId);
        }
    }

    /// <summary>
    /// Unlike the cached path in EnsureDescribe, this always rebuilds the project list. It records
    /// the applied pair so that the next cached pass can skip an identical reapply.
    /// </summary>
    private void ApplyDescribeToLiveRow(string machineId, MachineDescribeInfo info)
    {
        if (_rows.TryGetValue(machineId, out MachineRow? row))
        {
            row.SetDescribe(info.Os, info.Version, info.Capabilities, info.LastRollback);
            bool remote = !row.Online;
            _describeApplied[machineId] = (info, remote);
            row.SetProjects(info.Projects, info.ScannedRoot, info.ProjectsNote, remote);
        }
    }

    /// <summary>
    /// Parsed describe reply. _describeApplied compares instances by reference, so each new parse
    /// counts as a change even if its contents match.
    /// </summary>
    private sealed record MachineDescribeInfo(
        string? Os,
        string? Version,
        IReadOnlyList<string> Capabilities,
        IReadOnlyList<MeshProjectDescriptor> Projects,
        string? ScannedRoot,
        string? ProjectsNote,
        NodeRollbackEvent? LastRollback)
    {
        /// <summary>
        /// Shared instance for failed or unreadable replies: no OS, version, capabilities,
        /// projects, root, note or rollback.
        /// </summary>
        public static readonly MachineDescribeInfo Empty = new(null, null, Array.Empty<string>(), Array.Empty<MeshProjectDescriptor>(), null, null, null);
    }

    /// <summary>
    /// One rendered project line: the project name and the detail text from FormatProjectDetail.
    /// </summary>
    private sealed record MachineProjectLine(string Name, string Detail);

    /// <summary>
    /// Tolerant reader: anything but a JSON object yields Empty, and wrong-typed fields read as
    /// null or are skipped. A project or rollback that fails to deserialize is dropped rather than
    /// failing the whole reply.
    /// </summary>
    private static MachineDescribeInfo ParseDescribe(object? data)
    {
        if (data is not JsonElement element || element.ValueKind != JsonValueKind.Object)
            return MachineDescribeInfo.Empty;

        // The version shown on the row comes from the headlessVersion key.
        string? os = ReadString(element, "os");
        string? version = ReadString(element, "headlessVersion");
        var capabilities = new List<string>();
        // Non-string array items are skipped; for example, ["a", 3, "b"] gives two capabilities.
        if (element.TryGetProperty("capabilities", out JsonElement caps) && caps.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in caps.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) capabilities.Add(item.GetString()!);
        }

        // `projects` and `scannedRoot` are distinct keys (a missing `projects` key is NOT the same
        // as an empty list); `projectsNote` rides along only when the plane could not scan at all.
        var projects = new List<MeshProjectDescriptor>();
        if (element.TryGetProperty("projects", out JsonElement projectsEl) && projectsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in projectsEl.EnumerateArray())
            {
                try
                {
                    // Each item is deserialized on its own, so one malformed project does not
                    // discard the rest.
                    var project = JsonSerializer.Deserialize<MeshProjectDescriptor>(item, JsonDefaults.ReadOptions);
                    // A JSON null item deserializes to null and is skipped.
                    if (project is not null) projects.Add(project);
                }
                catch (JsonException)
                {
                }
            }
        }

        // Read independently of projects: a root with an empty project list is how SetProjects
        // tells a scan that found nothing.
        string? scannedRoot = ReadString(element, "scannedRoot");
        string? projectsNote = ReadString(element, "projectsNote");

        NodeRollbackEvent? lastRollback = null;
        // A non-object lastRollback, or one that fails to deserialize, leaves the rollback null.
        if (element.TryGetProperty("lastRollback", out JsonElement rollback) && rollback.ValueKind == JsonValueKind.Object)
        {
            try { lastRollback = JsonSerializer.Deserialize<NodeRollbackEvent>(rollback, JsonDefaults.ReadOptions); }
            catch (JsonException) { lastRollback = null; }
        }

        return new MachineDescribeInfo(os, version, capabilities, projects, scannedRoot, projectsNote, lastRollback);
    }

    /// <summary>
    /// Same cache-then-fetch pattern as describe. The own row never asks, and a cached reading is
    /// reapplied on every Refresh.
    /// </summary>
    private void EnsureDependencies(MachineRow row)
    {
        if (IsSelfMachine(row.MachineId)) return;  // Own-machine rows never request node dependencies.
        // A cached reading always wins; a new one is fetched only after an update, install or
        // sign-in removes it.
        if (_dependencyCache.TryGetValue(row.MachineId, out NodeDependencyView cached))
        {
            row.SetDependencies(cached);
            return;
        }

        // Offline peers with no cached reading keep their placeholder texts.
        if (row.Online)
            FetchDependenciesAsync(row);
    }

    /// <summary>
    /// Reads node.dependencies through its seam and caches only a reply that parses into a report.
    /// </summary>
    private async Task FetchDependenciesAsync(MachineRow row)
    {
        string machineId = row.MachineId;
        if (string.IsNullOrEmpty(machineId) || !_dependencyFetchInFlight.Add(machineId))
            return;

        try
        {
            // Uses the injectable seam, so tests can supply replies.
            MeshResultFrame result = await DependenciesSend("node.dependencies", machineId, null, _cts.Token);
            if (!result.Ok)
            {
                // Error replies are mapped from the error code alone and are not cached, so the
                // next Refresh asks again while the row is online.
                ApplyDependenciesToLiveRow(machineId, NodeDependencyFormatter.MapReadError(result.Error?.Code));
                return;
            }

            NodeDependencyReport? report = ParseDependencies(result.Data);
            if (report is not null)
            {
                var view = NodeDependencyFormatter.Build(report);
                // Only a successful, parsed reading is cached; an offline row then keeps showing
                // it.
                _dependencyCache[machineId] = view;
                ApplyDependenciesToLiveRow(machineId, view);
            }
            else
            {
                // An object that fails to parse, or a non-object payload, shows as unavailable
                // without caching.
                ApplyDependenciesToLiveRow(machineId, NodeDependencyFormatter.Unavailable("unavailable"));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException from the send is shown as "node offline".
            ApplyDependenciesToLiveRow(machineId, NodeDependencyFormatter.Unavailable("node offline"));
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"node.dependencies failed: {ex.GetType().Name}");
            ApplyDependenciesToLiveRow(machineId, NodeDependencyFormatter.Unavailable("unavailable"));
        }
        finally
        {
            _dependencyFetchInFlight.Remove(machineId);
        }
    }

    /// <summary>
    /// Writes only to a row still present in _rows; a reply for a removed row is discarded.
    /// </summary>
    private void ApplyDependenciesToLiveRow(string machineId, NodeDependencyView view)
    {
        if (_rows.TryGetValue(machineId, out MachineRow? row))
            row.SetDependencies(view);
    }

    /// <summary>
    /// Returns null for a non-object payload or a deserialization error, and the caller shows both
    /// as unavailable.
    /// </summary>
    private static NodeDependencyReport? ParseDependencies(object? data)
    {
        if (data is not JsonElement el || el.ValueKind != JsonValueKind.Object) return null;
        try { return JsonSerializer.Deserialize<NodeDependencyReport>(el, JsonDefaults.ReadOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Collects this machine's own metrics locally from the mesh self state root instead of asking
    /// the relay.
    /// </summary>
    private async Task ComputeSelfMetricsAsync(MachineRow row)
    {
        string machineId = row.MachineId;
        if (string.IsNullOrEmpty(machineId) || !_metricsFetchInFlight.Add(machineId)) return;
        try
        {
            // A new collector is created on every call, with nothing kept between ticks.
            MachineMetricsSnapshot snapshot = await MachineMetricsCollectorFactory.Create()
                .CollectAsync(_mesh.SelfStateRoot, _cts.Token);
            ApplyMetricsToLiveRow(machineId, snapshot);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"self metrics failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _metricsFetchInFlight.Remove(machineId);
        }
    }

    /// <summary>
    /// Asks a peer for machine.metrics and maps every outcome to a metrics view or a fixed reason
    /// text.
    /// </summary>
    private async Task FetchMetricsAsync(MachineRow row)
    {
        string machineId = row.MachineId;
        if (string.IsNullOrEmpty(machineId) || !_metricsFetchInFlight.Add(machineId)) return;
        try
        {
            // Sent through _mesh directly rather than through an injectable seam.
            MeshResultFrame result = await _mesh.SendCommandAsync("machine.metrics", machineId, null, _cts.Token);
            if (!result.Ok)
            {
                // Error replies map to a fixed reason from the code only; the node's wording is
                // not shown.
                ApplyMetricsUnavailableToLiveRow(machineId, MapMetricsError(result.Error?.Code));
                return;
            }

            MachineMetricsSnapshot? snapshot = ParseSnapshot(result.Data);
            if (snapshot is not null)
            {
                ApplyMetricsToLiveRow(machineId, snapshot);
                return;
            }

            // A successful reply whose data is not a readable metrics object.
            ApplyMetricsUnavailableToLiveRow(machineId, "Metrics unavailable");
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException from the send is shown as an offline node.
            ApplyMetricsUnavailableToLiveRow(machineId, "Node offline");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"machine.metrics failed: {ex.GetType().Name}: {ex.Message}");
            ApplyMetricsUnavailableToLiveRow(machineId, "Metrics unavailable");
        }
        finally
        {
            _metricsFetchInFlight.Remove(machineId);
        }
    }

    /// <summary>
    /// Both metrics Apply helpers skip ids no longer in _rows.
    /// </summary>
    private void ApplyMetricsToLiveRow(string machineId, MachineMetricsSnapshot snapshot)
    {
        if (_rows.TryGetValue(machineId, out MachineRow? row))
            row.SetMetrics(MachineMetricsFormatter.Build(snapshot));
    }

    private void ApplyMetricsUnavailableToLiveRow(string machineId, string reason)
    {
        if (_rows.TryGetValue(machineId, out MachineRow? row))
            row.SetMetrics(MachineMetricsFormatter.Unavailable(reason));
    }

    /// <summary>
    /// Returns null for a non-object payload or a deserialization error.
    /// </summary>
    private static MachineMetricsSnapshot? ParseSnapshot(object? data)
    {
        if (data is not JsonElement el || el.ValueKind != JsonValueKind.Object) return null;
        try { return JsonSerializer.Deserialize<MachineMetricsSnapshot>(el, JsonDefaults.ReadOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Maps the error code to a fixed reason: an unknown method or an offline
    /// node is its own reason, and server-issued wording (reason strings, error
    /// messages) is never rendered as UI text here.
    /// </summary>
    private static string MapMetricsError(string? code) => code switch
    {
        "UNKNOWN_METHOD" or "METHOD_UNAVAILABLE" => "Metrics not available on this node",
        "MACHINE_OFFLINE" => "Node offline",
        _ => "Metrics unavailable",
    };

    /// <summary>
    /// Asks a peer node for its own usage. The local usage service is never consulted for peer
    /// rows.
    /// </summary>
    private async Task FetchUsageAsync(MachineRow row)
    {
        string machineId = row.MachineId;
        if (string.IsNullOrEmpty(machineId) || !_usageFetchInFlight.Add(machineId)) return;
        try
        {
            // Owning-machine fresh request only: a usage.get answer from the node is
            // the entire source for every peer machine row.
            MeshResultFrame result = await UsageSend("usage.get", machineId, null, _cts.Token);
            // Error replies map the code to a fixed reason through MachineUsageFormatter.
            if (!result.Ok)
            {
                ApplyUsageToLiveRow(machineId, MachineUsageFormatter.NoAnswer(
                    MachineUsageFormatter.MapError(result.Error?.Code)));
                return;
            }

            // All three utilization numbers must be present and numeric. A reply missing
            // dailyUtilization renders as unavailable, not as a partial answer.
            if (TryParseUsage(result.Data, out double session, out double weekly, out double daily))
            {
                ApplyUsageToLiveRow(machineId, MachineUsageFormatter.Answered(session, weekly, daily));
                return;
            }

            // A successful reply without three numeric fields.
            ApplyUsageToLiveRow(machineId, MachineUsageFormatter.NoAnswer("unavailable"));
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException from the send is shown as "node offline".
            ApplyUsageToLiveRow(machineId, MachineUsageFormatter.NoAnswer("node offline"));
        }
        catch (Exception ex)
        {
            // Metadata only here, never ex.Message's payload.
            DiagnosticLogger.Log("MESH_CLIENT", $"usage.get failed: {ex.GetType().Name}");
            ApplyUsageToLiveRow(machineId, MachineUsageFormatter.NoAnswer("unavailable"));
        }
        finally
        {
            _usageFetchInFlight.Remove(machineId);
        }
    }

    /// <summary>
    /// Synchronous despite its Task return type, so it has the same call shape as the peer fetches.
    /// The in-flight id is added and released within this one call.
    /// </summary>
    private Task ComputeSelfUsageAsync(MachineRow row)
    {
        // The self row reads the local usage service's active snapshot; no snapshot loaded yet
        // renders the "not asked" state.
        string machineId = row.MachineId;
        // Only blocks if a peer-style usage fetch for the same id is still running.
        if (string.IsNullOrEmpty(machineId) || !_usageFetchInFlight.Add(machineId)) return Task.CompletedTask;
        try
        {
            // With no usage service, or no loaded snapshot, the row shows NotAsked instead of
            // zeros.
            UsageAccountSnapshot? snapshot = _usage?.ActiveSnapshot;
            if (snapshot is null || !snapshot.IsLoaded)
            {
                ApplyUsageToLiveRow(machineId, MachineUsageFormatter.NotAsked());
                return Task.CompletedTask;
            }
            ApplyUsageToLiveRow(machineId, MachineUsageFormatter.Answered(
                snapshot.SessionUtilization, snapshot.WeeklyUtilization, snapshot.DailyUtilization));
        }
        finally
        {
            _usageFetchInFlight.Remove(machineId);
        }
        return Task.CompletedTask;
    }

    private void ApplyUsageToLiveRow(string machineId, MachineUsageView view)
    {
        if (_rows.TryGetValue(machineId, out MachineRow? row))
            row.SetUsage(view);
    }

    /// <summary>
    /// Asks a peer for node.account; every outcome becomes an account view or a fixed reason.
    /// </summary>
    private async Task FetchAccountAsync(MachineRow row)
    {
        string machineId = row.MachineId;
        if (string.IsNullOrEmpty(machineId) || !_accountFetchInFlight.Add(machineId)) return;
        try
        {
            // Uses the account seam, which works from the node's own diagnostics and does not
            // depend on the usage reply.
            MeshResultFrame result = await NodeAccountSend("node.account", machineId, null, _cts.Token);
            if (!result.Ok)
            {
                ApplyAccountToLiveRow(machineId, MachineAccountFormatter.CannotReport(
                    MachineAccountFormatter.MapError(result.Error?.Code)));
                return;
            }
            // Any JSON object counts as an answer, even with both fields absent; they are then
            // passed as null to FromAnswer.
            if (TryParseAccount(result.Data, out string? emailHint, out string? credentialState))
            {
                ApplyAccountToLiveRow(machineId, MachineAccountFormatter.FromAnswer(credentialState, emailHint));
                return;
            }
            ApplyAccountToLiveRow(machineId, MachineAccountFormatter.CannotReport("unavailable"));
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException)
        {
            // InvalidOperationException from the send is shown as "the node is offline".
            ApplyAccountToLiveRow(machineId, MachineAccountFormatter.CannotReport("the node is offline"));
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"node.account failed: {ex.GetType().Name}");
            ApplyAccountToLiveRow(machineId, MachineAccountFormatter.CannotReport("the node did not answer"));
        }
        finally { _accountFetchInFlight.Remove(machineId); }
    }

    /// <summary>
    /// The own row reads the local account cache through SelfAccountReader; no relay call is made.
    /// </summary>
    private Task ComputeSelfAccountAsync(MachineRow row)
    {
        string machineId = row.MachineId;
        if (string.IsNullOrEmpty(machineId) || !_accountFetchInFlight.Add(machineId))
            return Task.CompletedTask;
        try
        {
            // A null reader gives NotAsked instead of an empty account.
            ApplyAccountToLiveRow(machineId, SelfAccountReader?.Invoke() ?? MachineAccountFormatter.NotAsked());
        }
        finally { _accountFetchInFlight.Remove(machineId); }
        return Task.CompletedTask;
    }

    private void ApplyAccountToLiveRow(string machineId, MachineAccountView view)
    {
        if (_rows.TryGetValue(machineId, out MachineRow? row)) row.SetAccount(view);
    }

    /// <summary>
    /// Returns false only for a non-object payload. Missing or non-string accountEmail and
    /// credentialState read as null.
    /// </summary>
    private static bool TryParseAccount(object? data, out string? emailHint, out string? credentialState)
    {
        emailHint = credentialState = null;
        if (data is not JsonElement element || element.ValueKind != JsonValueKind.Object) return false;
        emailHint = ReadString(element, "accountEmail");
        credentialState = ReadString(element, "credentialState");
        return true;
    }

    /// <summary>
    /// The seam asks the inventory to refresh when stale, then returns its current snapshot.
    /// ComputeSelfProjectsAsync compares snapshots by reference, so an unchanged Current is not
    /// reapplied.
    /// </summary>
    private void WireSelfProjectsScan(MeshProjectInventory inventory)
    {
        // Refresh only when stale, at the window's existing poll cadence.
        SelfProjectsScan = _ =>
        {
            // Synchronous refresh on the calling thread; the Task is already completed when
            // returned.
            inventory.RefreshIfStale(SelfProjectsTtl);
            return Task.FromResult(inventory.Current);
        };
    }

    /// <summary>
    /// Staleness limit passed to RefreshIfStale; two minutes spans about 24 five-second ticks.
    /// </summary>
    private static readonly TimeSpan SelfProjectsTtl = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The last snapshot object applied per own-machine id, compared by reference.
    /// </summary>
    private readonly Dictionary<string, ProjectInventorySnapshot> _selfProjectsApplied = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps a slow scan from overlapping the next tick's scan for the same id.
    /// </summary>
    private readonly HashSet<string> _projectsScanInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Applies the self project inventory to the own-machine row; an unchanged snapshot is
    /// not re-applied.
    /// </summary>
    private async Task ComputeSelfProjectsAsync(MachineRow row)
    {
        // Applies the own machine's project inventory to its row, skipping a snapshot already
        // applied.
        string machineId = row.MachineId;
        // Read once into a local, so a reassignment during the await can't change which seam this
        // call uses.
        Func<CancellationToken, Task<ProjectInventorySnapshot>>? scan = SelfProjectsScan;
        if (scan is null || string.IsNullOrEmpty(machineId) || !_projectsScanInFlight.Add(machineId))
            return;
        try
        {
            ProjectInventorySnapshot snapshot = await scan(_cts.Token);
            // The same object as last applied is skipped, so the ObservableCollection isn't
            // cleared and refilled on every tick.
            if (_selfProjectsApplied.TryGetValue(machineId, out ProjectInventorySnapshot? applied)
                && ReferenceEquals(applied, snapshot)) return;
            if (_rows.TryGetValue(machineId, out MachineRow? liveRow))
            {
                // Recorded only when a live row received the snapshot, so a row that appears later
                // still gets it.
                _selfProjectsApplied[machineId] = snapshot;
                // Own-machine rows are never last-known.
                liveRow.SetProjects(snapshot.Projects, snapshot.ScannedRoot, snapshot.Note, lastKnown: false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"self projects scan failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally { _projectsScanInFlight.Remove(machineId); }
    }

    /// <summary>
    /// Short-circuit AND: the first missing or non-numeric field stops the parse and returns false.
    /// For example, {"sessionUtilization":0.4,"weeklyUtilization":"x"} returns false and the row
    /// shows unavailable.
    /// </summary>
    private static bool TryParseUsage(object? data, out double session, out double weekly, out double daily)
    {
        session = weekly = daily = 0;
        if (data is not JsonElement el || el.ValueKind != JsonValueKind.Object) return false;

        return TryReadDouble(el, "sessionUtilization", out session)
            && TryReadDouble(el, "weeklyUtilization", out weekly)
            && TryReadDouble(el, "dailyUtilization", out daily);
    }

    /// <summary>
    /// Only a JSON number is accepted; a numeric string such as "0.5" fails.
    /// </summary>
    private static bool TryReadDouble(JsonElement el, string name, out double value)
    {
        value = 0;
        return el.TryGetProperty(name, out JsonElement v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out value);
    }

    /// <summary>
    /// Asks the node to update itself through machine.update and shows the formatted outcome on the
    /// row.
    /// </summary>
    private async Task RunUpdateAsync(MachineRow row)
    {
        // IsUpdating, which the command's CanExecute reads, stays set until the finally.
        row.BeginUpdate();
        try
        {
            // Sent through _mesh directly rather than through an injectable seam.
            MeshResultFrame result = await _mesh.SendCommandAsync("machine.update", row.MachineId, null, _cts.Token);
            // Only an Ok reply whose data is a JSON object is parsed. Any other result, including
            // Ok with no object, goes to the error mapping.
            if (result.Ok && result.Data is JsonElement data && data.ValueKind == JsonValueKind.Object)
            {
                // The outcome defaults to Failed when missing or unrecognized.
                var (outcome, current, available, note) = ParseUpdateResult(data);
                row.ShowUpdateStatus(MachineUpdateStatusFormatter.Describe(outcome, current, available), note);
                // Drop the now-stale describe entry so the next poll re-fetches a fresh
                // machine.describe with the new version.
                if (outcome == MachineUpdateOutcome.Updated)
                    _describeCache.Remove(row.MachineId);

                // Both caches are only dropped here, not refetched. The next Refresh with the row
                // online fetches fresh readings.
                if (outcome == MachineUpdateOutcome.Updated)
                {
                    // The dependency reading may change with the new version as well.
                    _dependencyCache.Remove(row.MachineId);
                }
            }
            else
            {
                // Maps the error code to a fixed status, without any node message.
                row.ShowUpdateStatus(MapErrorCode(result.Error?.Code), null);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, as on window close, clears the status instead of reporting a failure.
            row.ClearUpdateStatus();
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException from the send is shown as "Update not available".
            row.ShowUpdateStatus("Update not available", null);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"machine.update failed: {ex.GetType().Name}: {ex.Message}");
            // Any other exception shows "Node offline"; its details go to the log only.
            row.ShowUpdateStatus("Node offline", null);
        }
        finally
        {
            row.EndUpdate();
        }
    }

    /// <summary>
    /// Kept as a thin wrapper so update error wording stays in MachineUpdateStatusFormatter.
    /// </summary>
    private static string MapErrorCode(string? code) =>
        MachineUpdateStatusFormatter.MapUpdateErrorCode(code);

    /// <summary>
    /// Rotates one row's key and returns an outcome for the Rotate all summary.
    /// </summary>
    private async Task<RotateRowOutcome> RunRotateAsync(MachineRow row)
    {
        // Offline or already-rotating rows return Skipped without touching their status. This also
        // keeps Rotate all from restarting a row that a click already started.
        if (!row.Online || row.IsRotating) return RotateRowOutcome.Skipped;
        row.BeginRotate();
        try
        {
            // The own row never goes over the relay; it uses the RotateSelf seam.
            if (IsSelfMachine(row.MachineId))
            {
                RotateResult selfResult = await RotateSelf(_cts.Token);
                // Checked in this order: Unavailable, AlreadyRotated, Ok, then generic failure.
                if (selfResult.Unavailable)
                {
                    row.ShowRotateStatus(selfResult.Error ?? "Rotation is not available on this build.", isError: false);
                    return RotateRowOutcome.Unavailable;
                }
                if (selfResult.AlreadyRotated)
                {
                    row.ShowRotateStatus(AlreadyRotatedGuidance, isError: true);
                    return RotateRowOutcome.Failed;
                }
                if (selfResult.Ok)
                {
                    row.ShowRotateStatus("Key rotated", isError: false);
                    return RotateRowOutcome.Ok;
                }
                row.ShowRotateStatus(selfResult.Error ?? "Rotate failed", isError: true);
                return RotateRowOutcome.Failed;
            }

            // Peer rows send machine.rotateToken without a payload, and the reply frame decides
            // the outcome.
            MeshResultFrame result = await RotateRemoteSend(RotateTokenMethod, row.MachineId, null, _cts.Token);
            return ApplyRotateFrame(row, result);
        }
        catch (OperationCanceledException)
        {
            // Cancelled rotations clear status and count as Skipped, so they drop out of the
            // summary.
            row.ClearRotateStatus();
            return RotateRowOutcome.Skipped;
        }
        catch (InvalidOperationException)
        {
            row.ShowRotateStatus("Rotate not available", isError: true);
            return RotateRowOutcome.Failed;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"machine.rotateToken failed: {ex.GetType().Name}");
            row.ShowRotateStatus("Node offline", isError: true);
            return RotateRowOutcome.Failed;
        }
        finally
        {
            row.EndRotate();
        }
    }

    /// <summary>
    /// Failed frames show the theft guidance for UNAUTHORIZED (compared case-insensitively) and the
    /// relay's message otherwise. For Ok frames, alreadyRotated beats ok. For example,
    /// {"ok":true,"alreadyRotated":true} gives Failed with the guidance.
    /// </summary>
    private static RotateRowOutcome ApplyRotateFrame(MachineRow row, MeshResultFrame frame)
    {
        if (!frame.Ok)
        {
            if (IsUnauthorized(frame.Error?.Code)) row.ShowRotateStatus(AlreadyRotatedGuidance, isError: true);
            else row.ShowRotateStatus(frame.Error?.Message ?? "Rotate failed", isError: true);
            return RotateRowOutcome.Failed;
        }

        var (ok, message, alreadyRotated) = ParseRotateOutcome(frame.Data);
        if (alreadyRotated)
        {
            row.ShowRotateStatus(AlreadyRotatedGuidance, isError: true);
            return RotateRowOutcome.Failed;
        }

        if (ok)
        {
            row.ShowRotateStatus(string.IsNullOrWhiteSpace(message) ? "Key rotated" : message, isError: false);
            return RotateRowOutcome.Ok;
        }

        row.ShowRotateStatus(string.IsNullOrWhiteSpace(message) ? "Rotate failed" : message, isError: true);
        return RotateRowOutcome.Failed;
    }

    private static bool IsUnauthorized(string? code) =>
        string.Equals(code, "UNAUTHORIZED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the JSON literal true counts for ok and alreadyRotated; a string "true" or 1 reads as
    /// false. A non-object payload gives (false, null, false), which ApplyRotateFrame shows as
    /// "Rotate failed".
    /// </summary>
    private static (bool Ok, string? Message, bool AlreadyRotated) ParseRotateOutcome(object? data)
    {
        if (data is not JsonElement el || el.ValueKind != JsonValueKind.Object) return (false, null, false);
        bool ok = el.TryGetProperty("ok", out JsonElement o) && o.ValueKind == JsonValueKind.True;
        bool already = el.TryGetProperty("alreadyRotated", out JsonElement a) && a.ValueKind == JsonValueKind.True;
        return (ok, ReadString(el, "message"), already);
    }

    /// <summary>Sequential fan-out: rotate each online row in roster order.</summary>
    private async Task RunRotateAllAsync()
    {
        // The flag is set before the first await, so a click landing during the sequence sees it.
        if (_rotatingAll) return;
        _rotatingAll = true;
        RotateAllButton.IsEnabled = false;

        try
        {
            // Taken from the current roster in its own order, not the sorted display order.
            List<MeshMachineInfo> online = _mesh.Machines.Where(m => m.Online).ToList();
            if (online.Count == 0)
            {
                ShowRotateAllSummary("No online machines to rotate.");
                return;
            }

            var outcomes = new List<string>();
            foreach (MeshMachineInfo machine in online)
            {
                // Machines that have no row yet, because the roster is newer than the last
                // Refresh, are skipped.
                if (!_rows.TryGetValue(machine.MachineId, out MachineRow? row)) continue;
                // Awaited one at a time, so at most one rotation request is outstanding.
                RotateRowOutcome outcome = await RunRotateAsync(row);
                string? tag = outcome switch
                {
                    RotateRowOutcome.Ok => "ok",
                    RotateRowOutcome.Failed => "failed",
                    RotateRowOutcome.Unavailable => "n/a",
                    _ => null,
                };
                if (tag is not null) outcomes.Add($"{row.Descriptor}: {tag}");
            }

            // If every row was skipped, for example offline in the window's copy or cancelled, the
            // summary reads as if no machines were online.
            ShowRotateAllSummary(outcomes.Count == 0
                ? "No online machines to rotate."
                : $"Rotate all — {string.Join("; ", outcomes)}");
        }
        finally
        {
            // Always restores the guard and the button, including after a failed rotation.
            _rotatingAll = false;
            RotateAllButton.IsEnabled = true;
        }
    }

    private void ShowRotateAllSummary(string text)
    {
        RotateAllSummary.Text = text;
        RotateAllSummary.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Runs install or update of the CLI dependency on a node and shows the outcome on the row.
    /// </summary>
    private async Task RunInstallDependencyAsync(MachineRow row, NodeDependencyAction action)
    {
        row.BeginInstallDependency(action);
        try
        {
            // Two fixed payloads; only the action word differs.
            object payload = action == NodeDependencyAction.Install
                ? new { dependency = "claudeCli", action = "install" }
                : new { dependency = "claudeCli", action = "update" };

            // Uses NodeMethods.InstallDependencyClientBudget as this call's own client-side
            // timeout.
            MeshResultFrame result = await InstallDependencySend(
                "node.installDependency", row.MachineId, payload,
                NodeMethods.InstallDependencyClientBudget, _cts.Token);

            if (result.Ok && result.Data is JsonElement el && el.ValueKind == JsonValueKind.Object)
            {
                // The reported version is parsed but not shown; only the outcome and the message
                // are.
                var (outcome, _, message) = ParseDependencyResult(el);
                row.ShowDependencyOutcome(NodeDependencyFormatter.DescribeOutcome(outcome), message);
                // Success outcomes drop the cached reading so the next Refresh reads dependencies
                // again; the current display is not changed here.
                if (IsSuccessDependencyOutcome(outcome)) _dependencyCache.Remove(row.MachineId);
            }
            else
            {
                // A failed or non-object reply shows the action's failure text, together with the
                // relay's message if there is one.
                row.ShowDependencyOutcome(action == NodeDependencyAction.Install
                    ? "Install failed" : "Update failed", result.Error?.Message);
            }
        }
        catch (OperationCanceledException)
        {
            row.ClearDependencyOutcome();
        }
        catch (InvalidOperationException)
        {
            row.ShowDependencyOutcome("Not available", null);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"node.installDependency failed: {ex.GetType().Name}");
            row.ShowDependencyOutcome("Node offline", null);
        }
        finally
        {
            row.EndInstallDependency();
        }
    }

    /// <summary>
    /// A missing or unrecognized outcome stays Unknown, matched case-insensitively; a missing
    /// message becomes an empty string.
    /// </summary>
    private static (NodeDependencyOutcome Outcome, string? Version, string Message) ParseDependencyResult(JsonElement el)
    {
        var outcome = NodeDependencyOutcome.Unknown;
        if (el.TryGetProperty("outcome", out JsonElement o) && o.ValueKind == JsonValueKind.String
            && Enum.TryParse(o.GetString(), ignoreCase: true, out NodeDependencyOutcome n))
            outcome = n;
        return (outcome, ReadString(el, "version"), ReadString(el, "message") ?? "");
    }

    /// <summary>
    /// Already up to date counts as success too, so the cached reading is refreshed after it.
    /// </summary>
    private static bool IsSuccessDependencyOutcome(NodeDependencyOutcome o)
        => o is NodeDependencyOutcome.Installed or NodeDependencyOutcome.Updated or NodeDependencyOutcome.AlreadyUpToDate;

    /// <summary>
    /// Validation comes first, then the blank-without-seed guard, then the own machine saves
    /// locally while a peer gets settings.update. For example, a blank box on a row whose root was
    /// never reported stops at "Nothing to save".
    /// </summary>
    private async Task SaveProjectsRootAsync(MachineRow row)
    {
        (bool valid, string? storedValue, string? error) = PathHelper.ValidateNewProjectsRoot(row.RootEditText);
        // The validator's error text is shown; a null error falls back to a generic message.
        if (!valid)
        {
            row.ShowProjectsRootStatus(error ?? "The path is not valid.");
            return;
        }

        // A blank box is allowed only after a root was seeded, so clearing a known root is
        // possible but a first-time blank is not.
        if (string.IsNullOrWhiteSpace(row.RootEditText) && !row.HasSeededRoot)
        {
            // Harmless no-op guard: this machine hasn't reported its current root yet,
            // so there's nothing safe to write back.
            row.ShowProjectsRootStatus("Nothing to save",
                "This machine has not reported its current projects root — enter a folder to set one.");
            return;
        }

        // The own machine saves synchronously and without the Saving… state.
        if (IsSelfMachine(row.MachineId))
        {
            SaveSelfProjectsRoot(row, storedValue);
            return;
        }

        row.BeginSaveProjectsRoot();
        try
        {
            // The validator's stored value is preferred; the raw box text is sent only when
            // validation returned none.
            MeshResultFrame result = await SettingsUpdateSend(
                "settings.update", row.MachineId,
                new { key = "NewProjectsRoot", value = storedValue ?? row.RootEditText }, _cts.Token);
            // A successful reply only confirms the write; the displayed root changes when a later
            // describe reports it.
            if (result.Ok)
            {
                // The node picks up the new root on its own scheduled project refresh.
                row.ShowProjectsRootStatus("Saved", "The node refreshes its project list on its own schedule (about every 15 minutes).");
            }
            else
            {
                row.ShowProjectsRootStatus("Save failed", result.Error?.Message);
            }
        }
        catch (OperationCanceledException)
        {
            row.ClearProjectsRootStatus();
        }
        catch (InvalidOperationException)
        {
            row.ShowProjectsRootStatus("Save not available");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"settings.update NewProjectsRoot failed: {ex.GetType().Name}");
            row.ShowProjectsRootStatus("Node offline");
        }
        finally
        {
            row.EndSaveProjectsRoot();
        }
    }

    /// <summary>
    /// Writes the validated root straight through the local <see cref="SettingsService"/> — this
    /// process is the one that reads settings.json.
    /// </summary>
    private void SaveSelfProjectsRoot(MachineRow row, string? stored)
    {
        // Without both settings objects nothing is written and the row status is left unchanged.
        if (_settings is null || _settingsService is null)
            return;

        // A null stored value is written as is. The box is then reset to the effective root, which
        // falls back to the default.
        _settings.NewProjectsRoot = stored;
        _settingsService.Save(_settings);
        row.ShowProjectsRootStatus("Saved", "New projects on this machine will use this folder.");
        // ResetRootEditTextTo bypasses the sticky seed, so the box shows the root now in effect
        // rather than the raw entry.
        row.ResetRootEditTextTo(PathHelper.EffectiveNewProjectsRoot(_settings.NewProjectsRoot));
    }

    /// <summary>
    /// Four sign-in commands for one row. Start is blocked while a code is awaited, submit needs a
    /// non-blank code, cancel needs a session id, and copy needs a URL. IsSigningIn blocks start,
    /// submit and cancel together.
    /// </summary>
    private void WireSignInCommands(MachineRow row)
    {
        row.SignInCommand = new AsyncRelayCommand(
            () => RunSignInAsync(row),
            () => row.Online && !row.IsSigningIn && !row.IsAwaitingCode);
        row.SubmitCodeCommand = new AsyncRelayCommand(
            () => SubmitLoginCodeAsync(row),
            () => row.IsAwaitingCode && !row.IsSigningIn && !string.IsNullOrWhiteSpace(row.SignInCode));
        row.CancelSignInCommand = new AsyncRelayCommand(
            () => CancelSignInAsync(row),
            () => row.HasCancellableSignIn && !row.IsSigningIn);
        row.CopyUrlCommand = new RelayCommand(
            () => CopyLoginUrl(row),
            () => !string.IsNullOrEmpty(row.LoginUrl));
    }

    /// <summary>
    /// Asks the node to start a login. A usable reply has a session id, a login URL and a
    /// non-terminal state; the row then waits for a pasted code, and the URL opens in this
    /// machine's own browser profile.
    /// </summary>
    private async Task RunSignInAsync(MachineRow row)
    {
        row.BeginSignIn();
        try
        {
            // NodeLoginMethods.StartClientBudget is this call's timeout, separate from the
            // 30-second status and cancel timeout.
            MeshResultFrame result = await SignInSend(
                "node.login.start", row.MachineId, null, NodeLoginMethods.StartClientBudget, _cts.Token);
            // If the row left _rows or was replaced during the await, the reply is not applied.
            if (!IsLiveSignInRow(row)) return;

            if (result.Ok && result.Data is JsonElement data && data.ValueKind == JsonValueKind.Object)
            {
                var (sessionId, loginUrl, state) = ParseLoginStart(data);
                // State must be non-terminal: a reply with a URL but state "ok" or "failed" falls
                // to the terminal branch.
                if (!string.IsNullOrWhiteSpace(sessionId) && !string.IsNullOrWhiteSpace(loginUrl) && !IsTerminalLoginState(state))
                {
                    // A URL that isn't absolute http or https fails the attempt. The session id is
                    // kept so that Cancel can still tell the node to drop it.
                    if (!IsLaunchableLoginUrl(loginUrl, out _))
                    {
                        row.SetSessionId(sessionId);
                        row.ShowSignInFailed("The node returned an invalid login URL.");
                        return;
                    }

                    // The row enters awaiting-code before the browser opens, so the URL and its
                    // copy control are in place even if launching fails.
                    row.EnterAwaitingCode(sessionId, loginUrl);
                    // Per-machine browser identity: this row's own persistent profile directory.
                    string profileDir = OAuthBrowserLauncher.GetMachineProfileDir(row.MachineId);
                    try { OpenLoginUrlInBrowser(loginUrl, profileDir); }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("MESH_CLIENT", $"login browser launch failed: {ex.GetType().Name}");
                    }
                }
                else if (IsTerminalLoginState(state))
                {
                    // A terminal state in the start reply: the session is recorded and the row
                    // fails, with its own wording for "expired".
                    row.SetSessionId(sessionId);
                    row.ShowSignInFailed(string.Equals(state, "expired", StringComparison.OrdinalIgnoreCase)
                        ? "The sign-in session expired."
                        : "The node could not start a Claude sign-in.");
                }
                else
                {
                    // A non-terminal reply missing a session id or URL; no session is recorded.
                    row.ShowSignInFailed("The node did not return a login URL.");
                }
            }
            else
            {
                row.ShowSignInFailed(result.Error?.Message ?? "Sign-in is not available.");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation only clears the status texts; the sign-in state is left as it was.
            row.ClearSignIn();
        }
        catch (InvalidOperationException)
        {
            row.ShowSignInFailed("Sign-in is not available.");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"node.login.start failed: {ex.GetType().Name}");
            row.ShowSignInFailed("Sign-in failed.");
        }
        finally
        {
            row.EndSignIn();
        }
    }

    /// <summary>
    /// Sends the pasted code for the row's session, then hands off to the status poll for the final
    /// verdict.
    /// </summary>
    private async Task SubmitLoginCodeAsync(MachineRow row)
    {
        string? sessionId = row.SessionId;
        string? code = row.SignInCode;
        // Both a session and a code are required; otherwise nothing is sent and the busy flag is
        // never set.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(code)) return;

        row.BeginSubmit();
        try
        {
            MeshResultFrame result = await SignInSend(
                "node.login.submitCode", row.MachineId, new { sessionId, code },
                NodeLoginMethods.SubmitCodeClientBudget, _cts.Token);
            // A rejected submit doesn't end the flow here. Its message goes to the status poll,
            // which uses it only if polling also fails.
            if (!IsLiveSignInRow(row)) return;

            // An accepted code is confirmed through the status poll; a submit-level
            // failure is passed along for it to report.
            await PollLoginStatusUntilTerminalAsync(row, result.Ok ? null : result.Error?.Message ?? "Sign-in failed.");
        }
        catch (OperationCanceledException)
        {
            row.ClearSignIn();
        }
        catch (InvalidOperationException)
        {
            row.ShowSignInFailed("Sign-in is not available.");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"node.login.submitCode failed: {ex.GetType().Name}");
            row.ShowSignInFailed("Sign-in failed.");
        }
        finally
        {
            row.EndSubmit();
        }
    }

    /// <summary>
    /// Polls node.login.status until "ok", "failed" or "expired", up to SignInStatusMaxPolls times
    /// with SignInStatusPollDelayMs between polls. With the defaults of 300 and 1000 ms, that is at
    /// least about five minutes before it gives up.
    /// </summary>
    private async Task PollLoginStatusUntilTerminalAsync(MachineRow row, string? submitFailure = null)
    {
        string? sessionId = row.SessionId;
        // Without a session there is nothing to poll, so the submit failure, if any, becomes the
        // verdict.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            row.ShowSignInFailed(submitFailure ?? "Sign-in failed.");
            return;
        }

        int consecutiveFailures = 0;
        // Each attempt waits for its reply, up to DefaultSignInTimeout, and then for the delay;
        // any other state, such as one still in progress, loops.
        for (int attempt = 0; attempt < SignInStatusMaxPolls; attempt++)
        {
            MeshResultFrame status = await SignInSend(
                "node.login.status", row.MachineId, new { sessionId }, DefaultSignInTimeout, _cts.Token);
            if (!IsLiveSignInRow(row)) return;

            // A reply counts as a miss unless it is Ok with an object payload.
            JsonElement? data = status.Ok && status.Data is JsonElement element && element.ValueKind == JsonValueKind.Object
                ? element : null;
            if (data is null)
            {
                // For example, misses on five polls in a row fail on the fifth; miss, miss, reply,
                // miss resets the count and starts again from one.
                if (++consecutiveFailures >= MaxConsecutiveStatusFailures)
                {
                    row.ShowSignInFailed(status.Error?.Message ?? submitFailure ?? "Sign-in failed.");
                    return;
                }

                row.ShowSignInRetrying();
            }
            else
            {
                consecutiveFailures = 0;
                var (state, email, error) = ParseLoginStatus(data.Value);
                // States are compared case-insensitively; "ok" reports the email if the node sent
                // one.
                if (string.Equals(state, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    row.ShowSignInDone(email);
                    OnSignInSucceeded(row.MachineId);
                    return;
                }
                if (string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    row.ShowSignInFailed(error ?? "Sign-in failed.");
                    return;
                }
                if (string.Equals(state, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    row.ShowSignInFailed(error ?? "The sign-in session expired.");
                    return;
                }
            }

            // A delay of 0 polls back to back. The delay honours the window token, so closing ends
            // the loop through cancellation.
            if (SignInStatusPollDelayMs > 0)
                await Task.Delay(SignInStatusPollDelayMs, _cts.Token);
        }

        // Reached only after all polls ran without a terminal state.
        row.ShowSignInFailed("Sign-in did not complete in time.");
    }

    /// <summary>
    /// Sign-in can change what a node reports, so describe and dependency readings are dropped.
    /// Account and dependencies are fetched again now, while describe waits for the next Refresh.
    /// </summary>
    private void OnSignInSucceeded(string machineId)
    {
        _describeCache.Remove(machineId);
        _dependencyCache.Remove(machineId);
        RefreshHostCapabilities();

        if (_rows.TryGetValue(machineId, out MachineRow? row))
        {
            FetchAccountAsync(row);
            FetchDependenciesAsync(row);
        }
    }

    /// <summary>
    /// Tells the node to drop the row's login session. Whatever the reply, a row still in _rows
    /// ends up cancelled.
    /// </summary>
    private async Task CancelSignInAsync(MachineRow row)
    {
        string? sessionId = row.SessionId;
        // No session means the node never holds one, so the row is marked cancelled without a
        // request.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            row.ShowSignInCancelled();  // never started (start failed/expired) — nothing to tell the node
            return;
        }

        row.BeginCancel();
        try
        {
            // The reply is ignored; any failure still ends in the cancelled state below.
            await SignInSend("node.login.cancel", row.MachineId, new { sessionId }, DefaultSignInTimeout, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"node.login.cancel failed: {ex.GetType().Name}");
        }
        finally
        {
            // EndSignIn clears the busy flag set by BeginCancel. Only a row still in _rows is then
            // marked cancelled, which also clears its session id.
            row.EndSignIn();
            if (IsLiveSignInRow(row))
                row.ShowSignInCancelled();
        }
    }

    /// <summary>
    /// Fire-and-forget node-side cancel for a login flow this window is about
    /// to drop from its own UI state — not awaited on purpose: those callers
    /// (vanished-row removal on a roster refresh, window close) have no
    /// anchor <c>row</c> left to reflect a result onto, and both treat a
    /// failure here as swallowable.
    /// </summary>
    private void FireForgetLoginFlow(string machineId, string sessionId, CancellationToken ct)
    {
        // A synchronous throw from the seam ends the attempt quietly.
        Task<MeshResultFrame> task;
        try
        {
            task = SignInSend("node.login.cancel", machineId, new { sessionId }, DefaultSignInTimeout, ct);
        }
        catch
        {
            return;
        }

        // Reading t.Exception marks a faulted task's exception as observed, so it is not reported
        // as unobserved when the task is collected.
        task.ContinueWith(
            t => { _ = t.Exception; },
            TaskScheduler.Default);
    }

    /// <summary>
    /// Copies the login URL held by the row; an empty one is ignored.
    /// </summary>
    private void CopyLoginUrl(MachineRow row)
    {
        string? state = row.LoginUrl;
        if (!string.IsNullOrEmpty(state)) CopyToClipboard(state);
    }

    /// <summary>
    /// Compares references, not just ids: a row removed and recreated for the same id is a
    /// different object, so replies for the old one are dropped.
    /// </summary>
    private bool IsLiveSignInRow(MachineRow row) =>
        _rows.TryGetValue(row.MachineId, out MachineRow? live) && ReferenceEquals(live, row);

    /// <summary>
    /// Compared case-insensitively against the three end states that both the start and status
    /// replies use.
    /// </summary>
    private static bool IsTerminalLoginState(string? state) =>
        string.Equals(state, "ok", StringComparison.OrdinalIgnoreCase)
        || string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase)
        || string.Equals(state, "expired", StringComparison.OrdinalIgnoreCase);

    private static (string? SessionId, string? LoginUrl, string? State) ParseLoginStart(JsonElement el) =>
        (ReadString(el, "sessionId"), ReadString(el, "loginUrl"), ReadString(el, "state"));

    private static (string? State, string? Email, string? Error) ParseLoginStatus(JsonElement el) =>
        (ReadString(el, "state"), ReadString(el, "email"), ReadString(el, "error"));

    private async Task RunForgetAsync(MachineRow row)
    {
        // Re-checked: Refresh can re-evaluate CanForget between the command's
        // CanExecute and this call, and disable-on-unreadable-identity must win.
        if (!row.CanForget) return;
        // The first confirmation uses the policy's standard wording; answering No ends the forget
        // here.
        if (!ConfirmForget(ForgetMachinePolicy.BuildStandardConfirmation(row.Descriptor), "Forget machine")) return;

        // The modal's wall-clock time can span a roster change — the row must
        // still be live before the second dialog is shown.
        if (!IsLiveRow(row)) return;
        // The policy decides from Online whether a second, online-specific confirmation is needed.
        if (ForgetMachinePolicy.RequiresOnlineConfirmation(row.Online)
            && !ConfirmForget(ForgetMachinePolicy.BuildOnlineConfirmation(row.Descriptor), "Machine is online"))
        {
            return;
        }

        // Same rule across the second modal's own (possibly longer) wait, before
        // the Unenroll request is committed to the wire.
        if (!IsLiveRow(row)) return;
        row.BeginForget();
        try
        {
            UnenrollResult result = await ForgetUnenroll(row.MachineId, _cts.Token);
            // On success only the status is cleared; the row disappears on a later Refresh once
            // the roster no longer lists it.
            if (result.Ok)
            {
                row.ClearForgetStatus();
            }
            else
            {
                row.ShowForgetStatus(result.Error ?? "Forget failed", isError: true);
            }
        }
        catch (OperationCanceledException)
        {
            row.ClearForgetStatus();
        }
        catch (InvalidOperationException)
        {
            row.ShowForgetStatus("Forget not available", isError: true);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"mesh unenroll failed: {ex.GetType().Name}: {ex.Message}");
            row.ShowForgetStatus("Forget failed", isError: true);
        }
        finally
        {
            row.EndForget();
        }
    }

    /// <summary>
    /// Like IsLiveSignInRow, but also requires CanForget, so losing self identity during a dialog
    /// ends the forget.
    /// </summary>
    private bool IsLiveRow(MachineRow row) =>
        _rows.TryGetValue(row.MachineId, out MachineRow? live) && ReferenceEquals(live, row) && row.CanForget;

    /// <summary>
    /// Approve and decline share one path; the flag picks the seam and the status texts.
    /// </summary>
    private async Task RunApprovalAsync(MachineRow row, bool approve)
    {
        // Pending is rechecked because the roster may have changed between the click and this
        // call.
        if (!row.IsPending) return;
        row.BeginApprovalAction(approve);
        try
        {
            MachineApprovalResult result = approve
                ? await ApproveSend(row.MachineId, _cts.Token)
                : await DeclineSend(row.MachineId, _cts.Token);
            if (result.Ok)
            {
                row.ShowApprovalActionStatus(approve ? "Approved" : "Declined", isError: false);
            }
            else
            {
                row.ShowApprovalActionStatus(result.Error ?? (approve ? "Approve failed" : "Decline failed"), isError: true);
            }
        }
        catch (OperationCanceledException)
        {
            row.ClearApprovalActionStatus();
        }
        catch (InvalidOperationException)
        {
            row.ShowApprovalActionStatus(approve ? "Approve not available" : "Decline not available", isError: true);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"machine {(approve ? "approve" : "decline")} failed: {ex.GetType().Name}: {ex.Message}");
            row.ShowApprovalActionStatus(approve ? "Approve failed" : "Decline failed", isError: true);
        }
        finally
        {
            row.EndApprovalAction();
        }
    }

    /// <summary>
    /// Parsed with invariant culture, as UTC when no offset is given; blank or unparseable values
    /// count as not recent. For example, 3 days old is recent and 8 days is not, and a future
    /// timestamp gives a negative age and counts as recent.
    /// </summary>
    private static bool IsRecentlyCreated(string? createdAt)
    {
        if (string.IsNullOrWhiteSpace(createdAt)) return false;
        return DateTimeOffset.TryParse(
                   createdAt,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal
                   | System.Globalization.DateTimeStyles.AdjustToUniversal,
                   out DateTimeOffset created)
               && DateTimeOffset.UtcNow - created <= TimeSpan.FromDays(7);
    }

    /// <summary>
    /// Reads the order actually bound to the list, which a disconnected Refresh leaves unchanged.
    /// </summary>
    internal IReadOnlyList<string> RowOrderForTest() =>
        (MachinesList.ItemsSource as IEnumerable<MachineRow>)?.Select(r => r.MachineId).ToList()
        ?? (IReadOnlyList<string>)Array.Empty<string>();

    internal bool IsPendingForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.IsPending;

    internal bool IsNewForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.IsNew;

    internal string JoinedViaTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.JoinedViaText : "";

    internal string LastSeenFromTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.LastSeenFromText : "";

    internal ICommand? ApproveCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ApproveCommand : null;

    internal ICommand? DeclineCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.DeclineCommand : null;

    internal string ApprovalActionStatusTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ApprovalActionStatusText : "";

    internal bool IsApprovalActionErrorForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.IsApprovalActionError;

    internal Task RunApproveForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? RunApprovalAsync(row, approve: true) : Task.CompletedTask;

    internal Task RunDeclineForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? RunApprovalAsync(row, approve: false) : Task.CompletedTask;

    /// <summary>
    /// Runs the same reconcile as a roster change, synchronously and without the dispatcher hop.
    /// </summary>
    internal void RefreshForTest() => Refresh();

    // Internal seams below expose view-model state only.

    internal bool HasRowForTest(string machineId) => _rows.ContainsKey(machineId);

    internal ICommand? ForgetCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ForgetCommand : null;

    internal bool CanForgetForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.CanForget;

    internal string ForgetStatusTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ForgetStatusText : "";

    internal bool IsForgetErrorForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.IsForgetError;

    internal Task RunForgetForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? RunForgetAsync(row) : Task.CompletedTask;

    internal ICommand? RotateKeyCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.RotateKeyCommand : null;

    internal string RotateKeyTooltipForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.RotateKeyTooltip : "";

    internal bool IsRotatingForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.IsRotating;

    internal string RotateStatusTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.RotateStatusText : "";

    internal bool IsRotateErrorForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.IsRotateError;

    internal Task RunRotateForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? RunRotateAsync(row) : Task.CompletedTask;

    internal Task RunRotateAllForTest() => RunRotateAllAsync();

    internal string RotateAllSummaryTextForTest() => RotateAllSummary.Text;

    internal string UsageTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.UsageText : "";

    internal UsageState UsageStateForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.UsageState : UsageState.NotAsked;

    internal string? UsageReasonForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.UsageReason : null;

    internal Task FetchUsageForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? FetchUsageAsync(row) : Task.CompletedTask;

    internal Task ComputeSelfUsageForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? ComputeSelfUsageAsync(row) : Task.CompletedTask;

    internal string AccountTextForTest(string machineId) => _rows.TryGetValue(machineId, out MachineRow? row) ? row.AccountText : "";

    internal AccountState AccountStateForTest(string machineId) => _rows.TryGetValue(machineId, out MachineRow? row) ? row.AccountState : AccountState.NotAsked;

    internal string? AccountReasonForTest(string machineId) => _rows.TryGetValue(machineId, out MachineRow? row) ? row.AccountReason : null;

    internal Task FetchAccountForTest(string machineId) => _rows.TryGetValue(machineId, out MachineRow? row) ? FetchAccountAsync(row) : Task.CompletedTask;

    internal Task ComputeSelfAccountForTest(string machineId) => _rows.TryGetValue(machineId, out MachineRow? row) ? ComputeSelfAccountAsync(row) : Task.CompletedTask;

    internal void PollMetricsForTest() => PollMetrics();

    internal NodeDependencyReadState? DependencyReadStateForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.DependencyState : null;

    internal (string Headline, string CliText, string LoginText, string NodeText) DependencyTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row)
            ? (row.DependencyHeadline, row.DependencyCliText, row.DependencyLoginText, row.DependencyNodeText)
            : ("", "", "", "");

    internal Task FetchDependenciesForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? FetchDependenciesAsync(row) : Task.CompletedTask;

    internal Task RunInstallDependencyForTest(string machineId, NodeDependencyAction action) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? RunInstallDependencyAsync(row, action) : Task.CompletedTask;

    internal ICommand? InstallClaudeCliCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.InstallClaudeCliCommand : null;

    internal ICommand? UpdateClaudeCliCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.UpdateClaudeCliCommand : null;

    internal bool ShowInstallClaudeCliButtonForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.ShowInstallClaudeCliButton;

    internal bool ShowUpdateClaudeCliButtonForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.ShowUpdateClaudeCliButton;

    internal string DependencyOutcomeTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.DependencyOutcomeText : "";

    internal string DependencyMessageTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.DependencyMessageText : "";

    /// <summary>
    /// Seam for the <c>machine.describe</c> <c>projects</c>/<c>scannedRoot</c>/<c>projectsNote</c>
    /// parsing — proves the wire-model mapping (including the scan-failed branch) without a live relay.
    /// </summary>
    internal static (IReadOnlyList<MeshProjectDescriptor> Projects, string? ScannedRoot, string? Note) ParseDescribeProjectsForTest(JsonElement el)
    {
        // Goes through the full describe parser, so it also covers the non-object and bad-item
        // paths.
        MachineDescribeInfo info = ParseDescribe(el);
        return (info.Projects, info.ScannedRoot, info.ProjectsNote);
    }

    /// <summary>
    /// Seam for the <c>machine.describe</c> <c>lastRollback</c> parsing, proven here without a
    /// live relay.
    /// </summary>
    internal static NodeRollbackEvent? ParseDescribeRollbackForTest(JsonElement el) => ParseDescribe(el).LastRollback;

    /// <summary>Seam that seeds the describe cache for a projects-bearing describe reply.</summary>
    internal void SeedDescribeProjectsCacheForTest(
        string machineId,
        IReadOnlyList<MeshProjectDescriptor> projects,
        string? scannedRoot,
        string? projectsNote) =>
        _describeCache[machineId] = new MachineDescribeInfo(null, null, Array.Empty<string>(), projects, scannedRoot, projectsNote, null);

    /// <summary>
    /// Seam for the self-path refresh (WireSelfProjectsScan / ComputeSelfProjectsAsync).
    /// </summary>
    internal Task ComputeSelfProjectsForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? ComputeSelfProjectsAsync(row) : Task.CompletedTask;

    /// <summary>
    /// Binds the default stale-refresh seam to a supplied inventory instead of one built from
    /// settings.
    /// </summary>
    internal void WireDefaultSelfProjectsScanForTest(MeshProjectInventory inventory) => WireSelfProjectsScan(inventory);

    /// <summary>
    /// The exact <c>(name, detail)</c> pairs rendered for a row's project-lines list, in order.
    /// </summary>
    internal IReadOnlyList<(string Name, string Detail)> ProjectLinesForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row)
            ? row.ProjectLines.Select(l => (l.Name, l.Detail)).ToList()
            : Array.Empty<(string, string)>();

    /// <summary>
    /// The row's live <see cref="ObservableCollection{T}" /> of project lines — exposed so a test can
    /// subscribe <c>CollectionChanged</c> before applying a refresh.
    /// </summary>
    internal INotifyCollectionChanged? ProjectLinesChangesForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ProjectLines : null;

    internal string ProjectsNoteTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ProjectsNoteText : "";

    internal string ProjectsRootTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ProjectsRootText : "";

    internal bool ProjectsLastKnownForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.ProjectsLastKnown;

    internal bool IsProjectsExpandedForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.IsProjectsExpanded;

    internal string RootEditTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.RootEditText : "";

    internal void SetRootEditTextForTest(string machineId, string text)
    {
        if (_rows.TryGetValue(machineId, out MachineRow? row)) row.RootEditText = text;
    }

    internal string ProjectsRootStatusTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ProjectsRootStatusText : "";

    internal string ProjectsRootMessageTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.ProjectsRootMessageText : "";

    internal bool CanEditProjectsRootForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.CanEditProjectsRoot;

    internal ICommand? SaveProjectsRootCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.SaveProjectsRootCommand : null;

    internal Task SaveProjectsRootForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? SaveProjectsRootAsync(row) : Task.CompletedTask;

    internal Task RunSignInForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? RunSignInAsync(row) : Task.CompletedTask;

    internal Task SubmitCodeForTest(string machineId) =>
        this._rows.TryGetValue(machineId, out MachineRow? row) ? SubmitLoginCodeAsync(row) : Task.CompletedTask;

    internal Task CancelSignInForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? CancelSignInAsync(row) : Task.CompletedTask;

    internal void SetSignInCodeForTest(string machineId, string code)
    {
        if (this._rows.TryGetValue(machineId, out MachineRow? row)) row.SignInCode = code;
    }

    /// <summary>
    /// Runs the close handler without closing the window, including the login cancels and token
    /// cancellation.
    /// </summary>
    internal void CloseForTest() => OnClosed(this, EventArgs.Empty);

    internal string SignInStateForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.StateName : "";

    internal string SignInStatusTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.SignInStatusText : "";

    internal string SignInMessageTextForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.SignInMessageText : "";

    internal string LoginUrlForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.LoginUrl : "";

    internal string? SessionIdForTest(string machineId) =>
        this._rows.TryGetValue(machineId, out MachineRow? row) ? row.SessionId : null;

    internal bool IsAwaitingCodeForTest(string machineId) =>
        this._rows.TryGetValue(machineId, out MachineRow? row) && row.IsAwaitingCode;

    internal ICommand? SignInCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.SignInCommand : null;

    internal ICommand? SubmitCodeCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.SubmitCodeCommand : null;

    internal ICommand? CancelSignInCommandForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) ? row.CancelSignInCommand : null;

    internal bool HasCancellableSignInForTest(string machineId) =>
        _rows.TryGetValue(machineId, out MachineRow? row) && row.HasCancellableSignIn;

    /// <summary>
    /// Seeds the shared Empty instance as a cached describe.
    /// </summary>
    internal void SeedDescribeCacheForTest(string machineId) => _describeCache[machineId] = MachineDescribeInfo.Empty;

    internal bool HasDescribeCacheEntryForTest(string machineId) => _describeCache.ContainsKey(machineId);

    /// <summary>
    /// Seed a last-known dependency reading for a row — proves the cached-reading survive path
    /// without a live relay.
    /// </summary>
    internal void SeedDependencyCacheForTest(string machineId) => _dependencyCache[machineId] = NodeDependencyFormatter.Unsupported();

    internal bool HasDependencyCacheEntryForTest(string machineId) => _dependencyCache.ContainsKey(machineId);

    /// <summary>
    /// A missing or unrecognized outcome becomes Failed. Enum.TryParse matches names
    /// case-insensitively and also accepts numeric strings.
    /// </summary>
    private static (MachineUpdateOutcome Outcome, string? Current, string? Available, string? Note) ParseUpdateResult(JsonElement el)
    {
        var outcome = MachineUpdateOutcome.Failed;
        if (el.TryGetProperty("outcome", out JsonElement o) && o.ValueKind == JsonValueKind.String
            && Enum.TryParse(o.GetString(), ignoreCase: true, out MachineUpdateOutcome parsed))
            outcome = parsed;

        return (outcome, ReadString(el, "currentVersion"), ReadString(el, "availableVersion"), ReadString(el, "message"));
    }

    /// <summary>
    /// Returns the value only when the property exists and is a JSON string; numbers, null and
    /// objects all read as null. The property lookup is case-sensitive.
    /// </summary>
    private static string? ReadString(JsonElement el, string name)
    {
        return el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    /// <summary>
    /// Visible sign-in flow per row: idle → awaiting-code → (done | failed |
    /// cancelled). There is deliberately NO `started` resting state.
    /// </summary>
    private enum SignInState
    {
        /// <summary>
        /// The starting state; nothing in MachineRow sets a row back to it.
        /// </summary>
        Idle,
        AwaitingCode,
        Done,
        Failed,
        Cancelled,
    }

    /// <summary>
    /// View-model for one machine. The window changes it mostly through its Begin, End, Show and
    /// Set methods. Public setters exist only for the commands and the two-way bound SignInCode,
    /// RootEditText and IsProjectsExpanded. Derived properties are raised by hand from the setters
    /// they depend on.
    /// </summary>
    private sealed class MachineRow : ViewModelBase
    {
        public string MachineId { get; init; } = "";
        private string _descriptor = "";
        private bool _online;
        private string _statusText = "";
        private Brush _statusBrush = Brushes.Gray;
        private string _lastSeenText = "";
        private string _lastSeenFromText = "";
        private string _joinedViaText = "";
        private string? _approvalStatus;
        private bool _isNew;
        private bool _isApprovalActionInFlight;
        private string _approvalActionStatusText = "";
        private bool _isApprovalActionError;
        private string _declineTooltip = "";

        public MachineRow()
        {
        }

        public string Descriptor
        {
            get => _descriptor;
            private set => SetProperty(ref _descriptor, value);
        }

        public bool Online
        {
            get => _online;
            private set
            {
                // Raises every property computed from Online, so bindings for sign-in, root
                // editing, the rotate tooltip and the CLI buttons refresh; those derived values
                // have no setters of their own.
                if (SetProperty(ref _online, value))
                {
                    OnPropertyChanged(nameof(ShowSignInButton));
                    OnPropertyChanged(nameof(CanEditProjectsRoot));
                    OnPropertyChanged(nameof(RotateKeyTooltip));
                    RaiseDependencyActionDerived();
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public Brush StatusBrush
        {
            get => _statusBrush;
            private set => SetProperty(ref _statusBrush, value);
        }

        public string LastSeenText
        {
            get => _lastSeenText;
            private set => SetProperty(ref _lastSeenText, value);
        }

        public string LastSeenFromText
        {
            get => _lastSeenFromText;
            private set => SetProperty(ref _lastSeenFromText, value);
        }

        /// <summary>Relay <c>approvalStatus</c> — "Pending" for an enrolled-but-unapproved machine.</summary>
        public string? ApprovalStatus
        {
            get => _approvalStatus;
            private set
            {
                if (SetProperty(ref _approvalStatus, value))
                    OnPropertyChanged(nameof(IsPending));
            }
        }

        /// <summary>
        /// Matches "Pending" case-insensitively, the same test Refresh uses for sorting.
        /// </summary>
        public bool IsPending => IsPendingApproval(_approvalStatus);

        public string JoinedViaText
        {
            get => _joinedViaText;
            private set => SetProperty(ref _joinedViaText, value);
        }

        public bool IsNew
        {
            get => _isNew;
            private set => SetProperty(ref _isNew, value);
        }

        public void SetNew(bool isNew) => IsNew = isNew;

        public bool IsApprovalActionInFlight
        {
            get => _isApprovalActionInFlight;
            private set => SetProperty(ref _isApprovalActionInFlight, value);
        }

        public string ApprovalActionStatusText
        {
            get => _approvalActionStatusText;
            private set => SetProperty(ref _approvalActionStatusText, value);
        }

        public bool IsApprovalActionError
        {
            get => _isApprovalActionError;
            private set => SetProperty(ref _isApprovalActionError, value);
        }

        public ICommand? ApproveCommand { get; set; }

        public ICommand? DeclineCommand { get; set; }

        public string DeclineTooltip
        {
            get => _declineTooltip;
            private set => SetProperty(ref _declineTooltip, value);
        }

        public void BeginApprovalAction(bool approve)
        {
            IsApprovalActionInFlight = true;
            IsApprovalActionError = false;
            ApprovalActionStatusText = approve ? "Approving…" : "Declining…";
        }

        /// <summary>
        /// Only clears the busy flag; the result text stays visible.
        /// </summary>
        public void EndApprovalAction() => IsApprovalActionInFlight = false;

        public void ShowApprovalActionStatus(string status, bool isError)
        {
            IsApprovalActionError = isError;
            ApprovalActionStatusText = status;
        }

        public void ClearApprovalActionStatus()
        {
            IsApprovalActionError = false;
            ApprovalActionStatusText = "";
        }

        public string VersionText
        {
            get => _versionText;
            private set => SetProperty(ref _versionText, value);
        }

        public string OsText
        {
            get => _osText;
            private set => SetProperty(ref _osText, value);
        }

        public string CapabilitiesText
        {
            get => _capabilitiesText;
            private set => SetProperty(ref _capabilitiesText, value);
        }

        public string RollbackText
        {
            get => _rollbackText;
            private set => SetProperty(ref _rollbackText, value);
        }

        public string OutOfDateText
        {
            get => _outOfDateText;
            private set => SetProperty(ref _outOfDateText, value);
        }

        public string CpuText
        {
            get => _cpuText;
            private set => SetProperty(ref _cpuText, value);
        }

        public string MemText
        {
            get => _memText;
            private set => SetProperty(ref _memText, value);
        }

        public string DiskText
        {
            get => _diskText;
            private set => SetProperty(ref _diskText, value);
        }

        public string UptimeText
        {
            get => _uptimeText;
            private set => SetProperty(ref _uptimeText, value);
        }

        public string? MetricsReason
        {
            get => _metricsReason;
            private set => SetProperty(ref _metricsReason, value);
        }

        public string UsageText
        {
            get => _usageText;
            private set => SetProperty(ref _usageText, value);
        }

        public string? UsageReason
        {
            get => _usageReason;
            private set => SetProperty(ref _usageReason, value);
        }

        public UsageState UsageState
        {
            get => _usageState;
            private set => SetProperty(ref _usageState, value);
        }

        public string AccountText { get => _accountText; private set => SetProperty(ref _accountText, value); }
        public string? AccountReason { get => _accountReason; private set => SetProperty(ref _accountReason, value); }
        public AccountState AccountState { get => _accountState; private set => SetProperty(ref _accountState, value); }

        public string DependencyHeadline
        {
            get => _dependencyHeadline;
            private set => SetProperty(ref _dependencyHeadline, value);
        }

        public string DependencyCliText
        {
            get => _dependencyCliText;
            private set => SetProperty(ref _dependencyCliText, value);
        }

        public string DependencyLoginText
        {
            get => _dependencyLoginText;
            private set => SetProperty(ref _dependencyLoginText, value);
        }

        public string DependencyNodeText
        {
            get => _dependencyNodeText;
            private set => SetProperty(ref _dependencyNodeText, value);
        }

        public NodeDependencyReadState? DependencyState
        {
            get => _dependencyState;
            private set => SetProperty(ref _dependencyState, value);
        }

        public bool IsInstallingDependency
        {
            get => _isInstallingDependency;
            private set => SetProperty(ref _isInstallingDependency, value);
        }

        public string DependencyOutcomeText
        {
            get => _dependencyOutcomeText;
            private set => SetProperty(ref _dependencyOutcomeText, value);
        }

        public string DependencyMessageText
        {
            get => _dependencyMessageText;
            private set => SetProperty(ref _dependencyMessageText, value);
        }

        /// <summary>
        /// While online with a Reported reading, exactly one of Install and Update shows, chosen by
        /// InstallOffered; neither shows for any other read state.
        /// </summary>
        public bool ShowInstallClaudeCliButton =>
            Online && _dependencyState == NodeDependencyReadState.Reported && _dependencyInstallOffered;

        public bool ShowUpdateClaudeCliButton =>
            Online && _dependencyState == NodeDependencyReadState.Reported && !_dependencyInstallOffered;

        public ICommand? InstallClaudeCliCommand { get; set; }

        public ICommand? UpdateClaudeCliCommand { get; set; }

        /// <summary>
        /// Called when Online or the dependency reading changes, the two inputs of the button
        /// flags.
        /// </summary>
        private void RaiseDependencyActionDerived()
        {
            OnPropertyChanged(nameof(ShowInstallClaudeCliButton));
            OnPropertyChanged(nameof(ShowUpdateClaudeCliButton));
        }

        public bool IsUpdating
        {
            get => _isUpdating;
            private set => SetProperty(ref _isUpdating, value);
        }

        public string UpdateStatusText
        {
            get => _updateStatusText;
            private set => SetProperty(ref _updateStatusText, value);
        }

        public string UpdateMessageText
        {
            get => _updateMessageText;
            private set => SetProperty(ref _updateMessageText, value);
        }

        public bool IsSigningIn
        {
            get => _isSigningIn;
            private set
            {
                if (SetProperty(ref _isSigningIn, value))
                    RaiseSignInDerived();
            }
        }

        public string SignInStatusText
        {
            get => _signInStatusText;
            private set => SetProperty(ref _signInStatusText, value);
        }

        public string SignInMessageText
        {
            get => _signInMessageText;
            private set => SetProperty(ref _signInMessageText, value);
        }

        /// <summary>
        /// The node's relayed OAuth URL (<c>node.login.start</c>'s <c>loginUrl</c>) — set
        /// once a start succeeds and kept for copy until the attempt reaches a
        /// terminal state.
        /// </summary>
        public string LoginUrl
        {
            get => _loginUrl;
            private set
            {
                if (SetProperty(ref _loginUrl, value))
                    OnPropertyChanged(nameof(HasLoginUrl));
            }
        }

        /// <summary>
        /// Derived from the backing field; raised from the LoginUrl setter.
        /// </summary>
        public bool HasLoginUrl => !string.IsNullOrEmpty(_loginUrl);

        /// <summary>Bound to the row's code TextBox (TwoWay) — the ONLY place the pasted
        /// authorization code lives; never persisted, logged, or re-rendered.</summary>
        public string? SignInCode
        {
            // A public setter for the two-way TextBox binding; the state methods reset it to empty
            // on entry, failure, success and cancel.
            get => _signInCode;
            set => SetProperty(ref _signInCode, value);
        }

        public string? SessionId
        {
            get => _sessionId;
            private set
            {
                if (SetProperty(ref _sessionId, value))
                    OnPropertyChanged(nameof(HasCancellableSignIn));
            }
        }

        /// <summary>
        /// Any non-empty session counts, including one recorded for a failed attempt, so Cancel
        /// stays possible.
        /// </summary>
        public bool HasCancellableSignIn => _sessionId is { Length: > 0 };

        /// <summary>
        /// Private: only the state methods change it, and each change raises the derived sign-in
        /// properties.
        /// </summary>
        private SignInState State
        {
            get => _signInState;
            set
            {
                if (SetProperty(ref _signInState, value))
                    RaiseSignInDerived();
            }
        }

        public string StateName => _signInState.ToString();

        public bool IsAwaitingCode => _signInState == SignInState.AwaitingCode;

        /// <summary>
        /// Hidden while a code is awaited or a request is running.
        /// </summary>
        public bool ShowSignInButton => Online && !IsSigningIn && _signInState != SignInState.AwaitingCode;

        public ICommand? SignInCommand { get; set; }
        public ICommand? SubmitCodeCommand { get; set; }
        public ICommand? CancelSignInCommand { get; set; }
        public ICommand? CopyUrlCommand { get; set; }

        private void RaiseSignInDerived()
        {
            OnPropertyChanged(nameof(IsAwaitingCode));
            OnPropertyChanged(nameof(ShowSignInButton));
            OnPropertyChanged(nameof(StateName));
        }

        private bool _isForgetting;
        private bool _isForgetError;
        private bool _isRotating;
        private bool _isRotateError;
        private ICommand? _forgetCommand;
        private bool _canForget;
        private bool _isProjectsExpanded;
        private bool _projectsLastKnown;
        private bool _isSavingProjectsRoot;

        public bool IsForgetting
        {
            get => _isForgetting;
            private set => SetProperty(ref _isForgetting, value);
        }

        public string ForgetStatusText
        {
            get => _forgetStatusText;
            private set => SetProperty(ref _forgetStatusText, value);
        }

        public bool IsForgetError
        {
            get => _isForgetError;
            private set => SetProperty(ref _isForgetError, value);
        }

        public ICommand? UpdateCommand { get; set; }

        public bool IsRotating
        {
            get => _isRotating;
            private set => SetProperty(ref _isRotating, value);
        }

        public string RotateStatusText
        {
            get => _rotateStatusText;
            private set => SetProperty(ref _rotateStatusText, value);
        }

        public bool IsRotateError
        {
            get => _isRotateError;
            private set => SetProperty(ref _isRotateError, value);
        }

        public ICommand? RotateKeyCommand { get; set; }

        /// <summary>
        /// Empty while online; otherwise the fixed offline explanation.
        /// </summary>
        public string RotateKeyTooltip => Online ? "" : RotateOfflineTooltip;

        public ICommand? ForgetCommand
        {
            get => _forgetCommand;
            set => SetProperty(ref _forgetCommand, value);
        }

        /// <summary>
        /// Set only through SetForgetEligibility, which Refresh calls for every row on every pass.
        /// </summary>
        public bool CanForget
        {
            get => _canForget;
            private set => SetProperty(ref _canForget, value);
        }

        /// <summary>Per-row "is projects expanded" state — survives refreshes because rows are
        /// keyed by machineId and never recreated on describe refresh.</summary>
        public bool IsProjectsExpanded
        {
            get => _isProjectsExpanded;
            set => SetProperty(ref _isProjectsExpanded, value);
        }

        /// <summary>Text rendered below the per-project lines — empty when projects were found;
        /// the scan-failed note when projectsNote is present.</summary>
        public string ProjectsNoteText
        {
            get => _projectsNoteText;
            private set => SetProperty(ref _projectsNoteText, value);
        }

        /// <summary>Read-only one-line display beside ROOT EDIT.</summary>
        public string ProjectsRootText
        {
            get => _projectsRootText;
            private set => SetProperty(ref _projectsRootText, value);
        }

        /// <summary>True when the projects surface came from describeCache for an offline row
        /// rather than a live refresh.</summary>
        public bool ProjectsLastKnown
        {
            get => _projectsLastKnown;
            private set => SetProperty(ref _projectsLastKnown, value);
        }

        /// <summary>Text for the editable root TextBox (two-way bound). Once seeded it is STICKY: a
        /// refresh never overwrites the user's unsaved typing (see <see cref="SeedRootEditText"/>).</summary>
        public string RootEditText
        {
            get => _rootEditText;
            set => SetProperty(ref _rootEditText, value);
        }

        /// <summary>True once a non-blank root was seeded for this row — Save is allowed with a
        /// blank TextBox only when this is already true, never as a silent first-time clear of a
        /// machine that merely never reported one.</summary>
        public bool HasSeededRoot { get; private set; }

        public string ProjectsRootStatusText
        {
            get => _projectsRootStatusText;
            private set => SetProperty(ref _projectsRootStatusText, value);
        }

        public string ProjectsRootMessageText
        {
            get => _projectsRootMessageText;
            private set => SetProperty(ref _projectsRootMessageText, value);
        }

        public bool IsSavingProjectsRoot
        {
            get => _isSavingProjectsRoot;
            private set => SetProperty(ref _isSavingProjectsRoot, value);
        }

        /// <summary>The window's own machine is ALWAYS editable; a peer node only while online.</summary>
        public bool CanEditProjectsRoot => IsSelf || Online;

        public ICommand? SaveProjectsRootCommand { get; set; }

        /// <summary>Updates the last-known flag and root text, re-seeds RootEditText, then rebuilds
        /// the project lines and note.</summary>
        public void SetProjects(IReadOnlyList<MeshProjectDescriptor>? projects, string? scannedRoot, string? projectsNote, bool lastKnown)
        {
            // Sets the last-known flag and root text, then rebuilds the project lines and picks
            // the note text.
            ProjectsLastKnown = lastKnown;
            ProjectsRootText = string.IsNullOrWhiteSpace(scannedRoot) ? "" : scannedRoot;
            // Sticky seed: the box follows the scanned root only while the user hasn't edited it.
            SeedRootEditText(ProjectsRootText);

            // Cleared and refilled rather than replaced, because ProjectLines is a get-only
            // collection bound by the template; this is why callers avoid needless reapplies.
            ProjectLines.Clear();
            if (projects is not null && projects.Count > 0)
            {
                foreach (var project in projects)
                    ProjectLines.Add(new MachineProjectLine(project.Name, FormatProjectDetail(project)));
                ProjectsNoteText = "";
                return;
            }

            // Scan failed: distinct text from the proven "zero discovered" case.
            if (scannedRoot is not null || projectsNote is not null)
            {
                // Root or note present with no projects: the note is shown. When only the root
                // came back, meaning zero projects found, the note text is empty.
                ProjectsNoteText = projectsNote ?? "";
                return;
            }

            // Neither key present — an older node build that doesn't report projects.
            ProjectsNoteText = "This node's build does not report its projects.";
        }

        /// <summary>
        /// Updates the displayed current-root text, then applies the sticky seed rule to RootEditText.
        /// </summary>
        public void SetProjectsRootText(string? root)
        {
            ProjectsRootText = string.IsNullOrWhiteSpace(root) ? "" : root;
            SeedRootEditText(ProjectsRootText);
        }

        /// <summary>
        /// STICKY seeding: re-seeds RootEditText only while the textbox is still showing the
        /// program's own last-seeded value, so the user's typing is never overwritten.
        /// </summary>
        public void SeedRootEditText(string? root)
        {
            // For example, with "C:\a" seeded, the user types "C:\b", then a scan reports "C:\c":
            // the box keeps "C:\b" because it no longer equals the last seed, and the seed becomes
            // "C:\c". If the user retypes exactly "C:\c", later refreshes can update the box
            // again.
            string next = string.IsNullOrWhiteSpace(root) ? "" : root;
            if (string.Equals(RootEditText, _seededRoot, StringComparison.Ordinal))
                RootEditText = next;  // textbox still program-owned — refresh it (may become blank)
            _seededRoot = next;

            // HasSeededRoot only ever becomes true; a later blank root does not clear it.
            if (next.Length > 0) HasSeededRoot = true;
        }

        /// <summary>
        /// Unconditional re-seed — used ONLY after this window's own settings save succeeds.
        /// Bypasses the sticky rule deliberately.
        /// </summary>
        public void ResetRootEditTextTo(string? root)
        {
            // Used after a successful local save, so the box and the seed both hold the effective
            // root.
            string next = string.IsNullOrWhiteSpace(root) ? "" : root;
            RootEditText = next;
            _seededRoot = next;
            if (next.Length > 0) HasSeededRoot = true;
        }

        public void BeginSaveProjectsRoot()
        {
            IsSavingProjectsRoot = true;
            ProjectsRootStatusText = "Saving…";
            ProjectsRootMessageText = "";
        }

        public void EndSaveProjectsRoot() => IsSavingProjectsRoot = false;

        public void ShowProjectsRootStatus(string status, string? message = null)
        {
            ProjectsRootStatusText = status;
            ProjectsRootMessageText = message ?? "";
        }

        public void ClearProjectsRootStatus()
        {
            ProjectsRootStatusText = "";
            ProjectsRootMessageText = "";
        }

        /// <summary>
        /// For example, a repo on branch main with no remote gives "main"; branch and remote are
        /// joined with " · "; a repo with neither gives "git repo".
        /// </summary>
        private static string FormatProjectDetail(MeshProjectDescriptor project)
        {
            if (!project.IsRepo)
                return "not a git repo";
            var parts = new List<string>(2);
            if (!string.IsNullOrWhiteSpace(project.Branch)) parts.Add(project.Branch!);
            if (!string.IsNullOrWhiteSpace(project.GitRemote)) parts.Add(project.GitRemote!);
            return parts.Count > 0 ? string.Join(" · ", parts) : "git repo";
        }

        public void SetVersion(string? version)
        {
            // A blank version shows a dash instead of an empty label.
            VersionText = string.IsNullOrWhiteSpace(version) ? "Version: —" : "Version: " + version;
        }

        public void SetDescribe(string? os, string? version, IReadOnlyList<string> capabilities, NodeRollbackEvent? lastRollback)
        {
            SetVersion(version);
            OsText = string.IsNullOrWhiteSpace(os) ? "" : "OS: " + os;
            CapabilitiesText = capabilities is { Count: > 0 }
                ? "Capabilities: " + string.Join(", ", capabilities)
                : "";
            // The formatter returns null when there is nothing to say, and the row then shows
            // empty text.
            RollbackText = MachineUpdateStatusFormatter.DescribeRollback(lastRollback) ?? "";
            OutOfDateText = MachineUpdateStatusFormatter.DescribeVersionFloor(version) ?? "";
        }

        public void SetMetrics(MachineMetricsView view)
        {
            CpuText = view.CpuText;
            MemText = view.MemText;
            DiskText = view.DiskText;
            UptimeText = view.UptimeText;
            MetricsReason = view.Reason;
        }

        /// <summary>
        /// Resets all metric texts to the formatter's unavailable view with no reason.
        /// </summary>
        public void ResetMetrics() => SetMetrics(MachineMetricsFormatter.Unavailable(null));

        public void SetUsage(MachineUsageView view)
        {
            UsageText = view.UsageText;
            UsageReason = view.Reason;
            UsageState = view.State;
        }

        public void SetAccount(MachineAccountView view) { AccountText = view.AccountText; AccountReason = view.Reason; AccountState = view.State; }

        public void SetDependencies(NodeDependencyView view)
        {
            DependencyHeadline = view.Headline;
            DependencyCliText = view.CliLine;
            DependencyLoginText = view.LoginLine;
            DependencyNodeText = view.NodeLine;
            DependencyState = view.State;
            // InstallOffered has no property of its own; it only feeds the two button flags raised
            // next.
            _dependencyInstallOffered = view.InstallOffered;
            RaiseDependencyActionDerived();
        }

        public void BeginInstallDependency(NodeDependencyAction action)
        {
            IsInstallingDependency = true;
            DependencyOutcomeText = action == NodeDependencyAction.Install ? "Installing…" : "Updating…";
            DependencyMessageText = "";
        }

        public void EndInstallDependency() => IsInstallingDependency = false;

        public void ShowDependencyOutcome(string status, string? message)
        {
            DependencyOutcomeText = status;
            DependencyMessageText = message ?? "";
        }

        public void ClearDependencyOutcome()
        {
            DependencyOutcomeText = "";
            DependencyMessageText = "";
        }

        public void BeginUpdate()
        {
            IsUpdating = true;
            UpdateStatusText = "Checking…";
            UpdateMessageText = "";
        }

        public void EndUpdate() => IsUpdating = false;

        public void ShowUpdateStatus(string status, string? message)
        {
            UpdateStatusText = status;
            UpdateMessageText = message ?? "";
        }

        public void ClearUpdateStatus()
        {
            UpdateStatusText = "";
            UpdateMessageText = "";
        }

        public void BeginSignIn()
        {
            IsSigningIn = true;
            SignInStatusText = "Starting sign-in…";
            SignInMessageText = "";
        }

        public void EndSignIn() => IsSigningIn = false;

        /// <summary>Records the node's session id without changing <see cref="State"/>.</summary>
        public void SetSessionId(string? sessionId) => SessionId = sessionId;

        public void EnterAwaitingCode(string sessionId, string loginUrl)
        {
            SessionId = sessionId;
            LoginUrl = loginUrl ?? "";
            // Cleared here so a previous attempt's code never carries over into this one.
            SignInCode = "";  // never carry over a previous attempt's code
            State = SignInState.AwaitingCode;
            SignInStatusText = "Waiting for the login code…";
            SignInMessageText = "Open the URL, sign in, then paste the code below.";
        }

        public void BeginSubmit()
        {
            IsSigningIn = true;
            SignInStatusText = "Submitting code…";
            SignInMessageText = "";
        }

        public void EndSubmit() => IsSigningIn = false;

        /// <summary>
        /// Per-attempt node unreachability during the status poll: a few
        /// consecutive status misses are a hint, not yet a verdict — but the
        /// hint must be visible.
        /// </summary>
        public void ShowSignInRetrying() =>
            SignInMessageText = "Lost contact with the node — retrying…";

        public void BeginCancel()
        {
            IsSigningIn = true;
            SignInStatusText = "Cancelling…";
            SignInMessageText = "";
        }

        /// <summary>
        /// Keeps SessionId, so a failed attempt that has a session can still be cancelled on the
        /// node.
        /// </summary>
        public void ShowSignInFailed(string message)
        {
            State = SignInState.Failed;
            LoginUrl = "";
            SignInCode = "";
            SignInStatusText = "Sign-in failed";
            SignInMessageText = message ?? "";
        }

        public void ShowSignInDone(string? email)
        {
            State = SignInState.Done;
            // Clearing the session also hides Cancel, through HasCancellableSignIn.
            SessionId = null;
            LoginUrl = "";
            SignInCode = "";
            SignInStatusText = "Signed in";
            SignInMessageText = string.IsNullOrWhiteSpace(email) ? "" : email!;
        }

        public void ShowSignInCancelled()
        {
            State = SignInState.Cancelled;
            SessionId = null;
            LoginUrl = "";
            SignInCode = "";
            SignInStatusText = "Sign-in cancelled";
            SignInMessageText = "";
        }

        /// <summary>
        /// Clears only the texts; the state, session and URL are unchanged.
        /// </summary>
        public void ClearSignIn()
        {
            SignInStatusText = "";
            SignInMessageText = "";
        }

        public void BeginForget()
        {
            IsForgetting = true;
            IsForgetError = false;
            ForgetStatusText = "Forgetting…";
        }

        public void EndForget() => IsForgetting = false;

        public void ShowForgetStatus(string status, bool isError = false)
        {
            IsForgetError = isError;
            ForgetStatusText = status;
        }

        public void ClearForgetStatus()
        {
            IsForgetError = false;
            ForgetStatusText = "";
        }

        public void BeginRotate()
        {
            IsRotating = true;
            IsRotateError = false;
            RotateStatusText = "Rotating…";
        }

        public void EndRotate() => IsRotating = false;

        public void ShowRotateStatus(string status, bool isError)
        {
            IsRotateError = isError;
            RotateStatusText = status;
        }

        public void ClearRotateStatus()
        {
            IsRotateError = false;
            RotateStatusText = "";
        }

        /// <summary>True when this row is the window's own node, judged by the trusted self id.</summary>
        public bool IsSelf { get; private set; }

        /// <summary>
        /// Eligibility is set before presence because UpdatePresence reads IsSelf to decide whether
        /// to reset the probe views of an offline row.
        /// </summary>
        public static MachineRow From(MeshMachineInfo m, bool isSelf, bool selfIdentityKnown)
        {
            var row = new MachineRow { MachineId = m.MachineId };
            row.SetForgetEligibility(isSelf, selfIdentityKnown);
            row.UpdatePresence(m);
            return row;
        }

        public void SetForgetEligibility(bool isSelf, bool selfIdentityKnown)
        {
            IsSelf = isSelf;
            // IsSelf feeds CanEditProjectsRoot, which has no setter, so its change is raised here.
            OnPropertyChanged(nameof(CanEditProjectsRoot));
            // Requires self identity in addition to the policy's per-row rule.
            CanForget = selfIdentityKnown && ForgetMachinePolicy.CanForget(isSelf);
        }

        public void UpdatePresence(MeshMachineInfo m)
        {
            // A blank descriptor falls back to the machine id, so every row has a visible name.
            Descriptor = string.IsNullOrWhiteSpace(m.Descriptor) ? m.MachineId : m.Descriptor;
            DeclineTooltip = ForgetMachinePolicy.BuildDeclineConfirmation(Descriptor);
            Online = m.Online;
            ApprovalStatus = m.ApprovalStatus;
            JoinedViaText = FormatJoinedVia(m.EnrolledVia, m.PairingMintedBy);
            // Pending outranks online: a pending machine shows "Pending" even while connected.
            StatusText = IsPendingApproval(m.ApprovalStatus) ? "Pending" : m.Online ? "Online" : "Offline";
            string brushKey = IsPendingApproval(m.ApprovalStatus) ? "WarningBrush" : m.Online ? "SuccessBrush" : "TextSecondaryBrush";
            // The brush is looked up in application resources. Without a match, an online machine
            // is lime green and anything else, pending included, is gray.
            StatusBrush = Application.Current?.TryFindResource(brushKey) as Brush
                ?? (m.Online ? Brushes.LimeGreen : Brushes.Gray);
            LastSeenText = FormatLastSeen(m.LastSeenAt);
            LastSeenFromText = string.IsNullOrWhiteSpace(m.LastSeenFrom) ? "" : "IP: " + m.LastSeenFrom;
            // An offline peer has its metrics, usage and account reset to placeholders; the own
            // row keeps its locally computed values.
            if (!m.Online && !IsSelf)
            {
                ResetMetrics();
                SetUsage(MachineUsageFormatter.NotAsked());
                SetAccount(MachineAccountFormatter.NotAsked());
            }
        }

        /// <summary>
        /// Parsed as UTC when no offset is given and shown in local time in the general short
        /// format; blank or unparseable values show a dash.
        /// </summary>
        private static string FormatLastSeen(string? lastSeenAt)
        {
            if (string.IsNullOrWhiteSpace(lastSeenAt)) return "Last seen: —";
            if (DateTimeOffset.TryParse(
                    lastSeenAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out DateTimeOffset seen))
                return $"Last seen: {seen.ToLocalTime():g}";
            return "Last seen: —";
        }

        internal static bool IsPendingApproval(string? approvalStatus) =>
            string.Equals(approvalStatus, "Pending", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For example, pairing-code with minter "machine:abc" gives "Joined via pairing code
        /// minted by machine abc"; jwt gives "Joined via profile sign-in"; any other method gives
        /// empty text.
        /// </summary>
        private static string FormatJoinedVia(string? enrolledVia, string? pairingMintedBy)
        {
            if (string.Equals(enrolledVia, "pairing-code", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(pairingMintedBy))
                    return "Joined via pairing code";
                if (string.Equals(pairingMintedBy, "profile", StringComparison.OrdinalIgnoreCase))
                    return "Joined via pairing code minted by this profile";
                string minter = pairingMintedBy;
                if (minter.StartsWith("machine:", StringComparison.OrdinalIgnoreCase))
                    minter = "machine " + minter.Substring("machine:".Length);
                return "Joined via pairing code minted by " + minter;
            }

            if (string.Equals(enrolledVia, "jwt", StringComparison.OrdinalIgnoreCase))
                return "Joined via profile sign-in";

            return "";
        }

        /// <summary>
        /// Placeholder texts shown until the first formatter result arrives.
        /// </summary>
        private string _versionText = "Version: —";
        private string _osText = "";
        private string _capabilitiesText = "";
        private string _rollbackText = "";
        private string _outOfDateText = "";
        private string _cpuText = "CPU: —";
        private string _memText = "RAM: —";
        private string _diskText = "Disk: —";
        private string _uptimeText = "Uptime: —";
        private string? _metricsReason;
        private string _usageText = "Usage: checking…";
        private string? _usageReason;
        private UsageState _usageState = UsageState.NotAsked;
        private string _accountText = "Account: checking…";
        private string? _accountReason;
        private AccountState _accountState = AccountState.NotAsked;
        private string _dependencyHeadline = "";
        private string _dependencyCliText = "CLI: checking…";
        private string _dependencyLoginText = "";
        private string _dependencyNodeText = "";
        private NodeDependencyReadState? _dependencyState;
        private bool _dependencyInstallOffered;
        private bool _isInstallingDependency;
        private string _dependencyOutcomeText = "";
        private string _dependencyMessageText = "";
        private bool _isUpdating;
        private string _updateStatusText = "";
        private string _updateMessageText = "";
        private bool _isSigningIn;
        private string _signInStatusText = "";
        private string _signInMessageText = "";
        private string _loginUrl = "";
        private string? _signInCode = "";
        private string? _sessionId;
        private SignInState _signInState = SignInState.Idle;
        private string _forgetStatusText = "";
        private string _rotateStatusText = "";

        /// <summary>Bound by the row DataTemplate's project-lines <c>ItemsControl</c>.</summary>
        public System.Collections.ObjectModel.ObservableCollection<MachineProjectLine> ProjectLines { get; } = new();

        private string _projectsNoteText = "";
        private string _projectsRootText = "";
        private string _rootEditText = "";
        /// <summary>
        /// The last value the program wrote into RootEditText; equality with it is how
        /// SeedRootEditText tells untouched text from user edits. Both start empty, so the first
        /// seed always applies.
        /// </summary>
        private string _seededRoot = "";
        private string _projectsRootStatusText = "";
        private string _projectsRootMessageText = "";
    }
}
