using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// The host's relay-link controller. Owns the *mutable enrollment state* (relay URL + profile id + link),
/// while <see cref="MeshRouter"/> owns only method registration. It provides:
///
/// <list type="bullet">
///   <item><description><b><c>machine.enroll</c></b> — loopback only. Runs enrollment, then ALWAYS reads the
///   persisted machine token BEFORE writing <c>host.json.relay</c> and starting the link.</description></item>
///   <item><description><b><c>machine.relayStatus</c></b> — returns the merged view: disk enrollment fields
///   + the <i>live</i> link state.</description></item>
/// </list>
///
/// <para><b>Host-wins-always.</b> Treats <c>host.json.relay</c> as AUTHORITATIVE: at boot
/// <see cref="StartFromConfigIfEnrolled"/> builds the link straight from those fields. <c>machine.enroll</c>
/// is just a signed-in shortcut that WRITES <c>host.json</c> — it never holds a free-floating second
/// source.</para>
///
/// <para><b>Concurrency.</b> Enrollment and link replacement are serialized by a gate so two concurrent
/// <c>machine.enroll</c> calls cannot both build and publish a link. The previous link is disposed BEFORE
/// the new one starts.</para>
/// </summary>
public sealed class RelayLinkController : IAsyncDisposable
{
    private readonly MachineIdentity _identity;
    private readonly MeshRouter _router;
    private readonly MeshEventHub _events;
    /// <summary>
    /// Boot-time advertised capabilities, passed to every relay link this controller builds.
    /// </summary>
    private readonly IReadOnlyList<string> _capabilities;
    /// <summary>The host's one <c>descriptor.stale</c> line. Carried onto each relay link.</summary>
    private readonly string _degradedNote;
    /// <summary>The live capabilities source. Carried onto each relay link when present.</summary>
    private readonly AdvertisedCapabilities _capabilitiesSource;

    /// <summary>
    /// Whether this host is in the team-pipeline line-up, and why not when it isn't. Carried onto
    /// each relay link.
    /// </summary>
    private readonly bool _teamPipeline;
    private readonly string _teamPipelineReason;
    /// <summary>The host's <c>machine.listProjects</c> inventory provider. Carried onto each relay link.</summary>
    private readonly Func<ProjectInventorySnapshot> _projectsProvider;
    private readonly Func<NodeRollbackEvent?> _lastRollbackProvider;
    private readonly string _meshDataDir;
    private readonly MachineTokenStore _tokenStore;
    private readonly HostConfig _config;
    private readonly Action _onConnected;
    private readonly Action<string> _log;
    private readonly HttpClient? _http;
    private readonly MeshRelayLinkOptions? _linkOptions;
    /// <summary>
    /// <b>Host-wins.</b> TRUE only when <c>host.json</c> existed and deserialized, so
    /// <see cref="_config"/> is the real configured object. FALSE when the file was unreadable and
    /// <em>defaults</em> were substituted — in that state a sign-in must NEVER write <c>host.json</c>:
    /// doing so would overwrite an unreadable-but-recoverable config file with one that keeps only the
    /// fields that were in scope. The link still runs in memory; only the enrollment fact is kept off
    /// disk until the file is fixed.
    /// </summary>
    private readonly bool _configFromDisk;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _rotateGate = new(1, 1);
    private volatile MeshRelayLink? _link;
    private bool _disposed;

    /// <summary>
    /// The last terminal link error the host observed (<see cref="RelayLinkStatus.Revoked"/> reads as
    /// <c>"revoked"</c>). Cleared on a successful Connected. Surfaced by <c>machine.relayStatus</c> so the
    /// device knows WHY the link went dark.
    /// </summary>
    private volatile string? _lastError;

