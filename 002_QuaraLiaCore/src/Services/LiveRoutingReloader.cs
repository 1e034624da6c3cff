using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Live reload of <c>settings.json</c> role assignments for a running MCP
/// host. A host applies its boot snapshot into the team
/// <see cref="CognitRegistry"/> once at startup, so a later edit of
/// <c>cognit-for-roles</c> lands on disk but routing keeps the old
/// snapshot until something re-applies it. This is that something: it
/// holds the registries' startup references and mirrors the on-disk
/// cognits, provider table and role table into them, together with the
/// live limit-pressure fields.
///
/// Two refresh triggers exist because neither alone is enough. The file
/// watcher is event-aggregated (several writes collapse into one
/// notification) and errors do happen, so it is hint-only: a 400 ms
/// debounce window gets re-armed on every event, and the actual
/// decision — does this content differ from what is applied — is made
/// by hashing the file at refresh time, never from the event payload.
/// Per turn, route read paths re-read the file through
/// <see cref="EnsureFreshForTurn"/> before using the role table, so the
/// next executor turn after an edit picks up the new routing even when
/// no watcher event ever arrives.
/// </summary>
public sealed class LiveRoutingReloader : IDisposable
{
    private const string LogCategory = "COGNIT_EXECUTOR";

    /// <summary>
    /// Every watcher event restarts this window, so a burst of saves costs one refresh. Events at
    /// 0, 300 and 600 ms give a single refresh at about 1000 ms.
    /// </summary>
    private static readonly TimeSpan DefaultDebounceQuietWindow = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Shared by the settings-level and per-field rejection logs. Each repeat of the same rejection
    /// is logged at most once per 30 s.
    /// </summary>
    private static readonly TimeSpan RejectionLogThrottle = TimeSpan.FromSeconds(30);

    /// <summary>Quiet window required after the last watcher event before the file is read.</summary>
    internal TimeSpan DebounceQuietWindow { get; set; } = DefaultDebounceQuietWindow;

    /// <summary>
    /// Identity stamp of the credential vault file, injected so tests can
    /// observe status changes without touching the real vault. Defaults
    /// to a cheap size+mtime stamp; never throws.
    /// </summary>
    internal Func<string> VaultFileStampProvider { get; set; } = VaultFileStamp;

    /// <summary>
    /// Inclusive bounds, so 0 and 100 are accepted and -1 or 101 are rejected.
    /// </summary>
    private const int ReservedPctMin = 0;
    private const int ReservedPctMax = 100;
    private const string LimitTransplantThrottleKey = "LiveLimitFields";

    private readonly SettingsService _settingsService;
    private readonly CognitRegistry _teamCognits;
    private readonly OpenAiProviderRegistry _teamProviders;
    private readonly SecretVaultService _teamVault;
    private readonly Timer _debounceTimer;
    /// <summary>
    /// The same object as the boot snapshot the registries were built from. Refresh copies fields
    /// onto it instead of replacing the reference, so the registries reload from the object they
    /// already hold.
    /// </summary>
    private readonly AppSettings _hostSnapshot;
    private readonly object _lock = new();
    private FileSystemWatcher? _watcher;
    private bool _disposed;
    /// <summary>
    /// Volatile so lock-free readers such as CurrentMaxIterations see the newest applied snapshot.
    /// </summary>
    private volatile AppSettings _currentSnapshot;
    private string? _lastLoggedRoute;
    private string? _lastLoggedLimits;
    private DateTime _lastRejectionUtc = DateTime.MinValue;
    private string? _lastRejectionError;
    /// <summary>
    /// Keyed by limit field name, or by LimitTransplantThrottleKey when the forwarding block
    /// throws. Only touched under _lock.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastLimitRejectionUtc = new();
    private int _refreshCount;
    private string? _providerVaultSignature;
    // Content stamp of the settings.json bytes whose Cognits/Providers/
    // role state is actually applied into the live registries. Empty
    // until the first refresh, so a file present at host boot is still
    // applied on the very first refresh. Compared, under _lock, before
    // any swap so a no-op content change never rewrites the live
    // registries.
    private string _appliedContentStamp = "";

