using System.Net.Http;
using System.Text.Json;
using QuaraLia.Core;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Headless;

/// <summary>
/// The one shared value holder for the mesh-client link's reads — the
/// single-owner rule ("no parallel connection/journal/cache") means the daemon's
/// link-state and machine-list answers must have exactly one writer: this
/// controller, which owns the long-lived <see cref="MeshClientLink"/>.
///
/// <para>
/// Enrollment is never driven by this controller. The daemon is merely a
/// <i>reader</i> of the enrollment artifact that enrollment already wrote;
/// <see cref="StartFromConfigIfEnrolled"/> runs once at daemon startup. Enrolling
/// later requires a daemon restart on this machine for the client link to pick it up.
/// </para>
/// </summary>
public sealed class ClientLinkController : IMeshClientChannel, IAsyncDisposable
{
    /// <summary>
    /// Also the timer period: roster changes not pushed as events can take up to this long to
    /// appear.
    /// </summary>
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Bounds how long the first roster read defers to the connect; after this the read runs
    /// regardless.
    /// </summary>
    private static readonly TimeSpan FirstTicketWait = TimeSpan.FromSeconds(20);

    private readonly string _meshDataDir;
    private readonly MachineTokenStore _tokenStore;
    private readonly Action<string> _log;
    private readonly HttpClient? _http;
    private readonly MeshClientLinkOptions? _linkOptions;
    private readonly TimeSpan _refreshInterval;

    private readonly object _lock = new();
    private MeshClientLink? _link;
    /// <summary>
    /// Starts empty rather than null, so readers never null-check it. The list is swapped whole and
    /// never changed in place here, so a reference returned under the lock stays a stable snapshot.
    /// </summary>
    private IReadOnlyList<MeshMachineInfo> _machines = Array.Empty<MeshMachineInfo>();
    private Timer? _refreshTimer;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    /// <summary>
    /// Each latch is 0 until its stage first runs, then 1 for good; see StampFirst.
    /// </summary>
    private int _firstStartLatch;
    private int _firstBuildLatch;
    private int _firstRefreshLatch;
    private volatile string? _localMachineId;

    public ClientLinkController(
        string meshDataDir,
        MachineTokenStore tokenStore,
        Action<string>? log = null,
        HttpClient? http = null,
        MeshClientLinkOptions? linkOptions = null,
        TimeSpan? refreshInterval = null)
    {
        _meshDataDir = meshDataDir;
        _tokenStore = tokenStore;
        _log = log ?? HeadlessFileLog.Echo;
        _http = http;
        _linkOptions = linkOptions;
        _refreshInterval = refreshInterval ?? DefaultRefreshInterval;
    }

    /// <summary>Leaves a breadcrumb the first time a stage runs, and never again.</summary>
    private void StampFirst(ref int latch, string stage)
    {
        // Only the caller that flips 0→1 writes the breadcrumb, even when several threads reach
        // the stage at once.
        if (Interlocked.CompareExchange(ref latch, 1, 0) != 0)
            return;
        CoreDiagnostics.WriteBreadcrumb(
            $"client-link phase {CoreDiagnostics.NextPhaseMarker()}: FIRST {stage} " +
            $"on thread {Environment.CurrentManagedThreadId}");
    }

    /// <summary>
    /// Reads the LIVE <see cref="MeshClientLink"/> reference under the same lock
    /// <see cref="StartFromConfigIfEnrolled"/> and <see cref="DisposeAsync"/>
    /// write the backing field under, so a cross-thread read is provably paired.
    /// </summary>
    internal MeshClientLink? Link
    {
        get
        {
            lock (_lock)
            {
                return _link;
            }
        }
    }

    /// <summary>Whether a link has been built and started (and not yet disposed).</summary>
    public bool IsAvailable
    {
        get { lock (_lock) { return _link != null; } }
    }

    public IReadOnlyList<MeshMachineInfo> Machines
    {
        get { lock (_lock) { return _machines; } }
    }

    /// <summary>
    /// This machine's own identity, loaded (or created) once from the mesh data
    /// directory and cached; null when it cannot be read.
    /// </summary>
    public string? LocalMachineId
    {
        get
        {
            // Read without the lock. Racing first reads may each call LoadOrCreate; whichever
            // non-empty result is written last is the one kept.
            var cached = _localMachineId;
            if (cached != null)
                return cached;
            try
            {
                var machineId = MachineIdentity.LoadOrCreate(_meshDataDir).MachineId;
                // An empty id is returned but not cached, so the next read tries again.
                if (!string.IsNullOrEmpty(machineId))
                    _localMachineId = machineId;
                return machineId;
            }
            catch
            {
                // Failures are not cached either; a later read retries the load.
                return null;
            }
        }
    }