    /// <param name="degradedNote">
    /// The host's one <c>descriptor.stale</c> line, or <c>null</c>. Stamped onto every relay link this
    /// controller builds.
    /// </param>
    /// <param name="capabilitiesSource">
    /// Optional live capabilities source; when present, every relay link this controller builds reads its
    /// current capabilities from it.
    /// </param>
    /// <param name="teamPipeline">Whether this host is in the team-pipeline line-up.</param>
    /// <param name="teamPipelineReason">The reason when it is not.</param>
    public RelayLinkController(
        MachineIdentity identity,
        MeshRouter router,
        MeshEventHub events,
        IReadOnlyList<string> capabilities,
        string meshDataDir,
        MachineTokenStore tokenStore,
        HostConfig config,
        bool configFromDisk,
        Action onConnected,
        Action<string>? log = null,
        HttpClient? http = null,
        MeshRelayLinkOptions? linkOptions = null,
        string? degradedNote = null,
        AdvertisedCapabilities? capabilitiesSource = null,
        bool teamPipeline = false,
        string? teamPipelineReason = null,
        Func<ProjectInventorySnapshot>? projectsProvider = null,
        Func<NodeRollbackEvent?>? lastRollbackProvider = null)
    {
        _teamPipeline = teamPipeline;
        _teamPipelineReason = teamPipelineReason;
        _projectsProvider = projectsProvider;
        _lastRollbackProvider = lastRollbackProvider;
        _identity = identity;
        _router = router;
        _events = events;
        _capabilities = capabilities;
        _degradedNote = degradedNote;
        _capabilitiesSource = capabilitiesSource;
        _meshDataDir = meshDataDir;
        _tokenStore = tokenStore;
        _config = config;
        _configFromDisk = configFromDisk;
        _onConnected = onConnected;
        _log = log ?? HeadlessFileLog.Echo;
        _http = http;
        _linkOptions = linkOptions;
    }

    /// <summary>The currently running link, or <c>null</c> when not linked. Test/status use only.</summary>
    internal MeshRelayLink? Link => _link;

    /// <summary>
    /// Registers <c>machine.enroll</c> + <c>machine.relayStatus</c> on the given router.
    /// </summary>
    public void RegisterMethods(MeshRouter router)
    {
        // machine.enroll — LOOPBACK ONLY. Enrolling this host under a profile installs authority over it, so a
        // phone that already holds a machine token must not be able to make this host re-home itself.
        router.Register("machine.enroll", async (command, connection) =>
        {
            // Checked before any params are read, so a non-loopback caller gets UNAUTHORIZED even
            // when its params are malformed.
            if (connection.AuthKind != MeshAuthKind.LoopbackPaired)
                throw new MeshErrorException("UNAUTHORIZED",
                    "machine.enroll is loopback-only.");
            // Params are loosely typed. A missing object, or a non-string value, leaves these
            // null, and the INVALID_PARAMS checks below reject it.
            string? relayUrl = null;
            string? credential = null;
            if (command.Params is JsonElement p && p.ValueKind == JsonValueKind.Object)
            {
                if (p.TryGetProperty("relayUrl", out var u) && u.ValueKind == JsonValueKind.String) relayUrl = u.GetString();
                if (p.TryGetProperty("credential", out var c) && c.ValueKind == JsonValueKind.String) credential = c.GetString();
            }

            // Whitespace-only values are rejected the same way as absent ones.
            if (string.IsNullOrWhiteSpace(relayUrl))
                throw new MeshErrorException("INVALID_PARAMS", "machine.enroll requires a relayUrl.");
            if (string.IsNullOrWhiteSpace(credential))
                throw new MeshErrorException("INVALID_PARAMS", "machine.enroll requires a credential.");

            // CancellationToken.None means nothing cancels the enrollment or the gate wait once
            // the call is accepted.
            var outcome = await EnrollAndLinkAsync(relayUrl!, credential!, CancellationToken.None);
            // Failure surfaces as INTERNAL with the coordinator's message. The token itself never
            // goes back to the caller, only the two ids.
            if (!outcome.Success)
                throw new MeshErrorException("INTERNAL", outcome.Error ?? "enrollment failed.");
            return new { profileId = outcome.ProfileId, machineId = outcome.MachineId };
        },
        allowAnonymous: false);

        // Status() is synchronous, so it is wrapped in a completed task to fit the handler shape.
        // There is no AuthKind check here, unlike machine.enroll.
        router.Register("machine.relayStatus", (_, _) => Task.FromResult<object>(Status()),
        allowAnonymous: false);
    }

