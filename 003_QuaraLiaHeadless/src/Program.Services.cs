using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

internal static partial class Program
{
    /// <summary>
    /// Returns null on non-Windows hosts or when construction or Start throws, so callers must
    /// treat null as running without a guardian. A returned guardian is owned and disposed by the
    /// caller.
    /// </summary>
    private static StartupGuardianService? TryStartStartupGuardian()
    {
        if (!OperatingSystem.IsWindows())
        {
            HeadlessFileLog.Echo("guardian:  non-Windows host — startup guardian disabled");
            return null;
        }

        StartupGuardianService? guardian = null;
        try
        {
            var rollbackUi = new User32RollbackPrompt();
            // Passed as delegates, so the guardian re-reads the settings file each time it asks
            // instead of using a value frozen at startup.
            Func<int> healthyMinutesSource = ReadStartupGuardHealthyMinutes;
            Func<IReadOnlyCollection<string>> failedVersionsSource = ReadFailedUpdateVersions;
            IVersionPickerLauncher pickerLauncher = new ProcessVersionPickerLauncher();
            guardian = new StartupGuardianService(
                rollbackUi,
                healthyMinutesSource,
                null, null, null, null, null, null,
                null, null, null, null, null, null,
                null,
                failedVersionsSource,
                pickerLauncher,
                null, null, null);
            // Start stays inside the try so that a throw here still disposes the constructed
            // guardian in the catch.
            guardian.Start();
            HeadlessFileLog.Echo("guardian:  armed (watching startup-state.json + 30s sweep)");
            return guardian;
        }
        catch (Exception ex)
        {
            try { guardian?.Dispose(); }
            catch { /* best-effort cleanup of a half-constructed guardian */ }

            HeadlessFileLog.Echo($"guardian:  failed to start — {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Self-watchdog for the mac daemon: armed only when started by launchd, since anywhere else a
    /// self-exit would be final. Non-fatal at startup: an unsupervised daemon simply runs unwatched.
    /// </summary>
    private static DaemonLivenessGuard? TryStartDaemonLivenessGuard(
        HeadlessServer server,
        Func<bool> relayConnected,
        string workDir)
    {
        if (!OperatingSystem.IsMacOS())
        {
            HeadlessFileLog.Echo(OperatingSystem.IsWindows()
                ? "liveness:  Windows desktop — daemon self-watchdog disabled (StartupGuardian owns restart)"
                : "liveness:  no launchd supervisor on this platform — daemon self-watchdog disabled (a self-exit would be final)");
            return null;
        }

        // Only the exact value "1" arms the guard; any other value, including "true", leaves it
        // off.
        if (Environment.GetEnvironmentVariable("QUARALIA_UNDER_LAUNCHD") != "1")
        {
            HeadlessFileLog.Echo("liveness:  not started by launchd (no QUARALIA_UNDER_LAUNCHD) — daemon self-watchdog disabled (a self-exit would be final)");
            return null;
        }

        DaemonLivenessGuard? guard = null;
        try
        {
            var updatesDir = Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "updates");

            // The shutdown token is supplied through a delegate, so the guard reads the server's
            // token when it needs it rather than capturing it now.
            guard = new DaemonLivenessGuard(
                server.Port,
                relayConnected,
                () => server.ShutdownToken,
                workDir,
                updatesDir);
            guard.Start();
            HeadlessFileLog.Echo("liveness:  armed (relay + /health self-watchdog)");
            return guard;
        }
        catch (Exception ex)
        {
            try { guard?.Dispose(); }
            catch { /* best-effort cleanup of a half-constructed guard */ }

            HeadlessFileLog.Echo($"liveness:  failed to start — {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Starts the mac failed-launch rollback guardian only on macOS, under launchd, and when this
    /// daemon runs from a <c>headless/</c> component tree whose <c>$BIN_DIR</c> can hold the stash.
    /// Any miss leaves the guardian disabled. Non-fatal: a failed start leaves the daemon running
    /// under its normal supervisor.
    /// </summary>
    private static MacNodeRollbackGuardian? TryStartMacNodeRollbackGuardian(
        Guid currentLaunchId,
        LaunchHistoryStore? launchStore,
        NodeRollbackEventStore? rollbackEventStore = null)
    {
        if (!OperatingSystem.IsMacOS())
        {
            HeadlessFileLog.Echo(OperatingSystem.IsWindows()
                ? "rollback:  Windows desktop — mac rollback guardian disabled (StartupGuardian owns rollback)"
                : "rollback:  no launchd supervisor on this platform — mac rollback guardian disabled");
            return null;
        }

        // Process-level launchd gate: a foreground or direct shell launch does not arm the guardian.
        if (Environment.GetEnvironmentVariable("QUARALIA_UNDER_LAUNCHD") != "1")
        {
            HeadlessFileLog.Echo("rollback:  not started by launchd (no QUARALIA_UNDER_LAUNCHD) — mac rollback guardian disabled");
            return null;
        }

        MacNodeRollbackGuardian? guardian = null;
        try
        {
            // $BIN_DIR is the grandparent of this process's binary: <BIN_DIR>/headless/<binary>.
            var processPath = Environment.ProcessPath;
            // For example, a binary at /opt/app/headless/node gives parent /opt/app/headless and
            // BIN_DIR /opt/app. A null ProcessPath or a binary at the filesystem root yields no
            // BIN_DIR.
            var parent = string.IsNullOrEmpty(processPath) ? null : Path.GetDirectoryName(processPath);
            var binDir = string.IsNullOrEmpty(parent) ? null : Path.GetDirectoryName(parent);
            if (string.IsNullOrEmpty(binDir))
            {
                HeadlessFileLog.Echo("rollback:  could not resolve $BIN_DIR from the daemon exe path — guardian disabled");
                return null;
            }

            var headlessFolder = Path.GetFileName(parent);
            // The comparison is ordinal, so a folder named "Headless" does not qualify.
            if (!string.Equals(headlessFolder, "headless", StringComparison.Ordinal))
            {
                // Only a daemon rooted at a headless/ component tree can have its stash restored
                // automatically; stand down otherwise.
                HeadlessFileLog.Echo(
                    $"rollback:  the daemon runs from '{parent}', not a 'headless/' component tree — install-daemon.sh "
                    + "cannot automatically restore a stash in this layout, so the rollback guardian stays disabled "
                    + "(the manual recipe install.sh prints is the way back).");
                return null;
            }

            var updatesDir = Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "updates");
            // A caller-supplied store is shared; otherwise a fresh LaunchHistoryStore is used.
            var store = launchStore ?? new LaunchHistoryStore(LaunchHistoryStore.DefaultFilePath);
            string ownVersion = HeadlessServer.OwnVersion;
            // The stash and the launch history are read through delegates, so each sweep sees the
            // current disk state. History covers the last 60 minutes measured from UTC now at the
            // moment of the read.
            guardian = new MacNodeRollbackGuardian(
                ownVersion,
                binDir,
                updatesDir,
                new ProcessMacRollbackLauncher(),
                new NodeBannedVersionsStore(),
                () => MacNodeRollbackGuardian.ReadStashFromDisk(binDir),
                () => store.GetRecent(TimeSpan.FromMinutes(60), DateTime.UtcNow),
                null,
                null,
                null,
                3,
                currentLaunchId,
                rollbackEventStore ?? new NodeRollbackEventStore());
            guardian.Start();
            HeadlessFileLog.Echo("rollback:  armed (failed-launch rollback guardian, 30s sweep)");
            return guardian;
        }
        catch (Exception ex)
        {
            try { guardian?.Dispose(); } catch { }
            HeadlessFileLog.Echo($"rollback:  failed to start — {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Wires the mac node's own updater: a fetched installer is applied only while the node is idle
    /// (no chat session in flight and no active orchestrator session). The manifest is fetched through
    /// the authenticated <c>CloudAuthService.Http</c> client on a timer.
    /// </summary>
    private static MacNodeAutoUpdatePoller? TryStartMacNodeAutoUpdate(
        MeshChatService chat,
        TeamOrchestratorService? orchestrator,
        InstallerLaunchCoordinator? installerLaunchGate)
    {
        if (!OperatingSystem.IsMacOS())
        {
            HeadlessFileLog.Echo("autoupdate: non-macOS host — disabled");
            return null;
        }
        // Declared outside the try so the catch can dispose whichever of the two was already
        // created.
        System.Threading.Timer? timer = null;
        MacNodeIdleGatedUpdater? updater = null;
        try
        {
            var bannedStore = new NodeBannedVersionsStore();
            var checker = new MacNodeUpdateChecker(
                (req, ct) => CloudAuthService.Http.SendAsync(req, ct),
                bannedVersions: () => bannedStore.ReadBanned());
            // Idle means no chat session in flight and either no orchestrator or one with no
            // active session; a null orchestrator never blocks an update.
            updater = new MacNodeIdleGatedUpdater(
                () => !chat.IsAnySessionInFlight()
                      && (orchestrator is null || !orchestrator.HasActiveSession),
                () => checker.CheckAsync(HeadlessServer.OwnVersion),
                new ProcessInstallerLauncher(),
                installerLaunchGate);
            // A non-nullable local for the timer callback to close over, instead of the nullable
            // updater variable.
            var capturedUpdater = updater;
            // The first poll fires one interval after start, not immediately. The task is
            // discarded, and the timer does not wait for it, so a poll that outlasts the interval
            // can overlap the next one.
            timer = new System.Threading.Timer(
                state => _ = SafePollAsync(capturedUpdater),
                null, MacNodeUpdateChecker.DefaultCheckInterval, MacNodeUpdateChecker.DefaultCheckInterval);
            HeadlessFileLog.Echo("autoupdate: armed (manifest poll every 6h, applies in idle)");
            return new MacNodeAutoUpdatePoller(timer, updater);
        }
        catch (Exception ex)
        {
            try { timer?.Dispose(); } catch { }
            try { updater?.Dispose(); } catch { }
            HeadlessFileLog.Echo($"autoupdate: failed to start — {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Runs fire-and-forget from the timer, where nothing observes the task, so every exception is
    /// caught and logged here.
    /// </summary>
    private static async Task SafePollAsync(MacNodeIdleGatedUpdater updater)
    {
        try
        {
            await updater.TryApplyAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo($"autoupdate: poll failed — {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the persisted confirmation-window length (<see cref="AppSettings.StartupGuardHealthyMinutes"/>)
    /// with a raw read of the settings file's top level instead of loading it through
    /// <see cref="SettingsService"/>. A missing, garbled or non-integer value yields the
    /// <see cref="AppSettings"/> default.
    /// </summary>
    internal static int ReadStartupGuardHealthyMinutes()
    {
        // The default comes from a fresh AppSettings, so it tracks whatever AppSettings declares.
        var fallback = new AppSettings().StartupGuardHealthyMinutes;
        try
        {
            var path = new SettingsService().SettingsFilePath;
            if (!File.Exists(path))
            {
                return fallback;
            }

            // Malformed JSON makes Parse throw, which the catch turns into the fallback.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path));
            // The value must be a JSON number that fits in an int. For example, 2.5 or 30000000000
            // or the string "5" fall back. There is no range check, so 0 or a negative value is
            // returned as written.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("startupGuardHealthyMinutes", out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.Number
                && value.TryGetInt32(out var minutes))
            {
                return minutes;
            }
        }
        catch
        {
            // Best-effort: an unreadable settings file keeps the default.
        }

        return fallback;
    }

    /// <summary>
    /// Reads the persisted failed-update versions with the same raw top-level read of the settings
    /// file as <see cref="ReadStartupGuardHealthyMinutes"/>. A missing, garbled or unreadable file
    /// yields the empty default.
    /// </summary>
    internal static IReadOnlyCollection<string> ReadFailedUpdateVersions()
    {
        try
        {
            var path = new SettingsService().SettingsFilePath;
            if (!File.Exists(path))
            {
                return Array.Empty<string>();
            }

            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path));
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("failedUpdateVersions", out var value)
                || value.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var versions = new List<string>();
            foreach (var element in value.EnumerateArray())
            {
                if (element.ValueKind == System.Text.Json.JsonValueKind.String
                    && element.GetString() is { } text
                    && !string.IsNullOrWhiteSpace(text))
                {
                    versions.Add(text);
                }
            }
            return versions;
        }
        catch
        {
            // Best-effort: an unreadable settings file means no restriction is known, which is
            // exactly what the unset default means — never let a read failure arm or disarm anything.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns null when the bridge is disabled, when ValidateEndpoint returns null (without
    /// logging), or when construction or registration throws. A returned service is owned by the
    /// caller.
    /// </summary>
    internal static MeshLlmService? TryRegisterLocalLlm(HostConfig config, MeshRouter router)
    {
        var llm = config.LocalLlm;
        if (!llm.Enabled)
        {
            return null;
        }

        var validation = OpenAiCompatibleService.ValidateEndpoint(llm.BaseUrl, llm.AllowPrivateNetwork);
        if (validation is null)
        {
            return null;
        }

        MeshLlmService? service = null;
        try
        {
            // Non-positive settings fall back to defaults: a 600 s timeout, and 8L * 1024 * 1024 =
            // 8,388,608 bytes for the response cap. The L suffix keeps the product in long.
            service = new MeshLlmService(new MeshLlmOptions
            {
                BaseUrl = llm.BaseUrl,
                AllowPrivateNetwork = llm.AllowPrivateNetwork,
                Timeout = TimeSpan.FromSeconds(llm.RequestTimeoutSeconds > 0 ? llm.RequestTimeoutSeconds : 600),
                ApiKey = llm.ApiKey,
                MaxResponseBytes = llm.MaxResponseBytes > 0 ? llm.MaxResponseBytes : 8L * 1024 * 1024
            });
            service.Register(router);
            HeadlessFileLog.Echo($"llm: local model bridge registered (baseUrl={llm.BaseUrl}, allowPrivateNetwork={llm.AllowPrivateNetwork})");
            return service;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("LLM", $"local model bridge failed to register — {ex.GetType().Name}: {ex.Message}; llm.* stays off");
            HeadlessFileLog.Echo($"llm: failed to register ({ex.Message}) — llm.* stays off");
            // Disposed after logging so a registration failure does not leave the half-registered
            // service's resources open.
            try { service?.Dispose(); } catch { /* best-effort cleanup */ }
            return null;
        }
    }
}