    /// <summary>This controller raises no pushed events; subscriptions are accepted and ignored.</summary>
    public event Action<MeshEventFrame>? EventReceived
    {
        add { }
        remove { }
    }

    /// <summary>The live link's status; the default status when no link exists (not enrolled, or disposed).</summary>
    public RelayLinkStatus LinkStatus
    {
        get
        {
            lock (_lock)
            {
                // With no link, this is default(RelayLinkStatus).
                return _link?.Status ?? default;
            }
        }
    }

    /// <summary>Never raised by this controller; subscriptions are accepted and ignored.</summary>
    public event Action<RelayLinkStatus>? LinkStatusChanged
    {
        add { }
        remove { }
    }

    /// <summary>Never raised by this controller; subscriptions are accepted and ignored.</summary>
    public event Action? MachinesChanged
    {
        add { }
        remove { }
    }

    /// <summary>Whether the roster holds the machine and flags it online.</summary>
    public bool IsMachineOnline(string machineId)
    {
        lock (_lock)
        {
            foreach (var machine in _machines)
            {
                // Ordinal id match. An entry that is present but not flagged online counts as
                // offline.
                if (machine.MachineId == machineId && machine.Online)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Starts the link iff a durable enrollment AND a usable token are both present.
    /// Never drives enrollment itself — see the class-level remarks.
    /// </summary>
    public void StartFromConfigIfEnrolled()
    {
        StampFirst(ref _firstStartLatch, "StartFromConfigIfEnrolled");
        var enrollment = RelayEnrollment.LoadOrNull(_meshDataDir);
        var token = _tokenStore.Load();
        if (enrollment == null || token == null)
        {
            _log(
                "client:    not enrolled — mesh client link disabled");
            return;
        }
        if (string.IsNullOrWhiteSpace(enrollment.RelayUrl))
        {
            _log(
                "client:    enrolled but relay.json has no url — mesh client " +
                "link disabled");
            return;
        }

        // Only the url's usability is checked here; the built endpoint is discarded and the reason
        // goes into the log.
        if (!RelayEnrollment.TryBuildEndpoint(
                enrollment.RelayUrl, "/api/mesh/client-ticket", out _, out var reason))
        {
            _log("client:    enrolled but relay url is unusable (" + reason +
                 ") — mesh client link disabled");
            return;
        }

        // The DURABLE relay url is authoritative for the first connect: after an
        // operator retargets the relay, enrolling on the new relay rewrites
        // relay.json, and the next start must connect to the NEW relay.
        BuildAndStartLink(enrollment.ProfileId, enrollment.RelayUrl);
    }

    /// <summary>
    /// Builds the long-lived link, registers it under the lock and starts its
    /// connect loop, then schedules the first machine-roster read.
    /// </summary>
    private void BuildAndStartLink(string profileId, string relayUrl)
    {
        StampFirst(ref _firstBuildLatch, "BuildAndStartLink");
        MeshClientLink link;
        try
        {
            // No refresher: the token is read fresh from the store on every use.
            link = new MeshClientLink(
                null,
                () => _tokenStore.Load(),
                profileId,
                relayUrl,
                _linkOptions,
                _http,
                OnLinkConnected);
        }
        catch (ArgumentException e)
        {
            // An invalid relay url — logged, and {refresh, send} remain unavailable.
            _log(
                "client:    mesh client link not built (invalid relay url): " + e.Message);
            return;
        }

        // Created outside the lock and disposed below if a dispose has already won.
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            // Checked under the same lock DisposeAsync sets it under. Without this, a link
            // registered after disposal would run with nothing left to stop it.
            if (_disposed)
            {
                cts.Dispose();
                link.DisposeAsync();
                return;
            }
            // Attached before Start, so pushes from the first connection already reach
            // OnEventReceived.
            link.EventReceived = OnEventReceived;
            _link = link;
            _cts = cts;
            // The first tick comes one interval after start, not immediately; the immediate read
            // is the deferred one below.
            _refreshTimer = new Timer(
                _ => _ = RefreshMachinesAsync(), null, _refreshInterval, _refreshInterval);
            // Recorded INSIDE the lock: a dispose that wins the race must never be
            // overwritten back by a stale connect.
            link.Start();
        }
        _log(
            $"client:    connecting to {relayUrl} (profile {profileId})");
        // DEFERRED first roster: the list send waits (bounded) for the link's first
        // ticket attempt instead of competing with the connect.
        _ = DeferredFirstRefreshAsync(link);
    }

    private async Task DeferredFirstRefreshAsync(MeshClientLink link)
    {
        try
        {
            // WaitAsync throws TimeoutException after FirstTicketWait; that is swallowed below,
            // like a faulted attempt.
            await link.FirstTicketAttempted.WaitAsync(FirstTicketWait).ConfigureAwait(false);
        }
        catch
        {
            // A wedged first attempt must not prevent the roster read; bounded above,
            // fault-tolerant here.
        }
        // Runs whether the first ticket attempt completed, faulted or timed out.
        await RefreshMachinesAsync().ConfigureAwait(false);
    }

    private void OnLinkConnected()
    {
        // Every (re)connect refreshes the roster at once instead of waiting for the timer.
        // RefreshMachinesAsync handles its own exceptions, so the discarded task never faults.
        _ = RefreshMachinesAsync();
    }

    private async Task RefreshMachinesAsync()
    {
        StampFirst(ref _firstRefreshLatch, "RefreshMachinesAsync");
        CancellationToken ct;
        MeshClientLink? link;
        lock (_lock)
        {
            link = _link;
            // Both are snapshotted together so the request is cancelled by the same dispose that
            // clears this link.
            ct = _cts?.Token ?? CancellationToken.None;
        }
        if (link == null)
            return;

        try
        {
            // Awaited outside the lock, so a slow relay never blocks roster readers or
            // DisposeAsync.
            var machines = await link.ListMachinesAsync(ct).ConfigureAwait(false);
            lock (_lock)
            {
                // Applied only to the link that asked — a refresh that outlives a
                // Stop/re-enroll cycle must not write into the replacement's state.
                if (_link != link) return;
                _machines = machines;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Fire-and-forget from the timer/event callback — an unobserved task
            // fault must land somewhere, but the roster simply stays as-is.
            _log(
                "client:    machine list refresh failed (" + e.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Maintains the roster's presence flags from the link's own push events
    /// (<c>machine.online</c>/<c>machine.offline</c>) rather than waiting for the next
    /// refresh. Applied under the same lock <see cref="RefreshMachinesAsync"/> writes
    /// the backing field under.
    /// </summary>
    private void OnEventReceived(MeshEventFrame evt)
    {
        if (evt.Method != "machine.online" &&
            evt.Method != "machine.offline")
        {
            return;
        }

        var (machineId, descriptor) = ExtractPresence(evt.Payload);
        // A payload without a string machineId is dropped.
        if (string.IsNullOrEmpty(machineId))
            return;

        var online = evt.Method == "machine.online";
        lock (_lock)
        {
            // Applied only to the live link — an event that outlived a Stop/re-enroll
            // cycle must not write presence state into the replacement's roster.
            if (_link == null)
                return;

            // Copy-on-write: any caller still holding the previous list sees it unchanged.
            var entries = new List<MeshMachineInfo>(_machines);
            var idx = entries.FindIndex(m => m.MachineId == machineId);
            if (idx >= 0)
            {
                // `with` keeps the descriptor and the other fields; only the presence flag
                // changes.
                entries[idx] = entries[idx] with { Online = online };
            }
            else if (online)
            {
                // An unknown machine that comes online is added, with an empty descriptor if the
                // event carried none. An unknown machine going offline has nothing to flag and
                // changes nothing.
                entries.Add(new MeshMachineInfo { MachineId = machineId, Descriptor = descriptor ?? "", Online = true });
            }
            else
            {
                return;
            }
            _machines = entries;
        }
    }

    /// <summary>
    /// Reads <c>machineId</c>/<c>descriptor</c> out of a pushed event payload of the
    /// flat shape <c>{"machineId":"…","descriptor":"…"}</c>. Never throws.
    /// </summary>
    private static (string? machineId, string? descriptor) ExtractPresence(object? payload)
    {
        // Only a JsonElement object is read; any other payload type, including null, yields (null,
        // null).
        if (payload is not JsonElement el ||
            el.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }

        // A non-string value gives null instead of throwing from GetString.
        var machineId = el.TryGetProperty("machineId", out var mid) &&
                        mid.ValueKind == JsonValueKind.String ? mid.GetString() : null;
        var descriptor = el.TryGetProperty("descriptor", out var desc) &&
                         desc.ValueKind == JsonValueKind.String ? desc.GetString() : null;
        return (machineId, descriptor);
    }

    /// <summary>
    /// Sends a command over the one shared link. A forbidden-family guard admits only
    /// the methods <see cref="MeshLlmNodeLink.AllowedMethods"/> lists, so a logic bug
    /// in a handler can never turn into remote proxy authority.
    /// </summary>
    public Task<MeshResultFrame> SendCommandAsync(
        string method, string machineId, object? @params, TimeSpan timeout,
        CancellationToken ct)
    {
        // Checked before the link lookup, so a disallowed method is refused even when no link
        // exists. The message lists the methods in ordinal order, so its text stays stable.
        if (!MeshLlmNodeLink.AllowedMethods.Contains(method))
        {
            throw new InvalidOperationException(
                $"The daemon's mesh CLIENT role is an LLM egress only and refuses to send '{method}'; " +
                $"permitted methods are {{{string.Join(", ", MeshLlmNodeLink.AllowedMethods.Order(StringComparer.Ordinal))}}}.");
        }

        MeshClientLink? link;
        lock (_lock)
        {
            link = _link;
        }
        if (link == null)
            throw new InvalidOperationException("Mesh client is not available.");

        // The link is used outside the lock; if a concurrent dispose lands now, the send runs on a
        // link being disposed.
        return link.SendCommandAsync(method, machineId, @params, timeout, ct);
    }

    public Task<MeshResultFrame> SendCommandAsync(
        string method, string machineId, object? @params, CancellationToken ct = default)
        => SendCommandAsync(method, machineId, @params, DefaultCommandTimeout, ct);

    /// <summary>Sends a machine call over the shared link, without the method guard.</summary>
    public Task<MeshResultFrame> SendMachineCallAsync(
        string method, string machineId, object? @params,
        TimeSpan timeout, CancellationToken ct)
    {
        MeshClientLink? link;
        lock (_lock)
        {
            link = _link;
        }
        if (link == null)
            throw new InvalidOperationException("Mesh client is not available.");

        return link.SendCommandAsync(method, machineId, @params, timeout, ct);
    }

    /// <summary>
    /// The single volatile-status shape: the enrollment's url and profile, the live
    /// link's state and the roster size.
    /// </summary>
    public ClientStatusSnapshot Status()
    {
        // Read from disk outside the lock. It reflects the current relay.json, which after a
        // re-enroll can differ from the relay the running link was built with.
        var enrollment = RelayEnrollment.LoadOrNull(_meshDataDir);
        lock (_lock)
        {
            // LinkState is the status enum name lowercased, and null when no link exists.
            var link = _link;
            return new ClientStatusSnapshot(
                Enabled: _link != null,
                Url: enrollment?.RelayUrl,
                ProfileId: enrollment?.ProfileId,
                LinkState: link?.Status.ToString().ToLowerInvariant(),
                MachineCount: _machines.Count);
        }
    }

    /// <summary>Stops the refresh timer and the client link.</summary>
    public async ValueTask DisposeAsync()
    {
        Timer? timer;
        CancellationTokenSource? cts;
        MeshClientLink? link;
        lock (_lock)
        {
            // Set first, so a BuildAndStartLink waiting on this lock sees it and discards its new
            // link.
            _disposed = true;
            link = _link;
            _link = null;
            timer = _refreshTimer;
            _refreshTimer = null;
            cts = _cts;
            _cts = null;
            _machines = Array.Empty<MeshMachineInfo>();
        }

        // Awaited so no timer callback is still starting a refresh once the timer is gone.
        if (timer != null)
            await timer.DisposeAsync().ConfigureAwait(false);
        // A Cancel or Dispose failure is swallowed so the link below is still disposed.
        try { cts?.Cancel(); cts?.Dispose(); }
        catch { }

        if (link != null)
        {
            // Detached before disposal so late pushes are not delivered. OnEventReceived would
            // drop them anyway, since _link is already null.
            link.EventReceived = null;
            await link.DisposeAsync().ConfigureAwait(false);
        }
    }
}
