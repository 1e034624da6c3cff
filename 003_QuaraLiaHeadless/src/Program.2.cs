using QuaraLia.Core;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// QuaraLia headless host: runs the QuaraLia chat engine on a machine and exposes it over the
/// mesh WebSocket protocol, optionally linked to the cloud relay.
///
/// Commands:
///   (none)          — start the WebSocket host + relay link
///   enroll [CODE]   — redeem a short human code (argument or QUARALIA_ENROLL_CODE); without a
///                     code, enroll with a profile JWT from stdin or QUARALIA_ENROLL_TOKEN
/// </summary>
internal static class Program
{
    /// <summary>Command-group names this host advertises as implemented. Per PRD-012 this is an
    /// honest capability list — the cloud routes a command only when its group is present.</summary>
    private static readonly string[] Capabilities =
    {
        "chat", "team", "subchat", "browser", "explorer", "notepad", "kb", "settings", "usage", "deploy", "state"
    };

    private static async Task<int> Main(string[] args)
    {
        // Cyrillic / UTF-8 in headless logs. Service stdout is often a pipe rather than a
        // console; changing output encoding on a non-console stream throws IOException.
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (IOException)
        {
            // Redirected stdout/stderr — keep host running; logs will use whatever encoding is set.
        }

        // Route all core diagnostics to stdout so the service log carries the same lines as
        // the GUI debug console.
        CoreDiagnostics.Sink = (category, message) =>
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{category}] {message}");

        // Per-user application-data folder; config, identity, pairing token, machine token and
        // enrollment record all live under this one directory, so both the enroll commands and the
        // normal start must resolve the same path.
        var meshDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia", "mesh");
        Directory.CreateDirectory(meshDir);

        // configCreated is passed to RunRedeemAsync as configFromDisk, which decides whether
        // redeem may save host.json or must print the relay settings for a manual edit instead.
        var config = HostConfig.LoadOrCreate(meshDir, out var configCreated);
        var identity = MachineIdentity.LoadOrCreate(meshDir);

        // Secret protector: DPAPI on Windows, plain elsewhere so the exe is at least
        // testable on a dev box.
        ILocalSecretProtector protector = OperatingSystem.IsWindows()
            ? new DpapiSecretProtector()
            : new PlainSecretProtector();

        // enroll mode: mint a code on the cloud, then `enroll <CODE>` here (primary,
        // recommended — short human-friendly code, no pipe-a-JWT needed). The JWT form is
        // still accepted: piped on stdin or via the `QUARALIA_ENROLL_TOKEN` env var, for
        // automated/headless provisioning.
        if (args is { Length: > 0 } && string.Equals(args[0], "enroll", StringComparison.OrdinalIgnoreCase))
        {
            // A code from args[1] or QUARALIA_ENROLL_CODE takes precedence; only when neither
            // holds a non-blank value does enroll fall back to the JWT path.
            var code = ResolveEnrollCode(args);
            if (string.IsNullOrEmpty(code))
                return await RunEnrollAsync(config, identity, protector, meshDir).ConfigureAwait(false);
            return await RunRedeemAsync(config, identity, protector, meshDir, code, configCreated).ConfigureAwait(false);
        }

        // The pairing token is minted only on the first run; later starts reuse the stored one,
        // and firstRun controls whether it is printed in full below.
        var pairing = new PairingTokenStore(meshDir, protector);
        var (token, firstRun) = pairing.GetOrCreate();

        var router = new MeshRouter();
        MachineMethods.Register(router, identity, pairing, Capabilities);

        // When no path is configured, the bare name "claude" is used, so the CLI has to be
        // resolvable by the process.
        var claudeExePath = config.ClaudeExePath ?? "claude";
        var hub = new MeshEventHub();
        // Chat sessions run through the Claude CLI; the other services resolve their working
        // directory through chat's TryGetWorkingDirectory.
        using var chat = MeshChatService.CreateWithCliOptions(identity, hub,
            options => new ClaudeCliBackend(
                options.WorkingDirectory,
                claudeExePath,
                options.Model,
                options.DangerouslySkipPermissions ?? true,
                options.DisallowedTools,
                options.SystemPrompt,
                options.AppendSystemPrompt));
        chat.Register(router);