    /// <summary>
    /// Boot path. Builds the link straight from <c>host.json.relay</c> when enabled, the URL is usable, a
    /// machine token is persisted and an enrollment exists (host-wins-always); otherwise logs why not.
    /// </summary>
    public void StartFromConfigIfEnrolled()
    {
        // All inputs are read on every boot. The link starts only when all four conditions hold;
        // any one failing gives a log line, never a partial link.
        var enrollment = RelayEnrollment.LoadOrNull(_meshDataDir);
        var machineToken = _tokenStore.Load();
        var validUrl = RelayEnrollment.TryBuildEndpoint(
            _config.Relay.Url, "/api/mesh/machine-ticket", out _, out var why);

        if (_config.Relay.Enabled && validUrl && machineToken is not null && enrollment is not null)
        {
            // Uses the host.json URL, not the one saved with the enrollment. This is host-wins at
            // boot.
            BuildAndStartLink(machineToken, enrollment.ProfileId, _config.Relay.Url!);
            return;
        }

        // When both the URL and the enrollment are bad, only the unusable URL is reported.
        if (_config.Relay.Enabled && !validUrl)
            _log($"relay:     enabled but url is unusable ({why}) — link disabled");
        else
            _log(_config.Relay.Enabled
                ? "relay:     enabled but machine not enrolled — run `enroll`"
                : "relay:     disabled");
    }

