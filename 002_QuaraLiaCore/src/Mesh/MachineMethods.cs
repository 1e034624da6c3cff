using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The two methods every machine must answer: authenticate (the
/// bootstrap) and <c>describe</c> (the console's fill step uses it to
/// auto-fill a card from a simple reply). Per-command loopback-only is enforced upstream
/// (dispatch re-check); these handlers rely on that, plus the
/// pairing token for the ONE remote-reachable method.
/// </summary>
public static class MachineMethods
{
    /// <summary>
    /// The limit is counted per connection and only failures increment it. A later success does not
    /// reset it, and once it is reached even a valid token is refused until reconnect.
    /// </summary>
    public const int MaxAuthAttemptsPerConnection = 5;

    public static void Register(
        MeshRouter router,
        MachineIdentity identity,
        PairingTokenStore tokens,
        IReadOnlyList<string> capabilities,
        bool teamPipeline = false,
        IMachineUpdater? updater = null,
        string? nodeVersion = null,
        IMachineMetricsCollector? metricsCollector = null,
        string? metricsDiskPath = null,
        QuaraLia.Core.Services.NodeDependencyReport? nodeDependencies = null,
        string? degradedNote = null,
        IMachineActivitySource? activitySource = null,
        // When supplied, describe/capabilities resolve LIVE per request
        // (fresh runtime-probe results appear without restart), superseding the captured values.
        Func<AdvertisedCapabilities.Snapshot>? capabilitiesProvider = null,
        string? teamPipelineReason = null,
        Func<ProjectInventorySnapshot>? projectsProvider = null,
        // node.dependencies resolves LIVE per request when supplied,
        // reusing the SAME <see cref="TeamPipelineProbes"/> composite the live machine.capabilities
        // path already uses — the console probes within seconds of a node's Online pip flipping
        // green, so a frozen join-time startup snapshot would show the prereq banner pre-stamp.
        Func<QuaraLia.Core.Services.NodeDependencyReport>? nodeDependenciesProvider = null,
        // Updater durability: supplies the node's OWN last automatic rollback (read live
        // from its local headless-update.log at the moment of describe). Consulted only on a
        // live describe; never read from a caller, and null/omitted off the wire when absent.
        Func<QuaraLia.Core.Services.NodeRollbackEvent?>? lastRollbackProvider = null,
        // The node self-rotates ITS OWN token against its own persisted
        // enrollment. No parameters, no from/to, no claims here — the node acts only on itself.
        Func<CancellationToken, Task<RotateOutcome>>? selfRotate = null)
    {
        // This is the only handler here registered as allowAnonymous.
        router.Register("machine.authenticate", new MeshCommandHandler((command, connection) =>
        {
            // This runs before the token is read, so a connection at the limit gets RATE_LIMITED
            // regardless of what it sends.
            if (connection.FailedAuthAttempts >= MaxAuthAttemptsPerConnection)
                throw new MeshErrorException("RATE_LIMITED", "Too many failed pairing attempts on this connection; reconnect to retry.");

            // Missing params, a non-object, or a non-string token leave this null. The null is
            // still handed to Validate, and if rejected it counts as a failure.
            string? token = null;
            if (command.Params is { ValueKind: JsonValueKind.Object } p &&
                p.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String)
                token = t.GetString();

            if (!tokens.Validate(token))
            {
                // The counter is incremented before throwing, so every rejected token counts
                // toward the limit.
                connection.FailedAuthAttempts++;
                throw new MeshErrorException("UNAUTHORIZED", "Invalid pairing token.");
            }

            // The client id comes from the authenticating frame's From.
            connection.IsAuthenticated = true;
            connection.ClientId = command.From;
            return Task.FromResult<object?>(new { machineId = identity.MachineId });
        }), allowAnonymous: true);

        router.Register("machine.describe", new MeshCommandHandler((_, _) =>
        {
            // Resolve the probe-driven fields live when a provider is wired.
            var caps = capabilities;
            var note = degradedNote;
            var reason = teamPipelineReason;
            // The snapshot replaces all three captured values together, including a null note or
            // reason. Unlike the projects and rollback providers below, a throwing capabilities
            // provider is not caught here.
            if (capabilitiesProvider != null)
            {
                var snap = capabilitiesProvider();
                caps = snap.Capabilities;
                note = snap.DegradedNote;
                reason = snap.TeamPipelineReason;
            }
            // Project inventory: resolved live per
            // describe, exactly like capabilities — a node started without a configured root
            // returns an empty list, never a describe failure.
            IReadOnlyList<MeshProjectDescriptor>? projects = null;
            string? scannedRoot = null;
            string? projectsNote = null;
            if (projectsProvider != null)
            {
                try
                {
                    var snap = projectsProvider();
                    projects = snap.Projects;
                    scannedRoot = snap.ScannedRoot;
                    projectsNote = snap.Note;
                }
                catch (Exception ex)
                {
                    // A scan fault (e.g. an "open" root deleted mid-run, which is
                    // explicitly required to stay OBSERVABLE) must never fail the whole describe —
                    // the node still answers "Team Pipeline ready: yes"; only the projects list goes
                    // empty, with an explanatory note, never a silent empty list.
                    projects = null;
                    scannedRoot = null;
                    // The note carries only the exception type name, such as "project inventory
                    // unavailable: DirectoryNotFoundException". The message goes to the
                    // diagnostics log only.
                    projectsNote = "project inventory unavailable: " + ex.GetType().Name;
                    CoreDiagnostics.Log("MESH", "machine.describe project inventory read failed: " + ex.Message);
                }
            }
            // Updater durability: live, never cached—read the node's own freshest
            // rollback entry at describe time. Null on a node that never rolled back, or whose
            // provider fails.
            QuaraLia.Core.Services.NodeRollbackEvent? lastRollback = null;
            if (lastRollbackProvider != null)
            {
                try { lastRollback = lastRollbackProvider(); }
                catch (Exception ex)
                {
                    lastRollback = null; // diagnostics only; never fail describe over it
                    CoreDiagnostics.Log("MESH", "machine.describe rollback note read failed: " + ex.Message);
                }
            }
            // A null reason here is derived from teamPipeline inside BuildDescriptor.
            return Task.FromResult<object?>(identity.BuildDescriptor(caps, teamPipeline, note, reason, projects, scannedRoot, projectsNote, lastRollback));
        }));

        // Standalone capability read for a card that already has its
        // descriptor and only needs the live capability set afterwards.
        router.Register("machine.capabilities", new MeshCommandHandler((_, _) =>
        {
            var caps = capabilities;
            var reason = teamPipelineReason;
            if (capabilitiesProvider != null)
            {
                var snap = capabilitiesProvider();
                caps = snap.Capabilities;
                reason = snap.TeamPipelineReason;
            }
            // This is the same fallback BuildDescriptor applies, done inline because this reply is
            // an anonymous object. nodeVersion may be null in the reply.
            if (reason == null)
                reason = TeamPipelineReasonWire.ToWire(teamPipeline ? TeamPipelineReason.Eligible : TeamPipelineReason.Unknown);
            return Task.FromResult<object?>(new { capabilities = caps, teamPipeline, teamPipelineReason = reason, nodeVersion });
        }));

        // The node's own TeamPipeline prerequisite
        // verdicts, surfaced on the card as chips. A live provider supersedes the captured
        // report when supplied.
        if (nodeDependencies != null || nodeDependenciesProvider != null)
        {
            // When both are supplied the provider wins and is called per request. With neither,
            // node.dependencies is never registered.
            router.Register("node.dependencies", new MeshCommandHandler((_, _) =>
                Task.FromResult<object?>(nodeDependenciesProvider != null ? nodeDependenciesProvider() : nodeDependencies)));
        }

        // Registered only when the host wired an updater at all.
        if (updater != null)
        {
            // The node checks ITS OWN fixed, locally configured update
            // manifest and acts on its own decision. Params-less on purpose—nothing the caller
            // supplies can influence this (no path/url/version/command over the wire).
            router.Register("machine.update", new MeshCommandHandler(async (command, connection) =>
            {
                // The params check runs before any updater work, so a call carrying params never
                // starts an update check.
                if (!IsParamsLess(command.Params))
                    throw new MeshErrorException("INVALID_PARAMS",
                        "machine.update accepts no parameters — the node checks its own "
                        + "fixed manifest and decides. No path, url, version or command may "
                        + "be supplied over the wire.");
                // The check is tied to the requesting connection and is cancelled if that
                // connection drops.
                return await updater.CheckAndUpdateAsync(connection.ConnectionAborted).ConfigureAwait(false);
            }));
        }

        // Machine metrics: node-measured resource / activity figures — CPU load,
        // RAM used, free/total disk on the node's own state root, and machine uptime. Params-less
        // on purpose: the node measures ITS OWN machine and chooses its own disk path; nothing the
        // caller supplies (path, cadence, window) is honoured. Registered only when
        // the host wired a platform collector at all.
        if (metricsCollector != null)
        {
            router.Register("machine.metrics", new MeshCommandHandler(async (command, connection) =>
            {
                if (!IsParamsLess(command.Params))
                    throw new MeshErrorException("INVALID_PARAMS",
                        "machine.metrics accepts no parameters — the node measures its own fixed "
                        + "state-root volume.");
                // A missing disk path reaches the collector as an empty string, never as null.
                return await metricsCollector.CollectAsync(metricsDiskPath ?? "", connection.ConnectionAborted)
                    .ConfigureAwait(false);
            }));
        }

        // Live node activity: a node-local collector replaces the
        // console's hard-coded idle. Params-less on purpose — the node reports its own truth from its
        // own APIs and filesystem; nothing the caller supplies is honoured.
        if (activitySource != null)
        {
            router.Register("machine.activity", new MeshCommandHandler(async (command, connection) =>
            {
                if (!IsParamsLess(command.Params))
                    throw new MeshErrorException("INVALID_PARAMS",
                        "machine.activity accepts no parameters — the node reports its own fixed live activity.");
                return await activitySource.CollectAsync(connection.ConnectionAborted).ConfigureAwait(false);
            }));
        }

        // The node self-rotates ITS OWN token. Params-less on purpose.
        // The node consults only the rotation delegate its host wired, never a caller scope.
        if (selfRotate != null)
        {
            router.Register("machine.rotateToken", new MeshCommandHandler(async (command, connection) =>
            {
                if (!IsParamsLess(command.Params))
                    throw new MeshErrorException("INVALID_PARAMS",
                        "machine.rotateToken accepts no parameters — the node rotates its own"
                        + " token against its own enrolled relay.");
                // Rotation runs on the requesting connection's abort token.
                return await selfRotate(connection.ConnectionAborted).ConfigureAwait(false);
            }));
        }
    }

    /// <summary>
    /// Absent params, JSON null or {} pass. Any property, an array, a string or a number fails:
    /// {"x":1}, [] and "" are all rejected.
    /// </summary>
    static bool IsParamsLess(JsonElement? maybe)
    {
        if (maybe is not { } el) return true;
        if (el.ValueKind == JsonValueKind.Null) return true;
        if (el.ValueKind != JsonValueKind.Object) return false;
        // This returns on the first property, which makes it an emptiness check without counting.
        foreach (var _ in el.EnumerateObject()) return false;
        return true;
    }
}