        // Explorer, kb and deploy take chat.TryGetWorkingDirectory as a delegate, so chat must be
        // created before them and its working directory is looked up per call rather than captured
        // here.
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

        using var deploy = new MeshDeployService(hub, identity, chat.TryGetWorkingDirectory);
        deploy.Register(router);
        // The backlog is loaded before it is shared with the team and snapshot services, so both
        // start from the same in-memory list.
        var backlog = new BacklogService();
        backlog.Load();

        using var team = new MeshTeamService(identity, hub, backlog);
        team.Register(router);

        // State snapshots; the relay link pushes one on relay activity.
        using var snapshot = new MeshSnapshotService(identity, hub, chat, backlog, usage);

        // Sub-chats never skip permissions and take their disallowed tools from allowWriteTools,
        // unlike main chat sessions, which default DangerouslySkipPermissions to true when the
        // option is unset.
        using var subChat = new MeshSubChatService(identity, hub,
            (workingDirectory, allowWriteTools) => new ClaudeCliBackend(
                workingDirectory,
                claudeExePath,
                model: null,
                dangerouslySkipPermissions: false,
                disallowedTools: MeshSubChatSession.CliDisallowedToolsFor(allowWriteTools),
                systemPrompt: null,
                appendSystemPrompt: true),
            new SubChatHistoryService());
        subChat.Register(router);

        // Browser activity: provider results and closed connections are routed to the
        // browser service, which owns its request routing state.
        using var browser = new MeshBrowserService();
        browser.Register(router);

        await using var server = new HeadlessServer(
            config.Port,
            router,
            hub,
            onProviderResult: (result, conn) => browser.OnProviderResult(conn, result),
            onConnectionClosed: browser.OnConnectionClosed);

        // StartAsync can throw AddressInUseException either directly or wrapped, so both the
        // exception and its inner exception are checked. Any other startup failure propagates.
        try
        {
            await server.StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.AspNetCore.Connections.AddressInUseException
                                   || ex.InnerException is Microsoft.AspNetCore.Connections.AddressInUseException)
        {
            Console.WriteLine($"Port {config.Port} is already in use — another headless host may be running.");
            Console.WriteLine($"Stop it, or change \"port\" in {Path.Combine(meshDir, "host.json")} and retry.");
            return 1;
        }

        // ToString(3) prints only major.minor.build, for example 1.4.2. A missing assembly version
        // prints as 0.0.0.
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        Console.WriteLine($"QuaraLia headless host v{version}");
        Console.WriteLine($"machine:   {identity.MachineId} ({identity.DisplayName})");
        Console.WriteLine($"endpoint:  ws://127.0.0.1:{server.Port}/ws");
        Console.WriteLine($"health:    http://127.0.0.1:{server.Port}/health");
        Console.WriteLine(firstRun
            ? $"pairing:   first run — token (store it in the client): {token}"
            : $"pairing:   token already minted ({pairing.FilePath})");

        var machineTokenStore = new MachineTokenStore(meshDir, protector);
        var enrollment = RelayEnrollment.LoadOrNull(meshDir);
        var machineToken = machineTokenStore.Load();
        // The link is started only for an absolute http or https URL. A relative or non-web URL
        // counts the same as no URL.
        var hasRelayUrl = Uri.TryCreate(config.Relay.Url, UriKind.Absolute, out var relayUri)
                          && (relayUri.Scheme == Uri.UriSchemeHttp || relayUri.Scheme == Uri.UriSchemeHttps);

