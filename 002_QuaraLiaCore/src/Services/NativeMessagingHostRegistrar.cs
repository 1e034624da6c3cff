using System.Text;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Self-heals the Firefox native-messaging bridge registration on launch. Firefox reads
/// per-user manifest locations, so this needs no elevation: on Windows it writes the
/// launcher .cmd, the manifest JSON and the per-user registry default value; on macOS it
/// atomically rewrites the per-user manifest so its "path" points at the install-dir iml-api.
/// </summary>
public sealed class NativeMessagingHostRegistrar
{
    public const string HostName = "quaralia_browser_bridge";
    public const string ManifestFileName = "quaralia_browser_bridge.json";
    public const string ExtensionId = "browser-mesh@quaralia.com";
    public const string RegistryKeyPath =
        @"HKCU\Software\Mozilla\NativeMessagingHosts\quaralia_browser_bridge";
    public const string MacManifestPath =
        "~/Library/Application Support/Mozilla/NativeMessagingHosts/quaralia_browser_bridge.json";

    /// <summary>
    /// Either the explicit flag written into the .cmd, or a first argument whose file name equals
    /// the manifest file name, marks a native-host launch. The file-name comparison is
    /// case-sensitive.
    /// </summary>
    public static bool IsNativeHostInvocation(string[] args) =>
        args.Length > 0 &&
        (args[0] == "--native-host" ||
         Path.GetFileName(args[0]) == ManifestFileName);

    /// <summary>
    /// macOS startup self-heal, kept separate from application startup so it is
    /// unit-testable; a failure of <paramref name="register"/> is logged, never thrown.
    /// </summary>
    internal static void RegisterAtStartupIfMac(bool isMac, Func<bool> register, Action<string> log)
    {
        // Off macOS, register is never called. Its bool result is ignored here.
        if (!isMac) return;
        try { register(); }
        catch (Exception ex) { log("native-host: startup register failed - " + ex.Message); }
    }

    private readonly Func<string> _appDataDir;
    private readonly Func<string> _imlApiExePath;
    private readonly IRegistryHost _registry;
    private readonly Func<string> _macManifestDir;
    private readonly Func<string, bool> _isExecutable;

    /// <summary>
    /// The public constructor uses the real paths, registry and executable check. The internal
    /// overloads let tests inject them.
    /// </summary>
    public NativeMessagingHostRegistrar()
        : this(DefaultAppDataDir, DefaultImlApiExePath, new RegExeRegistryHost(),
            DefaultMacManifestDir, DefaultIsExecutable) { }

    internal NativeMessagingHostRegistrar(Func<string> appDataDir, Func<string> imlApiExePath, IRegistryHost registry)
        : this(appDataDir, imlApiExePath, registry, DefaultMacManifestDir, DefaultIsExecutable) { }

    internal NativeMessagingHostRegistrar(Func<string> appDataDir, Func<string> imlApiExePath,
        IRegistryHost registry, Func<string> macManifestDir, Func<string, bool> isExecutable)
    {
        _appDataDir = appDataDir;
        _imlApiExePath = imlApiExePath;
        _registry = registry;
        _macManifestDir = macManifestDir;
        _isExecutable = isExecutable;
    }

    // Mirrors BrowserBridgeService.Status()'s dataDir derivation.
    private static string DefaultAppDataDir() =>
        Path.Combine(AppPaths.StateRoot, "QuaraLia");