    public LiveRoutingReloader(
        SettingsService settingsService,
        CognitRegistry teamCognits,
        OpenAiProviderRegistry teamProviders,
        SecretVaultService teamVault,
        AppSettings bootSnapshot)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _teamCognits = teamCognits ?? throw new ArgumentNullException(nameof(teamCognits));
        _teamProviders = teamProviders ?? throw new ArgumentNullException(nameof(teamProviders));
        _teamVault = teamVault ?? throw new ArgumentNullException(nameof(teamVault));
        _currentSnapshot = bootSnapshot ?? throw new ArgumentNullException(nameof(bootSnapshot));
        // Both fields start as the same instance. After the first applied refresh,
        // _currentSnapshot points at the freshly loaded object and _hostSnapshot stays the mutated
        // boot object.
        _hostSnapshot = _currentSnapshot;
        // Seeded from boot so the first refresh reloads the vault only if providers or the vault
        // file differ from startup.
        _providerVaultSignature = VaultSignature(bootSnapshot);
        _debounceTimer = new Timer(OnDebounceElapsed, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// The last settings snapshot read from disk — the live routing
    /// truth as of the most recent refresh.
    /// </summary>
    public AppSettings CurrentSnapshot => _currentSnapshot;

    /// <summary>
    /// Executor iteration budget read fresh from the current settings
    /// snapshot (refreshed on demand by <see cref="Refresh"/>/
    /// <see cref="EnsureFreshForTurn"/>), so editing it in settings.json
    /// takes effect on the next turn without an MCP restart.
    /// </summary>
    public int CurrentMaxIterations => SettingsService.GetCognitExecutorMaxIterations(_currentSnapshot);

    /// <summary>
    /// Number of refresh attempts executed so far.
    /// Diagnostic/test hook proving per-turn validation actually runs
    /// on the route-selecting read paths.
    /// </summary>
    internal int RefreshCount
    {
        get
        {
            lock (_lock)
            {
                return _refreshCount;
            }
        }
    }

    /// <summary>
    /// Re-reads settings.json and, when its content actually changed
    /// since the applied state, swaps cognits, providers and role
    /// assignments into the live registries and reloads them. Any
    /// failure — transient I/O, an absent file, a null entry, a reload
    /// error — is logged as a throttled rejection and leaves the
    /// previously applied state intact.
    /// </summary>
    public void Refresh()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Counts every attempt that gets past the disposed check, including rejected ones.
            _refreshCount++;

            // A successful load alone is not taken as proof the file exists. The file must exist
            // both before and after the load, so a deletion racing the read is also rejected.
            bool settingsFileExistedBefore = File.Exists(_settingsService.SettingsFilePath);

            // Content stamp of the raw bytes, taken once per refresh and
            // compared against the applied stamp below.
            string? fileStamp = TryReadContentStamp(_settingsService.SettingsFilePath);

            AppSettings loaded;
            string? loadError;
            bool loadedOk;
            try
            {
                // OutOfMemoryException and StackOverflowException are excluded from the catch
                // below so they propagate. Every other failure keeps the applied state.
                loadedOk = _settingsService.TryLoad(out loaded, out loadError);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                LogRejectionThrottled(ex.GetType().Name + ": " + ex.Message);
                return;
            }

            if (!loadedOk)
            {
                LogRejectionThrottled(loadError ?? "settings.json present but could not be read");
                return;
            }

            if (!settingsFileExistedBefore || !File.Exists(_settingsService.SettingsFilePath))
            {
                LogRejectionThrottled("settings.json is absent");
                return;
            }

            // The 5h/weekly limit-pressure fields are forwarded before the
            // assignment half, so a malformed assignment payload cannot
            // also lose perfectly readable limit fields.
            try
            {
                ApplyLiveLimitFields(loaded);
                // A transplant that succeeds clears any earlier throttle for a transplant failure,
                // so the next failure is logged at once.
                ClearLimitFieldRejection(LimitTransplantThrottleKey);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                LogLimitFieldRejectedThrottled(LimitTransplantThrottleKey,
                    ex.GetType().Name + ": " + ex.Message);
            }

            // Checked after the limit fields and before anything reaches the vault or registries.
            // One null entry rejects the whole assignment half.
            if (loaded.Cognits?.Any(c => c == null) == true
                || loaded.OpenAiProviders?.Any(p => p == null) == true
                || loaded.RoleAssignments?.Any(r => r == null) == true)
            {
                LogRejectionThrottled("settings.json contains a null cognit/provider/role entry");
                return;
            }

            try
            {
                // Pick up a credential vault change (move/rename) or a
                // provider table change so API-key checks classify
                // against the current vault.
                string providerVaultSignature = VaultSignature(loaded);
                // This runs ahead of the content-stamp short-circuit because the vault file can
                // move while settings.json bytes stay identical.
                if (!string.Equals(providerVaultSignature, _providerVaultSignature, StringComparison.Ordinal))
                {
                    _teamVault.Reload();
                    _providerVaultSignature = providerVaultSignature;
                }
                // Cheap short-circuit when the file bytes are exactly the
                // ones already applied.
                if (fileStamp != null && fileStamp == _appliedContentStamp)
                {
                    // Clearing this means a later repeat of an earlier error is logged immediately
                    // instead of being throttled.
                    _lastRejectionError = null;
                    return;
                }

                // Providers are reloaded before cognits, and both read the boot object carrying
                // the new tables.
                _hostSnapshot.Cognits = loaded.Cognits;
                _hostSnapshot.OpenAiProviders = loaded.OpenAiProviders;
                _hostSnapshot.RoleAssignments = loaded.RoleAssignments;
                _teamProviders.Reload(_hostSnapshot);
                _teamCognits.Reload(_hostSnapshot);
                _currentSnapshot = loaded;
                // Set only after both reloads succeed. If a Reload throws, the old stamp stays and
                // the next refresh retries the same content.
                _appliedContentStamp = fileStamp ?? "";
                _lastRejectionError = null;
                LogRouteChangeIfChanged();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                LogRejectionThrottled(ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Refreshes from disk before a turn uses the role table; the name
    /// route-selecting read paths call. Failures are handled inside
    /// <see cref="Refresh"/>, which keeps the last applied state.
    /// </summary>
    public void EnsureFreshForTurn()
    {
        Refresh();
    }

    /// <summary>
    /// Logs at startup which routing is in effect after the initial
    /// snapshot load. Called once by the host right after construction.
    /// </summary>
    public void LogRouteInEffect()
    {
        lock (_lock)
        {
            string key = ComputeRouteKey();
            _lastLoggedRoute = key;
            CoreDiagnostics.Log(LogCategory, "route now in effect: " + key);

            // Same once-at-boot discipline for the 5h/weekly fields:
            // Refresh() logs only on later observed changes, so without
            // this an operator reading the log would see the SECOND
            // applied value without ever seeing the FIRST one.
            _lastLoggedLimits = null;
            LogLimitChangeIfChanged();
        }
    }

    /// <summary>
    /// Starts watching the directory containing settings.json.
    /// Event-aggregated and not guaranteed, so it only re-arms the
    /// debounce timer; correctness comes from the per-turn
    /// <see cref="EnsureFreshForTurn"/> reads and the content hash.
    /// </summary>
    public void StartWatching()
    {
        try
        {
            string filePath = _settingsService.SettingsFilePath;
            string? dir = Path.GetDirectoryName(filePath)!;
            // Creating the directory we are about to watch is idempotent;
            // if it cannot be created, the catch below logs and degrades
            // cleanly rather than this throwing.
            Directory.CreateDirectory(dir);
            lock (_lock)
            {
                // Dispose ran first, so no watcher is created that nothing would ever dispose.
                if (_disposed) return; // host already disposed: no watcher
                // A second StartWatching replaces the previous watcher rather than stacking
                // handlers.
                _watcher?.Dispose();
                // Watching the directory filtered to the file name also catches saves that replace
                // the file by create or rename. Those arrive as Created or Renamed, not Changed.
                _watcher = new FileSystemWatcher(dir!, "settings.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                };
                _watcher.Changed += OnFileChanged;
                _watcher.Created += OnFileChanged;
                _watcher.Renamed += OnFileChanged;
                _watcher.Error += OnWatcherError;
                _watcher.EnableRaisingEvents = true;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            CoreDiagnostics.Log(LogCategory,
                "settings.json watcher could not be started, per-turn refresh still applies: " +
                ex.GetType().Name + ": " + ex.Message);
            lock (_lock)
            {
                try
                {
                    _watcher?.Dispose();
                }
                catch
                {
                    // Best effort: a failing dispose leaves nothing to clean up.
                }
                _watcher = null;
            }
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        ArmDebounce();
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // A dropped watcher must not leave settings.json unread: re-arm
        // so the timer still performs one refresh even with no further
        // watcher activity. The next turn's EnsureFreshForTurn backstops
        // this regardless.
        CoreDiagnostics.Log(LogCategory,
            "settings.json watcher error, per-turn refresh still applies: " +
            e.GetException()?.Message);
        ArmDebounce();
    }

    internal void ArmDebounce()
    {
        try
        {
            // Re-arming pushes the single shot out by the full window. An infinite period means it
            // fires once per quiet spell.
            _debounceTimer.Change(DebounceQuietWindow, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // Dispose won the race against a watcher event in flight:
            // nothing left to refresh.
        }
    }

    private void OnDebounceElapsed(object? state)
    {
        // Runs on a timer thread. Refresh takes _lock and returns early once disposed, so a late
        // tick after Dispose is harmless.
        Refresh();
    }

    /// <summary>Test hook: run one observation immediately, as the timer would.</summary>
    internal void TriggerDebounceForTest()
    {
        OnDebounceElapsed(null);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _watcher?.Dispose();
            _watcher = null;
        }
        // The timer is disposed outside the lock. A callback already running blocks on _lock, then
        // sees _disposed and returns.
        _debounceTimer.Dispose();
    }

    /// <summary>
    /// SHA-256 hex of the file bytes, or null when the file cannot be
    /// read. Opened shared (ReadWrite) so a concurrent writer never
    /// fails this read with a sharing violation.
    /// </summary>
    private static string? TryReadContentStamp(string path)
    {
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            // The stamp hashes the raw bytes, so whitespace-only edits still count as a content
            // change.
            return Convert.ToHexString(SHA256.HashData(fs));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The reload-relevant part of the configuration world: the provider
    /// table plus the attached vault file's identity. A vault move or a
    /// provider table change alters this signature.
    /// </summary>
    private string VaultSignature(AppSettings settings)
    {
        // Format is the provider slice, a newline, then "vault:" and the vault stamp. A change in
        // either part triggers a vault reload.
        return ProviderSlice(settings) + "\nvault:" + VaultFileStampProvider();
    }

    /// <summary>
    /// Canonical identity of the configured OpenAI provider table. The
    /// id is length-prefixed before the newline join so a crafted id
    /// cannot collide with another provider list. A signature change
    /// forces the vault re-read in Refresh.
    /// </summary>
    private static string ProviderSlice(AppSettings settings)
    {
        if (settings.OpenAiProviders == null) return "";

        return string.Join("\n", settings.OpenAiProviders.Select(p =>
        {
            string id = p.Id ?? "";
            // Id "ab" with secret "k" gives "2:abk", while id "abk" with no secret gives "3:abk".
            // The length prefix marks where the id ends.
            return $"{id.Length}:{id}{p.ApiKeySecretName ?? ""}";
        }));
    }

    /// <summary>
    /// Cheap identity of the credential vault file: length + modification
    /// time is enough to notice a move, a rename, or an out-of-band save.
    /// Unreadable or absent files map to distinct stable markers; never
    /// throws.
    /// </summary>
    private static string VaultFileStamp()
    {
        try
        {
            var info = new FileInfo(SecretVaultService.VaultFilePath);
            // Example stamp: "2048:638000000000000000". An absent file gives "none" and an
            // unreadable one gives "unknown", so a change between these states also alters the
            // signature.
            return info.Exists ? $"{info.Length}:{info.LastWriteTimeUtc.Ticks}" : "none";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return "unknown";
        }
    }

    private string ComputeRouteKey()
    {
        return "developer -> " + RouteFor("developer") +
            ", reviewer -> " + RouteFor("reviewer");
    }

    private string RouteFor(string role)
    {
        var assignment = _teamCognits.GetRoleAssignment(role);
        // A role without an assignment, or with a null CognitId, reports "Claude".
        if (assignment?.CognitId != null)
        {
            var cognit = _teamCognits.GetById(assignment.CognitId);
            // Unknown id: surface the raw id as-is rather than
            // silently defaulting and hiding the problem.
            return cognit?.ModelId ?? assignment.CognitId;
        }
        return "Claude";
    }

    /// <summary>Logs a route change only when the route key differs from the last logged one.</summary>
    private void LogRouteChangeIfChanged()
    {
        string key = ComputeRouteKey();
        if (key == _lastLoggedRoute) return;

        _lastLoggedRoute = key;
        CoreDiagnostics.Log(LogCategory, "route now in effect: " + key);
    }

    /// <summary>
    /// Lock-serialized TEST HOOK for the 5h/weekly transplant: drives the
    /// exact same forwarding block <see cref="Refresh"/> runs with no
    /// filesystem object or debounce timer in the path.
    /// </summary>
    internal void ApplyLiveLimitFieldsForTest(AppSettings loaded)
    {
        lock (_lock)
        {
            ApplyLiveLimitFields(loaded);
        }
    }

    /// <summary>
    /// Forwards each limit-pressure field independently into the mutable
    /// host snapshot: a rejected field (out of range, unrecognised mode)
    /// keeps its previous live value with a throttled warning, and never
    /// discards an otherwise valid field.
    /// </summary>
    private void ApplyLiveLimitFields(AppSettings settings)
    {
        // The generic overload rejects any numeric value without a named member, such as an
        // out-of-range integer cast into the enum.
        if (Enum.IsDefined(settings.LimitControlMode))
        {
            _hostSnapshot.LimitControlMode = settings.LimitControlMode;
            ClearLimitFieldRejection(nameof(AppSettings.LimitControlMode));
        }
        else
        {
            LogLimitFieldRejectedThrottled(nameof(AppSettings.LimitControlMode),
                $"unrecognised mode {(int)settings.LimitControlMode}");
        }

        // A rejected value leaves the previous live value in the host snapshot untouched.
        if (settings.ReservedSessionPct is >= ReservedPctMin and <= ReservedPctMax)
        {
            _hostSnapshot.ReservedSessionPct = settings.ReservedSessionPct;
            ClearLimitFieldRejection(nameof(AppSettings.ReservedSessionPct));
        }
        else
        {
            LogLimitFieldRejectedThrottled(nameof(AppSettings.ReservedSessionPct),
                $"out of range {settings.ReservedSessionPct}");
        }

        if (settings.ReservedWeeklyPct is >= ReservedPctMin and <= ReservedPctMax)
        {
            _hostSnapshot.ReservedWeeklyPct = settings.ReservedWeeklyPct;
            ClearLimitFieldRejection(nameof(AppSettings.ReservedWeeklyPct));
        }
        else
        {
            LogLimitFieldRejectedThrottled(nameof(AppSettings.ReservedWeeklyPct),
                $"out of range {settings.ReservedWeeklyPct}");
        }

        // Logged after all three fields, so one line reports the combined result of partial
        // acceptance.
        LogLimitChangeIfChanged();
    }

    /// <summary>
    /// Logs a 5h/weekly change only when the applied value differs from
    /// the last logged one — a file that changes only its assignments
    /// produces no misleading second report here.
    /// </summary>
    private void LogLimitChangeIfChanged()
    {
        string key = $"mode={_hostSnapshot.LimitControlMode}, " +
            $"session={_hostSnapshot.ReservedSessionPct}%, weekly={_hostSnapshot.ReservedWeeklyPct}%";
        if (key == _lastLoggedLimits) return;

        _lastLoggedLimits = key;
        CoreDiagnostics.Log(LogCategory, "limit settings now in effect: " + key);
    }

    private void ClearLimitFieldRejection(string field)
    {
        // Once a field is accepted again, its next rejection is logged immediately instead of
        // waiting out the window.
        _lastLimitRejectionUtc.Remove(field);
    }

    private void LogLimitFieldRejectedThrottled(string field, string detail)
    {
        // Per-field throttling: a rejection of one limit field never
        // hides a rejection of another.
        DateTime now = DateTime.UtcNow;
        // A field rejected at 0 s is logged, then suppressed at 10 s, then logged again at 31 s.
        if (_lastLimitRejectionUtc.TryGetValue(field, out DateTime last)
            && now - last < RejectionLogThrottle)
        {
            return;
        }

        _lastLimitRejectionUtc[field] = now;
        CoreDiagnostics.Log(LogCategory,
            $"warn: live limit setting {field} rejected ({detail}), keeping previous live value");
    }

    private void LogRejectionThrottled(string error)
    {
        // Persistent identical rejections (a stuck unreadable
        // settings.json) are reported once per window, not every turn.
        DateTime now = DateTime.UtcNow;
        // A different error text is logged at once even inside the window. Only identical repeats
        // are suppressed.
        if (error == _lastRejectionError && now - _lastRejectionUtc < RejectionLogThrottle)
        {
            return;
        }

        _lastRejectionError = error;
        _lastRejectionUtc = now;
        CoreDiagnostics.Log(LogCategory,
            "settings.json refresh rejected, routing unchanged (last good state kept): " + error);
    }

}