        MeshRelayLink? relayLink = null;
        // The relay link needs all four conditions: enabled, a valid URL, a stored machine token
        // and an enrollment record. If any one is missing, the host still serves the local
        // WebSocket.
        if (config.Relay.Enabled && hasRelayUrl && machineToken != null && enrollment != null)
        {
            relayLink = new MeshRelayLink(identity, router, hub, Capabilities,
                machineToken, enrollment.ProfileId, config.Relay.Url,
                onRelayActivity: snapshot.PushNow);
            relayLink.Start();
            Console.WriteLine($"relay:     connecting to {config.Relay.Url} (profile {enrollment.ProfileId})");
        }
        else if (config.Relay.Enabled && !hasRelayUrl)
        {
            Console.WriteLine("relay:     enabled but url is missing or invalid (need an absolute http/https url) — link disabled");
        }
        else
        {
            Console.WriteLine(config.Relay.Enabled
                ? "relay:     enabled but machine not enrolled — run `enroll`"
                : "relay:     disabled");
        }

        // Chat sync depends only on enrollment and the token, not on config.Relay.Enabled, so it
        // also runs when the relay is disabled.
        if (machineToken != null && enrollment != null)
        {
            Console.WriteLine("chatsync: running startup chat-history sync...");
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia");
            // This is awaited before "Ctrl+C to stop." is printed. A slow sync delays that line,
            // but the server is already accepting connections.
            await RunStartupChatSyncAsync(
                new ChatSyncEngine(
                    MachineTokenAuthBuilder(machineToken),
                    (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
                    "https://cloud.meshrelay.example/api/sync",
                    new ChatHistoryService(protector),
                    identity.DisplayName,
                    appDataDir,
                    s => Console.WriteLine($"chatsync: {s}"),
                    e => Console.WriteLine($"chatsync: {e.Message}")),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        else
        {
            Console.WriteLine("chatsync: machine not enrolled — startup sync skipped");
        }

        Console.WriteLine("Ctrl+C to stop.");

        // The relay link is disposed only after the server shuts down; the remaining services are
        // released by their using declarations as Main returns.
        await server.WaitForShutdownAsync().ConfigureAwait(false);
        if (relayLink is not null)
            await relayLink.DisposeAsync().ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Resolves the enroll code from the optional <c>args[1]</c>, falling back to the
    /// <c>QUARALIA_ENROLL_CODE</c> env var. Returns null when no code was supplied so
    /// the caller can fall through to the existing pipe-a-JWT enroll path.
    /// </summary>
    internal static string? ResolveEnrollCode(string[] args)
    {
        // The argument is trimmed, and a blank argument falls through to the env var instead of
        // being treated as a code.
        var fromArgs = args.Length > 1 ? args[1]?.Trim() : null;
        if (!string.IsNullOrWhiteSpace(fromArgs)) return fromArgs;
        var fromEnv = Environment.GetEnvironmentVariable("QUARALIA_ENROLL_CODE")?.Trim();
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv;
        return null;
    }

    private static string? ReadEnrollJwt()
    {
        // Stdin is read only when it is redirected, so an interactive console never blocks waiting
        // for input. Piped input takes priority over QUARALIA_ENROLL_TOKEN.
        if (Console.IsInputRedirected)
        {
            var fromStdin = Console.In.ReadToEnd()?.Trim();
            if (!string.IsNullOrWhiteSpace(fromStdin)) return fromStdin;
        }
        var fromEnv = Environment.GetEnvironmentVariable("QUARALIA_ENROLL_TOKEN")?.Trim();
        return string.IsNullOrWhiteSpace(fromEnv) ? null : fromEnv;
    }

    private static async Task<int> RunEnrollAsync(
        HostConfig config, MachineIdentity identity, ILocalSecretProtector protector, string meshDataDir)
    {
        var jwt = ReadEnrollJwt();
        if (string.IsNullOrWhiteSpace(jwt))
        {
            Console.WriteLine("enroll: no token provided — pipe the profile JWT on stdin or set QUARALIA_ENROLL_TOKEN.");
            return 1;
        }
        var url = config.Relay.Url;
        // The JWT path has no default cloud and fails without a configured URL, unlike code
        // redeem, which falls back to the default.
        if (string.IsNullOrWhiteSpace(url))
        {
            Console.WriteLine("enroll: relay url is not configured — set \"relay\": { \"url\": \"https://…\" } in host.json.");
            return 1;
        }
        var store = new MachineTokenStore(meshDataDir, protector);
        var result = await MeshEnrollClient.EnrollAsync(url, jwt, identity, store, meshDataDir).ConfigureAwait(false);
        if (!result.Success)
        {
            Console.WriteLine("enroll: failed — " + result.Error);
            return 1;
        }
        Console.WriteLine($"enroll: machine {result.MachineId} enrolled under profile {result.ProfileId}; token stored.");
        return 0;
    }

    /// <summary>
    /// Redeems a short human code (minted on the cloud by a human) for the machine token.
    /// On success, writes <c>relay.url</c>/<c>relay.enabled</c> into
    /// <c>meshDataDir/host.json</c> so the link comes up on next start. When
    /// <paramref name="configFromDisk"/> is false, relay settings are not persisted —
    /// printed as a manual fix instead.
    /// </summary>
    internal static async Task<int> RunRedeemAsync(
        HostConfig config, MachineIdentity identity, ILocalSecretProtector protector, string meshDataDir, string code, bool configFromDisk)
    {
        // The cloud the host is configured for. If the configured relay.url is missing/
        // invalid, fall back to the known default rather than failing.
        var relayUrl = Uri.TryCreate(config.Relay.Url, UriKind.Absolute, out var redeemUri)
                       && (redeemUri.Scheme == Uri.UriSchemeHttp || redeemUri.Scheme == Uri.UriSchemeHttps)
            ? config.Relay.Url!
            : "https://cloud.meshrelay.example";
        var store = new MachineTokenStore(meshDataDir, protector);
        var result = await MeshRedeemClient.RedeemAsync(relayUrl, code, identity, store, meshDataDir)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            Console.WriteLine("enroll: failed — " + result.Error);
            return 1;
        }

        // Persist the cloud + flip the relay link on, so a plain subsequent start uses it.
        config.Relay.Url = relayUrl;
        config.Relay.Enabled = true;
        if (configFromDisk)
        {
            config.Save(meshDataDir);
            Console.WriteLine($"enroll: machine {result.MachineId} enrolled under profile {result.ProfileId}; token stored, relay enabled.");
        }
        else
        {
            Console.WriteLine($"enroll: machine {result.MachineId} enrolled under profile {result.ProfileId}; token stored.");
            Console.WriteLine($"enroll: host.json is unreadable — relay settings NOT written. Fix host.json, then set \"relay\": {{ \"url\": \"{relayUrl}\", \"enabled\": true }}.");
        }
        return 0;
    }

    /// <summary>Builds the request factory for the chat-sync engine that stamps the machine
    /// token as an `Authorization: Bearer` header.</summary>
    internal static Func<HttpMethod, string, HttpRequestMessage> MachineTokenAuthBuilder(string token) =>
        (method, url) => new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) }
        };

    /// <summary>
    /// Runs the startup chat-history sync against the cloud and is best-effort: an engine
    /// fault must never abort host startup, so it is caught and logged and the host continues.
    /// </summary>
    internal static async Task RunStartupChatSyncAsync(ChatSyncEngine engine, CancellationToken ct)
    {
        try
        {
            // Every exception, cancellation included, is caught here, so a sync failure only logs
            // a line and startup continues.
            await engine.SyncChatHistoryAsync(ct);
        }
        catch (Exception e)
        {
            Console.WriteLine("chatsync: startup sync failed — " + e.Message);
        }
    }
}
