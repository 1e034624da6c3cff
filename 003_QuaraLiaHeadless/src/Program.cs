/*
 * Entry point of the headless host. It sets up the console and diagnostics, loads host.json and
 * the machine identity from the per-user mesh folder, and then either runs a one-shot enroll or
 * redeem command or builds the daemon. On the daemon path, the startup guardians and launch
 * telemetry start first. Each mesh service is then created and registered on one MeshRouter,
 * sharing the event hub, identity, chat history, backlog and token stats. After the relay, client
 * link and machine methods are wired, the HeadlessServer starts listening, the links and watchdogs
 * are armed, a startup chat sync runs when the machine is enrolled, and Main waits for shutdown
 * while the `using` declarations dispose everything in reverse order.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaraLia.Headless;

internal static partial class Program
{
    /// <summary>
    /// The Win32 value that tells AttachConsole to attach to the parent process's console; only
    /// TryAttachParentConsole passes it.
    /// </summary>
    private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
    /// <summary>
    /// Base capability list of this node. The same array goes to the relay,
    /// MachineMethods.Register, AdvertisedCapabilities and every CapabilityReadvertiser.Apply call,
    /// so adding a name here advertises it everywhere at once.
    /// </summary>
    private static readonly string[] Capabilities =
    [
        "chat",
        "team",
        "subchat",
        "browser",
        "explorer",
        "notepad",
        "kb",
        "settings",
        "usage",
        "deploy",
        "state",
        "mail",
        "storage",
    ];

    /// <summary>
    /// Loads AttachConsole from the system directory only. A false return, such as when there is no
    /// parent console, makes TryAttachParentConsole leave stdout and stderr as they are.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool AttachConsole(uint dwProcessId);

    /// <summary>
    /// Returns the process exit code: the enroll or redeem result, 1 when the port is already
    /// taken, and 0 after a graceful shutdown.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Runs before any console write so that output from a shell launch reaches the parent
        // PowerShell or cmd window.
        if (OperatingSystem.IsWindows())
        {
            TryAttachParentConsole();
        }

        // An IOException from setting the encoding, for example when there is no usable console,
        // is swallowed so that startup still continues.
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (IOException)
        {
        }

        // Installed before any core service is built, so every CoreDiagnostics.Log call afterwards
        // goes both to stdout with a local HH:mm:ss stamp and to the headless file log.
        CoreDiagnostics.Sink = (category, message) =>
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{category}] {message}");
            HeadlessFileLog.Log(category, message);
        };

        // Per-user roaming folder QuaraLia/mesh. host.json, the identity, the pairing and machine
        // tokens and the enrollment all live here, and the folder is created if it is missing.
        var meshDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "QuaraLia", "mesh");
        Directory.CreateDirectory(meshDir);

        // configFromDisk is false when host.json could not be read. RunRedeemAsync and
        // RelayLinkController receive it so that a defaults-only config is not saved over the
        // file.
        var config = HostConfig.LoadOrCreate(meshDir, out var configFromDisk);
        var identity = MachineIdentity.LoadOrCreate(meshDir);

        // One protector encrypts the pairing token, the machine token store and the chat history.
        ILocalSecretProtector protector = LocalSecretProtector.CreateDefault();

        // The case-insensitive "enroll" subcommand exits before any daemon service starts. For
        // example, `enroll ABC123` (or QUARALIA_ENROLL_CODE) redeems the code, while a bare
        // `enroll` takes the JWT path from QUARALIA_ENROLL_TOKEN or stdin.
        if (args is { Length: > 0 } && string.Equals(args[0], "enroll", StringComparison.OrdinalIgnoreCase))
        {
            var code = ResolveEnrollCode(args);
            if (string.IsNullOrEmpty(code))
                return await RunEnrollAsync(config, identity, protector, meshDir).ConfigureAwait(false);
            return await RunRedeemAsync(config, identity, protector, meshDir, code, configFromDisk).ConfigureAwait(false);
        }

        // Armed before everything else so that it covers the rest of startup. It is null on
        // non-Windows hosts, and a `using` declaration on null is harmless.
        using var guardian = TryStartStartupGuardian();
        // Receives the macOS flag and the QUARALIA_UNDER_LAUNCHD value; when it returns null, each
        // later `launchTelemetry?.` call does nothing.
        using var launchTelemetry = MacNodeLaunchTelemetry.CreateIfSupervised(
            OperatingSystem.IsMacOS(), Environment.GetEnvironmentVariable("QUARALIA_UNDER_LAUNCHD"),
            new LaunchHistoryStore(LaunchHistoryStore.DefaultFilePath), HeadlessServer.OwnVersion, Environment.ProcessId);
        // The current launch's id is passed to the rollback guardian. Without telemetry, a fresh
        // Guid stands in so the guardian always gets a non-empty id.
        var launchId = launchTelemetry?.BeginLaunch() ?? Guid.NewGuid();
        launchTelemetry?.Start();
        // A single store instance is shared by the rollback guardian, the relay and MachineMethods
        // as their last-rollback source.
        var rollbackEvents = new NodeRollbackEventStore();
        using var rollbackGuardian = TryStartMacNodeRollbackGuardian(launchId, launchTelemetry?.Store, rollbackEvents);

        var pairing = new PairingTokenStore(meshDir, protector);
        // firstRun is true only when this call mints the token; the startup banner prints the
        // token in that case and otherwise only the file path.
        var (token, firstRun) = pairing.GetOrCreate();

        var cloudAuth = new CloudAuthService();
        HeadlessDiagnosticsWiring.Wire(new ActiveAccountEmailReader().Read);

        // Every Register call below adds methods to this one router, and the relay,
        // MachineCallController and HeadlessServer all dispatch through it.
        var router = new MeshRouter();
        var hub = new MeshEventHub();
        // When host.json sets no ClaudeExePath, the bare name "claude" is passed to every CLI
        // backend and one-shot service below.
        var claudeExePath = config.ClaudeExePath ?? "claude";
        var history = new ChatHistoryService(protector);
        // host.json's cloudBaseUrl, when set, is the base of the cloud clients and of the startup chat sync.
        var cloudBase = config.CloudBaseUrl;
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> cloudSend = (req, ct) => CloudAuthService.Http.SendAsync(req, ct);
        // Without cloudBaseUrl the client is built from CloudAuthService alone; with it, requests
        // are built by cloudAuth and sent through cloudSend against that base. The mail and
        // storage clients follow the same split.
        var s3 = cloudBase is null ? new S3MediaClient(cloudAuth) : new S3MediaClient(cloudAuth.CreateAuthenticatedRequest, cloudSend, cloudBase);
        var mediaCache = new MediaCacheService(s3);

        // Builds the main chat with a backend factory called per session options. When
        // DangerouslySkipPermissions is null, permissions are skipped (true) for the main chat,
        // unlike sub-chats.
        using var chat = MeshChatService.CreateWithCliOptions(identity, hub,
            options => new ClaudeCliBackend(
                options.WorkingDirectory,
                claudeExePath,
                options.Model,
                options.DangerouslySkipPermissions ?? true,
                options.DisallowedTools,
                ComposeMainChatSystemPrompt(options),
                options.AppendSystemPrompt),
            history,
            mediaResolver: new MeshMediaResolver(mediaCache).ResolveAsync);
        chat.Register(router);

        // The explorer, kb and deploy services resolve working directories through the chat
        // service rather than holding their own.
        using var explorer = new MeshExplorerService(chat.TryGetWorkingDirectory);
        explorer.Register(router);

        using var notepad = new MeshNotepadService();
        notepad.Register(router);

        using var kb = new MeshKbService(chat.TryGetWorkingDirectory);
        kb.Register(router);

        using var settings = new MeshSettingsService();
        settings.Register(router);

        using var usage = new MeshUsageService();
        usage.Register(router);

        // The token stats on disk, as the desktop's fleet stats page asks every remote machine for them.
        using var tokenStats = new TokenUsageStatsService { MachineIdProvider = () => identity.MachineId };
        // The stats service and the chat share one TokenUsageStatsService, so usage recorded by
        // chat turns, the planner and the LLM router is what the fleet stats page reads.
        using var stats = new MeshStatsService(tokenStats, new CostCalculator(), null);
        chat.TokenStats = tokenStats;
        stats.Register(router);

        var taskSpec = new TaskSpecService();
        // The chat looks up the active task through TaskSpecService, while the task service can
        // add or clear the chat's task preamble.
        chat.SetActiveTaskLookup(taskSpec.GetTask);
        using var task = new MeshTaskService(taskSpec, chat.TryAppendTaskPreamble, chat.TryClearTaskPreamble);
        task.Register(router);

        using var anomaly = new MeshAnomalyService();
        anomaly.Register(router);

        using var git = new MeshGitService();
        git.Register(router);

        using var deploy = new MeshDeployService(hub, identity, chat.TryGetWorkingDirectory);
        deploy.Register(router);

        // Loaded once here, before the secretary, orchestrator, planning, team, snapshot and
        // activity source read it.
        using var backlog = new BacklogService();
        backlog.Load();

        // May be null when observation is off or construction fails; turn completions reach the
        // secretary only when it started.
        using var secretary = TryStartSecretary(meshDir, history, backlog, claudeExePath);
        if (secretary is not null)
            chat.OnCanonicalTurnCompleted = secretary.OnTurnCompleted;

        // The team's dev turns run on the role's assigned Cognit when it has one (CreateDaemonDevBackend
        // tries it first): the LLM routing stack as RoleRoutingDiskReader.BuildRouter builds it, over
        // settings.json and the vault, with a provider on this machine served from host.json's localLlm.
        var llmSettingsService = new SettingsService();
        // A separate SettingsService and settings snapshot feed the vault, provider and Cognit
        // registries, which all share these instances.
        var llmSettings = llmSettingsService.Load();
        var vault = new SecretVaultService(llmSettingsService, llmSettings);
        vault.Reload();
        using var openAi = new OpenAiCompatibleService(vault, localHost: new LocalLlmHost(identity.MachineId, meshDir));
        using var ollama = new OllamaService();
        var providers = new OpenAiProviderRegistry(llmSettingsService, llmSettings);
        var cognits = new CognitRegistry(llmSettingsService, llmSettings, new ImmediateUiDispatcher());
        var llmRouter = new LlmRoleRouter(openAi, cognits, providers, ollama, new RolePromptService(), tokenStats: tokenStats);
        // Edits of settings.json reach these registries while the daemon runs: the watcher, and a fresh read before each turn.
        using var routingReloader = new LiveRoutingReloader(llmSettingsService, cognits, providers, vault, llmSettings);
        routingReloader.LogRouteInEffect();
        routingReloader.StartWatching();
        // llm.probe (loopback only) probes the role routes over these same registries.
        using var llmProbe = new LlmProbeMeshService(cognits, providers, openAi);
        llmProbe.Register(router);
        // A static hook read by InProcessCliBackendFactory. Each call refreshes routing first, so
        // every executor is built from the current settings and max-iteration value.
        InProcessCliBackendFactory.CognitExecutorProvider = () =>
        {
            routingReloader.EnsureFreshForTurn();
            return new CognitExecutorDeps(cognits, providers, openAi,
                _ => DefaultToolset.Create(), routingReloader.CurrentMaxIterations, llmRouter,
                async (prompt, system, ct) => await new ClaudeCliService { ClaudeExePath = claudeExePath }
                    .RunOneShotAsync(prompt, system, ct).ConfigureAwait(false) ?? "");
        };

        // The team pipeline runs only on a node with TeamPipelineEnabled that holds the machine
        // pipeline lock; elsewhere the team.* methods that need it answer METHOD_UNAVAILABLE.
        using var pipelineOwnership = config.TeamPipelineEnabled && TeamPipelineOwnership.TryAcquire(out var held) ? held : null;
        using var orchestrator = pipelineOwnership is null ? null : new TeamOrchestratorService(backlog, new GitService())
        {
            SettingsService = new SettingsService(),
            TokenStats = tokenStats,
            CliBackendFactory = (wd, sp, model, kind) =>
                InProcessCliBackendFactory.CreateDaemonDevBackend(claudeExePath, wd, sp, model, kind),
        };
        // Each planner turn records its token usage as TeamPlan under the working directory's
        // name. A null CLI answer becomes an exception instead of an empty plan.
        var planner = orchestrator is null ? null : new PlannerService(async (prompt, wd, ct) =>
        {
            var cli = new ClaudeCliService { ClaudeExePath = claudeExePath, WorkingDirectory = wd };
            cli.OnOneShotCompleted += r => tokenStats.Record(null, "Planner", wd, Path.GetFileName(wd), r.Model, r, TokenUsageRecordType.TeamPlan);
            return await cli.RunOneShotAsync(prompt, null, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("the planner's CLI turn gave no answer.");
        });
        // ReadAutoApprovePlans is passed as a delegate rather than a value.
        using var planning = planner is null ? null
            : new PlanningCoordinator(backlog, new ImmediateUiDispatcher(), planner, ReadAutoApprovePlans);
        var dependencyProbes = new TeamPipelineProbes(claudeExePath);
        // Checked in order, and the first match wins. For example, with the flag on and the lock
        // acquired but no Claude CLI found by the probe, the reason is NoRunnableCli.
        var teamPipelineReason = TeamPipelineReasonWire.ToWire(
            !config.TeamPipelineEnabled ? TeamPipelineReason.FlagOff
            : pipelineOwnership is null ? TeamPipelineReason.LockHeldByAnotherHost
            : !dependencyProbes.Probe().ClaudeCli.Present ? TeamPipelineReason.NoRunnableCli
            : TeamPipelineReason.Eligible);
        // Set before Initialize so that the orchestrator's first dispatch already uses the
        // host.json choice.
        TeamOrchestratorService.VerboseDispatchDiagnostics = config.TeamDispatchVerboseDiagnostics;
        orchestrator?.Initialize();
        planning?.Initialize();

        // Receives a null orchestrator and planner on non-owner nodes, which is what makes the
        // pipeline-dependent team.* methods unavailable there.
        using var team = new MeshTeamService(identity, hub, backlog, orchestrator, planner);
        team.Register(router);

        // Not registered on the router; the relay calls PushNow when it connects.
        using var snapshot = new MeshSnapshotService(identity, hub, chat, backlog, usage, orchestrator);

        var aliases = new AliasRegistryService();
        aliases.Load();
        // Sub-chat backends never skip permissions. Their disallowed tools depend on
        // allowWriteTools, and they resolve aliases through the registry loaded just above.
        using var subChat = new MeshSubChatService(identity, hub,
            (workingDirectory, allowWriteTools) => new ClaudeCliBackend(
                workingDirectory,
                claudeExePath,
                model: null,
                dangerouslySkipPermissions: false,
                disallowedTools: MeshSubChatSession.CliDisallowedToolsFor(allowWriteTools),
                systemPrompt: null,
                appendSystemPrompt: true),
            new SubChatHistoryService(),
            aliasRegistry: aliases);
        subChat.Register(router);

        // The daemon has no inbox coordinator (no team notifier); the escalation service then leaves
        // the pending-inbox rows empty and suppresses nothing.
        new MeshEscalationService(subChat, null!).Register(router);

        var vectorMemory = new VectorMemoryService();
        // Initialization is not awaited, so the experience service can be called before vector
        // memory has finished starting.
        _ = vectorMemory.InitializeAsync();
        new MeshExperienceService(subChat, chat.TryGetContextReadSession, vectorMemory).Register(router);

        using var browser = new MeshBrowserService();
        browser.Register(router);
        // On macOS the Firefox native-messaging bridge's manifest is healed on each start (the desktop does it on Windows).
        NativeMessagingHostRegistrar.RegisterAtStartupIfMac(OperatingSystem.IsMacOS(), new NativeMessagingHostRegistrar().EnsureRegistered,
            message => CoreDiagnostics.Log("NATIVE_HOST", message));

        // Resolves a media id to a local file via the cache. A null download result becomes an
        // exception carrying the id, so mail and storage commands never receive a null path.
        Func<Guid, CancellationToken, Task<string>> materializeMedia = async (mediaId, ct) =>
            await mediaCache.GetOrDownloadAsync(mediaId, ct: ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"media {mediaId} could not be downloaded.");

        using var mail = new MeshMailService(new MailCommands(cloudBase is null ? new MailCloudClient(cloudAuth)
            : new MailCloudClient(cloudAuth.CreateAuthenticatedRequest, cloudSend, cloudBase), materializeMedia));
        mail.Register(router);

        using var storage = new MeshStorageService(new StorageCommands(cloudBase is null ? new StorageCloudClient(cloudAuth, s3)
            : new StorageCloudClient(cloudAuth.CreateAuthenticatedRequest, cloudSend, cloudBase, s3), materializeMedia));
        storage.Register(router);

        // Null when localLlm is disabled, its endpoint fails validation, or registration throws;
        // llm.* methods are then simply absent.
        using var llm = TryRegisterLocalLlm(config, router);

        // The same token store backs the relay, the client link and the startup sync's machine
        // token below.
        var machineTokenStore = new MachineTokenStore(meshDir, protector);
        // A mutable holder; the readvertiser updates it after a CLI login or install, and
        // MachineMethods reads it through capabilitiesProvider.
        var capabilities = new AdvertisedCapabilities(Capabilities, teamPipelineReason: teamPipelineReason);
        // Disposed asynchronously at exit. onConnected pushes a snapshot on each connection, and
        // the team flag and reason advertised here are the ones computed above.
        await using var relay = new RelayLinkController(identity, router, hub, Capabilities, meshDir,
            machineTokenStore, config, configFromDisk, onConnected: snapshot.PushNow,
            capabilitiesSource: capabilities, teamPipeline: orchestrator is not null, teamPipelineReason: teamPipelineReason,
            lastRollbackProvider: rollbackEvents.Load);
        relay.RegisterMethods(router);

        await using var clientLink = new ClientLinkController(meshDir, machineTokenStore);
        // Lets callers arriving over the client link invoke methods on this node's router.
        new MachineCallController(clientLink, router).RegisterMethods(router);

        // The machines window's sign-in of this node's CLI; after a good login the CLI is probed
        // again and the capabilities it allows are re-advertised.
        using var login = new MeshNodeLoginService(new NodeLoginManager(new ProductionLoginProcessFactory(),
            onLoginSucceeded: async () => CapabilityReadvertiser.Apply(capabilities, relay.RepublishDescriptor,
                await dependencyProbes.ProbeAsync(CancellationToken.None).ConfigureAwait(false), Capabilities)));
        login.Register(router);

        // The machines window's install or update of this node's Claude CLI (npm), and at start the
        // one-shot self-install when host.json's autoInstallClaudeCli is on; each re-advertises after.
        var cliInstaller = new NpmClaudeCliInstaller();
        // One callback shared by the install method and the startup self-install, so both
        // re-advertise with the same capability list.
        Action<NodeDependencyReport, string?, Func<string, string>?> applyDependencies = (report, note, reason) =>
            CapabilityReadvertiser.Apply(capabilities, relay.RepublishDescriptor, report, Capabilities, note, reason);
        RegisterInstallDependency(router, cliInstaller, dependencyProbes, applyDependencies);

        // One coordinator is shared by the on-demand MacNodeUpdater and the idle-gated auto-update
        // poller, so both launch installers through the same gate.
        var installerLaunchGate = new InstallerLaunchCoordinator();
        var bannedStore = new NodeBannedVersionsStore();
        // The activity source lists one item per running orchestrator worker with a feature id,
        // labelled by the backlog title when it is non-empty and by the feature id otherwise.
        MachineMethods.Register(router, identity, pairing, Capabilities,
            teamPipeline: orchestrator is not null,
            updater: new MacNodeUpdater(
                new MacNodeUpdateChecker(
                    (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
                    bannedVersions: () => bannedStore.ReadBanned()),
                new ProcessInstallerLauncher(),
                HeadlessServer.OwnVersion,
                launchGate: installerLaunchGate),
            nodeVersion: HeadlessServer.OwnVersion,
            metricsCollector: MachineMetricsCollectorFactory.Create(),
            metricsDiskPath: meshDir,
            // One team-phase item per running team worker, labelled by its task's title.
            activitySource: new DaemonMachineActivitySource(identity, chat.SnapshotLiveActivity, orchestrator is null ? null
                : () => orchestrator.GetWorkerActivityLockFree()
                    .Where(w => w.State == OrchestratorState.Running && !string.IsNullOrEmpty(w.FeatureId))
                    .Select(w => backlog.GetFeatureById(w.FeatureId)?.Title is { Length: > 0 } title ? title : w.FeatureId).ToList()),
            capabilitiesProvider: () => capabilities.Current,
            nodeDependenciesProvider: dependencyProbes.Probe,
            lastRollbackProvider: rollbackEvents.Load,
            selfRotate: relay.RotateTokenAsync);

        // Provider results and closed connections are forwarded to the browser service, which
        // tracks its per-connection state.
        await using var server = new HeadlessServer(
            config.Port,
            router,
            hub,
            onResult: (result, conn) => browser.OnProviderResult(conn, result),
            onClosed: browser.OnConnectionClosed);

        try
        {
            // Only an address-in-use failure, direct or wrapped, is handled here; it records a
            // startup bounce and exits with 1. Any other failure propagates out of Main.
            await server.StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.AspNetCore.Connections.AddressInUseException
                                   || ex.InnerException is Microsoft.AspNetCore.Connections.AddressInUseException)
        {
            launchTelemetry?.NoteStartupBounce();
            HeadlessFileLog.Echo($"Port {config.Port} is already in use — another headless host may be running.");
            HeadlessFileLog.Echo($"Stop it, or change \"port\" in {Path.Combine(meshDir, "host.json")} and retry.");
            return 1;
        }

        HeadlessFileLog.Echo($"QuaraLia headless host v{HeadlessServer.OwnVersion}");
        HeadlessFileLog.Echo($"machine:   {identity.MachineId} ({identity.DisplayName})");
        HeadlessFileLog.Echo($"endpoint:  ws://127.0.0.1:{server.Port}/ws");
        HeadlessFileLog.Echo($"health:    http://127.0.0.1:{server.Port}/health");
        HeadlessFileLog.Echo(firstRun
            ? $"pairing:   first run — token (store it in the client): {token}"
            : $"pairing:   token already minted ({pairing.FilePath})");

        // The relay and client link start only after the server listens, and only if they are
        // enrolled in config.
        relay.StartFromConfigIfEnrolled();
        clientLink.StartFromConfigIfEnrolled();
        // Receives the server's shutdown token, so a self-install still running is cancelled when
        // the host stops.
        StartCliBootstrapInstall(config, cliInstaller, dependencyProbes, applyDependencies, server.ShutdownToken);

        // The guard treats the relay as healthy only while its link status is Connected; it is
        // null unless running on macOS under launchd.
        using var liveness = TryStartDaemonLivenessGuard(
            server, () => relay.Link?.Status == RelayLinkStatus.Connected, meshDir);
        // The telemetry's service-confirmed signal is attached only when a guard exists, and it is
        // true only once the guard reports confirmation.
        if (liveness is not null)
            launchTelemetry?.AttachServiceConfirmedSignal(() => liveness.ServiceConfirmed == true);
        using var autoUpdate = TryStartMacNodeAutoUpdate(chat, orchestrator, installerLaunchGate);

        var machineToken = machineTokenStore.Load();
        var enrollment = RelayEnrollment.LoadOrNull(meshDir);
        // The sync needs both a machine token and an enrollment record. It is awaited, so a slow
        // sync delays the Ctrl+C banner, but the server is already serving.
        if (machineToken != null && enrollment != null)
        {
            HeadlessFileLog.Echo("chatsync: running startup chat-history sync...");
            await RunStartupChatSyncAsync(
                new ChatSyncEngine(
                    MachineTokenAuthBuilder(machineToken),
                    (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
                    cloudBase is null ? "https://cloud.meshrelay.example/api/sync" : cloudBase.TrimEnd('/') + "/sync",
                    history,
                    identity.DisplayName,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia"),
                    s => HeadlessFileLog.Echo($"chatsync: {s}"),
                    e => HeadlessFileLog.Echo($"chatsync: {e.Message}")),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        else
        {
            HeadlessFileLog.Echo("chatsync: machine not enrolled — startup sync skipped");
        }

        HeadlessFileLog.Echo("Ctrl+C to stop.");

        // Returns once the server shuts down; only then is the stop recorded as graceful, after
        // which every `using` resource is disposed in reverse order.
        await server.WaitForShutdownAsync().ConfigureAwait(false);
        launchTelemetry?.NoteGracefulStop();
        return 0;
    }

    /// <summary>
    /// Owns both the poll timer and the updater it drives, so that one Dispose from Main tears down
    /// auto-update.
    /// </summary>
    private sealed class MacNodeAutoUpdatePoller : IDisposable
    {
        private readonly System.Threading.Timer _pollTimer;
        private readonly MacNodeIdleGatedUpdater _updater;

        public MacNodeAutoUpdatePoller(System.Threading.Timer pollTimer, MacNodeIdleGatedUpdater updater)
        {
            _pollTimer = pollTimer;
            _updater = updater;
        }

        /// <summary>
        /// The timer is disposed first, which stops further scheduled polls, and then the updater.
        /// </summary>
        public void Dispose()
        {
            _pollTimer.Dispose();
            _updater.Dispose();
        }
    }
}