    // $HOME on macOS, %USERPROFILE% elsewhere. Falls back to $HOME rather than
    // crashing if UserProfile is somehow empty (matches AppPaths's own fallback).
    private static string HomeDir()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return !string.IsNullOrEmpty(profile) ? profile : (Environment.GetEnvironmentVariable("HOME") ?? string.Empty);
    }

    // NOT functionally equivalent to BrowserBridgeService.Status()'s lookup on
    // Windows (whose session scope reads $env:QUARALIA_INSTALL_DIR first): the
    // bridge .cmd runs with native messaging's minimal environment, which
    // carries no user environment variables, so the same-nature %LOCALAPPDATA%
    // default is the only expressible form - and deliberately mirrors
    // build-publish.ps1's baked "default" install root. On macOS the lookup
    // mirrors InstallRoot.macos.ps1's $HOME-derived default; scripts/install.sh's
    // INSTALL_DIR override is session-scoped and out of scope here.
    private static string DefaultImlApiExePath()
    {
        if (!OperatingSystem.IsMacOS())
            return Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "iml-api", "iml-api.exe");
        return Path.Combine(HomeDir(), ".local", "share", "quaralia", "macos-node", "iml-api", "iml-api");
    }

    // Firefox's per-user native-messaging-hosts location on macOS.
    private static string DefaultMacManifestDir() =>
        Path.Combine(HomeDir(), "Library", "Application Support", "Mozilla", "NativeMessagingHosts");

    /// <summary>
    /// True when any of the user, group or other execute bits is set. It does not check whether the
    /// current user in particular may execute. Only reached on the macOS path.
    /// </summary>
    private static bool DefaultIsExecutable(string path) =>
        (File.GetUnixFileMode(path) &
         (UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute)) != 0;

    /// <summary>
    /// On Windows the launcher and the manifest share this directory under the app data root.
    /// </summary>
    private string NativeMessagingDir => Path.Combine(_appDataDir(), "native-messaging");

    public string ImlApiExePath => _imlApiExePath();

    // macOS registers the iml-api path directly - no launcher file to worry about.
    public string ManifestPath => OperatingSystem.IsMacOS()
        ? Path.Combine(_macManifestDir(), ManifestFileName)
        : Path.Combine(NativeMessagingDir, ManifestFileName);

    private string CmdPath => Path.Combine(NativeMessagingDir, "quaralia-native-host.cmd");

    /// <summary>
    /// Returns true only when every step completed. False covers the skipped, aborted and failed
    /// cases, each with its reason logged.
    /// </summary>
    public bool EnsureRegistered()
    {
        // EnsureRegisteredMac proves the target exists and is executable before it
        // ever writes the manifest it registers.
        if (OperatingSystem.IsMacOS())
            return EnsureRegisteredMac(_macManifestDir(), _imlApiExePath(), _isExecutable);

        // Deliberately independent sub-steps - no transaction - so a partial
        // failure leaves recoverable intermediate state, most notably a new
        // .cmd alongside a stale manifest pointing at the old one, until the
        // next launch's EnsureRegistered completes. Windows-only: macOS returned above.
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                CoreDiagnostics.Log("NATIVE_HOST", "EnsureRegistered skipped: not Windows");
                return false;
            }

            var exe = _imlApiExePath();
            // Checked before anything is written, so a missing exe never gets a launcher, manifest
            // or registry entry.
            if (!File.Exists(exe))
            {
                CoreDiagnostics.Log("NATIVE_HOST", $"EnsureRegistered aborted: iml-api.exe not found at {exe}");
                return false;
            }

            var cmd = NativeMessagingHostManifest.BuildCmd(exe);
            if (cmd is null)
            {
                CoreDiagnostics.Log("NATIVE_HOST", $"EnsureRegistered aborted: exe path is not ASCII and has no %VAR% form, cmd.exe would mis-decode it: {exe}");
                return false;
            }

            Directory.CreateDirectory(NativeMessagingDir);

            var cmdPath = CmdPath;
            var manifestPath = ManifestPath;
            // UTF-8 without a BOM. A BOM at the start of the .cmd would be read by cmd.exe as part
            // of its first command.
            var encoding = new UTF8Encoding(false);
            // The launcher is written first, then the manifest naming the launcher, then the
            // registry value naming the manifest.
            FileHelper.AtomicWriteBytes(cmdPath, encoding.GetBytes(cmd));
            FileHelper.AtomicWriteBytes(manifestPath,
                encoding.GetBytes(NativeMessagingHostManifest.Build(cmdPath)));

            // The registry write is the narrow part last: it is wrong only if
            // the .cmd and manifest it points at are not already in place.
            _registry.SetDefaultValue(RegistryKeyPath, manifestPath);

            return true;
        }
        catch (Exception ex) // must never break startup
        {
            CoreDiagnostics.Log("NATIVE_HOST", $"EnsureRegistered failed: {ex.Message}");
            return false;
        }
    }

    // macOS seam: pure, explicitly-injected logic so it is unit-testable without driving the
    // real App startup path. File-only, mirroring MacUpdaterService.InstallManifestWith: no
    // registry and no .cmd equivalent - Firefox on macOS reads the manifest JSON directly.
    // We overwrite unconditionally on every launch, so a user manually editing the .json's
    // "path" is not preserved across a restart.
    internal static bool EnsureRegisteredMac(string manifestDir, string exePath, Func<string, bool> isExecutable)
    {
        try
        {
            // Both checks run before the directory is created, so a failed check leaves nothing on
            // disk.
            if (!File.Exists(exePath))
            {
                CoreDiagnostics.Log("NATIVE_HOST", $"EnsureRegisteredMac aborted: iml-api not found at {exePath}");
                return false;
            }
            if (!isExecutable(exePath))
            {
                CoreDiagnostics.Log("NATIVE_HOST", $"EnsureRegisteredMac aborted: iml-api not executable at {exePath}");
                return false;
            }

            Directory.CreateDirectory(manifestDir);

            var manifestPath = Path.Combine(manifestDir, ManifestFileName);
            var encoding = new UTF8Encoding(false);
            // The manifest's path is the executable itself. No launcher is involved on macOS.
            FileHelper.AtomicWriteBytes(manifestPath,
                encoding.GetBytes(NativeMessagingHostManifest.Build(exePath)));
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("NATIVE_HOST", $"EnsureRegisteredMac failed: {ex.Message}");
            return false;
        }
    }
}