    /// <summary>
    /// Runs enrollment, reads the persisted machine token, then writes <c>host.json.relay</c> and
    /// (re)starts the link. ALWAYS token first — never the reverse.
    /// </summary>
    public async Task<RelayEnrollOutcome> EnrollAndLinkAsync(string relayUrl, string credential, CancellationToken ct)
    {
        // Enrollment runs outside _gate, so two concurrent calls can both reach the relay. Only
        // the config write and link swap below are serialized. The coordinator persists the token
        // itself.
        var result = await MachineEnrollmentCoordinator.EnrollAsync(
            relayUrl, credential, _identity, _tokenStore, _meshDataDir, _http, ct);

        if (!result.Success)
            return RelayEnrollOutcome.Fail(result.Error ?? "enrollment failed.");

        // The gate wait honours ct. A cancellation here leaves the token persisted but no link
        // started.
        await _gate.WaitAsync(ct);
        try
        {
            // Checked under the gate because DisposeAsync sets _disposed while holding it. A link
            // built after that would never be disposed.
            if (_disposed)
                return RelayEnrollOutcome.Fail("controller is shutting down.");

            // Token is already persisted by the coordinator. NOW — and only now — write host.json and link.
            var machineToken = _tokenStore.Load();
            // Re-read from the store rather than taken from the result, so the link runs on
            // exactly what a restart would load.
            if (machineToken is null)
                return RelayEnrollOutcome.Fail("machine token missing after enrollment.");

            // Mutated in memory even when disk is not written, so Status() reports the new URL and
            // Enabled for this run.
            _config.Relay.Url = relayUrl;
            _config.Relay.Enabled = true;
            // ONLY write host.json when the in-memory `_config` IS the configured object. If host.json was
            // unreadable the host substituted defaults (_configFromDisk == false) — saving those back
            // would drop every unknown field from a recoverable file. Keep the fact in memory for THIS run
            // (the link below still comes up) and leave the disk untouched.
            if (_configFromDisk)
            {
                _config.Save(_meshDataDir);
                _log($"relay:     enrolled under profile {result.ProfileId}; host.json relay enabled.");
            }
            else
                _log($"relay:     enrolled under profile {result.ProfileId}; host.json unreadable — " +
                     "relay settings NOT written. Fix host.json.");

            // The old link is disposed before the new one is built, so at most one link runs at
            // any time.
            await DisposeLinkAsync();
            // Cleared so an error such as "revoked" from the previous link is not reported against
            // the new one.
            _lastError = null;
            BuildAndStartLink(machineToken, result.ProfileId!, relayUrl);
            return RelayEnrollOutcome.Ok(result.ProfileId!, result.MachineId!);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Exchanges the live machine token for a replacement at the relay. Serialized against
    /// enrollment/replacement by the SAME gate. The new token is persisted first; only then is the link
    /// recycled onto it.
    /// </summary>
    public async Task<RotateOutcome> RotateTokenAsync(CancellationToken ct)
    {
        // Single-flight, and NON-blocking on contention. An in-flight rotation cannot be made faster or
        // duplicated by a second caller, so a caller that finds one running gets an immediate, honest
        // "one is already in progress" rather than parking on the gate for a full relay round trip and
        // then minting again.
        if (!await _rotateGate.WaitAsync(0, ct).ConfigureAwait(false))
            return RotateOutcome.Failed("a token rotation is already in progress.");
        try
        {
        // These reads happen under _rotateGate only. The relay round trip below also runs outside
        // _gate, so enrollment and disposal are not blocked while it waits.
        var enrollment = RelayEnrollment.LoadOrNull(_meshDataDir);
        var current = _tokenStore.Load();
        // An empty stored token counts as not enrolled.
        if (enrollment is null || string.IsNullOrEmpty(current))
            return RotateOutcome.Failed("this machine is not enrolled — nothing to rotate.");

        var outcome = await MeshRotateTokenClient
            .RotateAsync(enrollment.RelayUrl, current, _http, ct).ConfigureAwait(false);

        switch (outcome.Kind)
        {
            // Theft is the only rotation outcome that sets _lastError. It returns without touching
            // the current link.
            case MeshRotateTokenClient.RotateResultKind.AlreadyRotated:
                _lastError = outcome.Error;
                _log($"relay:     token rotation refused (401) — {outcome.Error}");
                return RotateOutcome.Theft(outcome.Error!);
            // A plain failure leaves both _lastError and the link as they were.
            case MeshRotateTokenClient.RotateResultKind.TransientError:
                _log($"relay:     token rotation failed — {outcome.Error}");
                return RotateOutcome.Failed(outcome.Error!);
        }

        // Non-null because both non-success kinds have already returned above.
        var newToken = outcome.Token!;
        await _gate.WaitAsync(ct);
        try
        {
            if (_disposed)
                return RotateOutcome.Failed("controller is shutting down.");

            // Persist FIRST, then recycle the link onto it, because a restart after this point must come
            // up on the new token.
            try { _tokenStore.Save(newToken); }
            catch (Exception ex)
            {
                // Only the exception type name is logged, never its message.
                _log($"relay:     token minted but persist failed — {ex.GetType().Name}");
                return RotateOutcome.Failed(
                    $"token minted but could not be persisted ({ex.GetType().Name}); the previous token is unchanged.");
            }

            await DisposeLinkAsync();
            _lastError = null;
            // Profile id and URL come from the enrollment file read before the rotation, not from
            // host.json.
            BuildAndStartLink(newToken, enrollment.ProfileId, enrollment.RelayUrl);
            return RotateOutcome.Success("machine token rotated; relay link reconnecting with the new token.");
        }
        finally
        {
            _gate.Release();
        }
        }
        finally
        {
            // Released on every path, including throws from the relay call or the gate wait, so a
            // later rotation is never refused forever.
            _rotateGate.Release();
        }
    }

    /// <summary>The merged disk+live status snapshot for the <c>machine.relayStatus</c> RPC.</summary>
    public RelayStatusSnapshot Status()
    {
        var enrollment = RelayEnrollment.LoadOrNull(_meshDataDir);
        var link = _link;                                          // one read: the link may be swapped mid-call
        // The enum name is lower-cased, e.g. PendingApproval becomes "pendingapproval".
        var linkState = link?.Status.ToString().ToLowerInvariant();
        // A live link parked in PendingApproval means the engineer must act on an
        // EXISTING machine before the relay link goes green — surface WHICH, not just a label.
        string? detail = link is not null && link.Status == RelayLinkStatus.PendingApproval
            ? "waiting for owner approval on an existing machine"
            : null;

        // When not enrolled, Enabled and Url are reported as false/null even if host.json sets
        // them.
        if (enrollment is null)
        {
            // Not enrolled: still report the live link state.
            return new RelayStatusSnapshot(Enabled: false, Url: null, ProfileId: null,
                MachineId: _identity.MachineId, LinkState: linkState, LastError: _lastError, Detail: detail);
        }

        return new RelayStatusSnapshot(
            Enabled: _config.Relay.Enabled,
            Url: _config.Relay.Url,
            ProfileId: enrollment.ProfileId,
            MachineId: _identity.MachineId,
            LinkState: linkState,
            LastError: _lastError,
            Detail: detail);
    }

    /// <summary>Publish one <c>machine.descriptor</c> change for the live link. No-op when not linked.</summary>
    public void RepublishDescriptor()
    {
        var link = _link;
        if (link is null) return;
        // Fire-and-forget: the caller never waits on relay I/O, and failures are only logged. It
        // works on the link read above even if that link is swapped meanwhile.
        _ = Task.Run(async () =>
        {
            // The default token means the republish itself is not cancellable.
            try { await link.RepublishDescriptorAsync(default); }
            catch (Exception ex) { _log($"relay:     descriptor republish failed: {ex.GetType().Name}"); }
        });
    }

    /// <summary>
    /// Builds a relay link from this controller's dependencies, subscribes to its status changes,
    /// publishes it as the current link and starts it.
    /// </summary>
    private void BuildAndStartLink(string machineToken, string profileId, string relayUrl)
    {
        var link = new MeshRelayLink(
            _identity, _router, _events, _capabilities, machineToken, profileId, relayUrl,
            _linkOptions, _http, _onConnected, _degradedNote,
            _capabilitiesSource is null ? null : () => _capabilitiesSource.Current,
            _teamPipeline, _teamPipelineReason,
            _projectsProvider, _lastRollbackProvider);

        // Subscribed before Start so the first status change is not missed.
        link.StatusChanged += OnLinkStatusChanged;
        // Published before Start so Status() and DisposeLinkAsync can see the link as soon as it
        // can connect.
        _link = link;
        link.Start();
        _log($"relay:     connecting to {relayUrl} (profile {profileId})");
    }

    private void OnLinkStatusChanged(RelayLinkStatus status)
    {
        switch (status)
        {
            // Only Connected clears _lastError and only Revoked sets it. PendingApproval just
            // logs, and other statuses change nothing.
            case RelayLinkStatus.Connected:
                _lastError = null;
                break;
            case RelayLinkStatus.Revoked:
                _lastError = "revoked";
                break;
            case RelayLinkStatus.PendingApproval:
                _log("relay:     pending approval — waiting for owner approval on an existing machine");
                break;
        }
    }

    private async Task DisposeLinkAsync()
    {
        var old = _link;
        // Cleared before the dispose is awaited so concurrent Status() or RepublishDescriptor
        // callers stop seeing the link that is shutting down.
        _link = null;
        if (old is not null)
        {
            old.StatusChanged -= OnLinkStatusChanged;                 // don't leak this handler into the next link
            await old.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Takes the same gate as enrollment and rotation, so an in-flight swap completes first.
        // Afterwards _disposed makes any later swap return a shutting-down failure.
        await _gate.WaitAsync();
        try
        {
            _disposed = true;
            await DisposeLinkAsync();
        }
        finally
        {
            _gate.Release();
        }
    }
}
