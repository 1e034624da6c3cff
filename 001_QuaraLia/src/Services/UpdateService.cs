/*
 * Checks a remote version manifest for a newer build, downloads and verifies the matching package,
 * and hands it to a generated cmd script that swaps files after the app shuts down.
 * CheckForUpdateAsync runs from a timer or a direct call and raises OnUpdateAvailable with a
 * VersionInfo. DownloadAndApplyAsync takes that info, streams the package into the updates folder,
 * checks its SHA256, extracts a zip if there is one, and raises OnUpdateReady with the extracted
 * folder or the bare exe path. ApplyUpdate takes either path on the UI thread, refuses to go on
 * while sessions are processing unless forced, writes and launches update.cmd, then shuts the app
 * down. The static flags IsUpdateActive and IsRestartingForUpdate, and the append-only log in the
 * updates folder, are shared by all these steps.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

public class UpdateService
{
    /// <summary>
    /// Base address for both manifest files; VersionUrl picks which file name is appended to it.
    /// </summary>
    private const string BaseUrl = "https://updates.example/admin/quaralia";
    /// <summary>
    /// Repeat period for the StartPeriodicCheck timer; the first check runs 5 seconds after the
    /// timer starts.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// The cap (524,288,000 bytes) is applied twice: to the advertised Content-Length before any
    /// body is read, and to the running byte count while streaming.
    /// </summary>
    private const long MaxDownloadBytes = 500 * 1024 * 1024; // 500 MB
    /// <summary>
    /// Shared working folder for downloads, extract-&lt;version&gt; folders, update.cmd, markers
    /// and the log. Log and DownloadAndApplyAsync create it on demand.
    /// </summary>
    private static readonly string UpdatesDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraLia", "updates");
    /// <summary>
    /// ApplyUpdate builds the same path again as logPath and passes it to the script resolver.
    /// </summary>
    private static readonly string UpdateLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraLia", "updates", "update.log");

    // Persistent log — survives restarts so we can read what happened during swap
    internal static void Log(string message)
    {
        // Any IO failure is swallowed, so a log write never changes the caller's control flow.
        try
        {
            Directory.CreateDirectory(UpdatesDir);
            File.AppendAllText(UpdateLogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [C#] {message}\r\n");
        }
        catch { /* never crash on logging */ }
    }

    /// <summary>
    /// Both marker paths are only passed into the script resolver; this class never reads or writes
    /// those files itself.
    /// </summary>
    public static string SuccessMarkerPath => Path.Combine(UpdatesDir, "update-success.marker");
    public static string RollbackMarkerPath => Path.Combine(UpdatesDir, "update-rollback.txt");

    /// <summary>
    /// One client is shared by every instance; pooled connections are recycled after 10 minutes
    /// instead of living for the whole process.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        // Applies to every request on this client; GetLatestManifestVersionAsync adds its own
        // 10-second token on top.
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Lets manifest JSON use any casing for property names, for example "version" or "Version".
    /// </summary>
    private static readonly JsonSerializerOptions CaseInsensitiveOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Null until StartPeriodicCheck runs and again after StopPeriodicCheck.
    /// </summary>
    private Timer _timer;

    public event Action<VersionInfo> OnUpdateAvailable;
    public event Action<int> OnDownloadProgress;
    public event Action<string> OnUpdateReady;
    public event Action<string> OnError;
    /// <summary>
    /// Static, unlike the other events, so listeners need no instance; it receives the first
    /// element of each blocking session tuple.
    /// </summary>
    public static event Action<IReadOnlyList<string>> OnUpdateBlockedByActivity;

    /// <summary>
    /// Wired by the App during startup. Returns every active transcription / scribe
    /// session so the update gate can refuse to swap while work is in flight.
    /// Null when the manager hasn't been wired.
    /// </summary>
    public static Func<IReadOnlyList<(string SessionKey, string Title)>> GetProcessingSessions { get; set; }

    /// <summary>
    /// Wired by the App during startup. Force-stops every active transcription /
    /// scribe session so the update can proceed without waiting for the user to
    /// cancel manually. Null when the App hasn't wired it — the managed
    /// cancellation is then skipped.
    /// </summary>
    public static Action ForceStopAllSessions { get; set; }

    public string CurrentVersion { get; }
    public string UpdateChannel { get; set; } = "stable";

    /// <summary>
    /// 0 means idle and 1 means a check is in flight. It is switched with Interlocked so that
    /// overlapping timer ticks and manual checks don't both run.
    /// </summary>
    private int _isChecking;

    /// <summary>
    /// Any channel value other than exactly "beta" (the comparison is case-sensitive) falls back to
    /// the stable manifest.
    /// </summary>
    private string VersionUrl => UpdateChannel == "beta" ? $"{BaseUrl}/version-beta.json" : $"{BaseUrl}/version.json";

    /// <summary>
    /// Both manifest methods return null for versions listed here. Only the keys are used; the byte
    /// values are ignored.
    /// </summary>
    public ConcurrentDictionary<string, byte> BlacklistedVersions { get; set; } = new();

    private readonly IUiDispatcher _ui;
    private readonly IAppLifetime _appLifetime;

    public UpdateService(IUiDispatcher ui, IAppLifetime appLifetime)
    {
        // For example, an informational version of "1.4.2+abc" gives "1.4.2". A missing attribute
        // gives "0.0.0", which most parseable remote versions count as newer than.
        _ui = ui;
        _appLifetime = appLifetime;
        // Read the AssemblyInformationalVersionAttribute, without the '+' build metadata.
        CurrentVersion = typeof(UpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0] ?? "0.0.0";
    }

    /// <summary>
    /// Disposing the old timer first means calling this twice still leaves a single timer running.
    /// </summary>
    public void StartPeriodicCheck()
    {
        _timer?.Dispose();
        // The returned task is discarded. CheckForUpdateAsync catches its own exceptions, so
        // nothing reaches the timer thread, and results reach listeners only through
        // OnUpdateAvailable.
        _timer = new Timer(_ => _ = CheckForUpdateAsync(), null, TimeSpan.FromSeconds(5), CheckInterval);
    }

    /// <summary>
    /// Disposing stops further ticks but does not cancel a check that is already running.
    /// </summary>
    public void StopPeriodicCheck()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Unlike CheckForUpdateAsync, this returns the manifest version even when it is not newer than
    /// CurrentVersion, ignores the _isChecking gate and raises no events. It returns null on a
    /// 10-second timeout, on a network or parse failure, or when the version is blacklisted.
    /// </summary>
    public async Task<string> GetLatestManifestVersionAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var json = await _http.GetStringAsync(VersionUrl, cts.Token).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<VersionManifest>(json, CaseInsensitiveOptions);
            if (manifest?.Version == null) return null;
            if (BlacklistedVersions.ContainsKey(manifest.Version)) return null;
            return manifest.Version;
        }
        catch
        {
            return null;
        }
    }

    public async Task<VersionInfo> CheckForUpdateAsync()
    {
        // When another check holds the flag, this returns null at once rather than waiting for
        // that check's result.
        if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0) return null;
        try
        {
            var json = await _http.GetStringAsync(VersionUrl).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<VersionManifest>(json, CaseInsensitiveOptions);
            if (manifest == null) return null;
            // Unparseable remote or local versions also count as not newer, so a malformed
            // manifest version yields no update and no error.
            if (!IsNewerVersion(manifest.Version, CurrentVersion)) return null;
            if (BlacklistedVersions.ContainsKey(manifest.Version)) return null;

            // The asset key follows the process architecture: Arm64 uses "win-arm64", and every
            // other architecture, x86 included, uses "win-x64".
            var arch = RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "win-arm64" : "win-x64";
            if (!manifest.Assets.TryGetValue(arch, out var asset)) return null;

            // The event is raised on the calling thread (the timer thread for periodic checks),
            // not through _ui.
            var info = new VersionInfo(manifest.Version, asset.Url, asset.Sha256, manifest.ReleaseNotes);
            OnUpdateAvailable?.Invoke(info);
            return info;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Reset in finally, so every exit path, including exceptions, reopens the gate for the
            // next check.
            Interlocked.Exchange(ref _isChecking, 0);
        }
    }

    // Downloads and extracts a new version.
    public async Task DownloadAndApplyAsync(VersionInfo info)
    {
        // Set before any work; the outer finally clears it on every outcome, including the early
        // returns below.
        IsUpdateActive = true;
        try
        {
            // Rotate log if too large (>1MB) to prevent infinite growth
            try
            {
                // Keeps one previous generation: update.log.old is overwritten whenever the log is
                // over 1,048,576 bytes. This happens only here, not in Log, so the log can grow
                // past that between downloads.
                if (File.Exists(UpdateLogPath) && new FileInfo(UpdateLogPath).Length > 1_048_576)
                    File.Move(UpdateLogPath, UpdateLogPath + ".old", overwrite: true);
            }
            catch { }
            Log("DownloadAndApply START v" + info.Version);

            // Needed before File.Create below, which does not create missing folders.
            Directory.CreateDirectory(UpdatesDir);

            // Only allow HTTPS download URLs
            if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps)
            {
                // Relative URLs and non-HTTPS schemes both end here; this refusal goes to OnError
                // without a log entry.
                OnError?.Invoke($"Refusing non-HTTPS update download URL: {info.DownloadUrl}");
                return;
            }

            // Every update package must come with a SHA256 to verify against.
            if (string.IsNullOrWhiteSpace(info.Sha256))
            {
                Log("Download refused: manifest provides no SHA256 for this package");
                OnError?.Invoke("Update download refused — no checksum provided for the package.");
                return;
            }

            // Carry the archive's real name from the URL; a URL without a
            // file name gets an auto-named download instead.
            var downloadPath = Path.Combine(UpdatesDir,
                Path.GetFileName(uri.LocalPath));
            // A URL path ending in "/" has an empty file name, so the name becomes
            // "update-2.0.0.zip" or "update-2.0.0.exe" depending on the URL text. A path like
            // "/a/pkg.zip" keeps "pkg.zip". The extension decides the zip or bare-exe branch
            // further down.
            if (string.IsNullOrEmpty(Path.GetFileName(uri.LocalPath)))
                downloadPath = Path.Combine(UpdatesDir,
                    info.DownloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    ? "update-" + info.Version + ".zip" : "update-" + info.Version + ".exe");
            Log("Download path: " + downloadPath);

            // ResponseHeadersRead returns as soon as the headers arrive. That lets the size check
            // reject a package before its body is read, and lets the body stream to disk instead
            // of being buffered.
            using var response = await _http.GetAsync(info.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A non-success status throws, and the outer catch reports it as "Download failed".
            response.EnsureSuccessStatusCode();

            // -1 marks a missing Content-Length. In that case only the streaming cap applies and
            // no progress is reported.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            Log($"Download started, content-length: {totalBytes}");

            if (totalBytes > MaxDownloadBytes)
            {
                Log($"Download refused: advertised size {totalBytes} exceeds cap {MaxDownloadBytes}");
                OnError?.Invoke("Update download refused — file exceeds the size limit.");
                return;
            }

            await using var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using (var fileStream = File.Create(downloadPath))
            {
                // Each read takes up to 81,920 bytes; the write after it uses only the part
                // actually read.
                var buffer = new byte[81920];
                long totalRead = 0;
                int lastReportedPercent = -1;

                while (true)
                {
                    var read = await contentStream.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
                    if (read == 0) break;
                    await fileStream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    totalRead += read;

                    // Counts the bytes actually received, so a body larger than advertised, or one
                    // with no Content-Length, is still stopped. The check runs after each chunk is
                    // written.
                    if (totalRead > MaxDownloadBytes)
                    {
                        Log($"Download aborted: stream exceeded cap {MaxDownloadBytes}");
                        OnError?.Invoke("Update download aborted — exceeded the size limit.");
                        return;
                    }

                    if (totalBytes > 0)
                    {
                        // The multiplication is done in long before the cast. For example,
                        // 26,214,400 of 104,857,600 bytes gives 25. Events fire only when the
                        // whole percent changes, so there are roughly a hundred calls rather than
                        // one per chunk.
                        var percent = (int)(totalRead * 100 / totalBytes);
                        if (percent != lastReportedPercent)
                        {
                            lastReportedPercent = percent;
                            OnDownloadProgress?.Invoke(percent);
                        }
                    }
                }

                // File.Create opens the file without sharing, so the handle must be closed before
                // ComputeSha256Async can reopen it by path; the await using then disposes an
                // already closed stream.
                await fileStream.FlushAsync().ConfigureAwait(false);
                fileStream.Close();
                Log($"Download complete, bytes written: {totalRead}");

                // Verify integrity before extracting or running the package.
                {
                    var computed = await ComputeSha256Async(downloadPath).ConfigureAwait(false);
                    var expected = info.Sha256.Trim();
                    // Only the first 8 hex characters of each hash are logged, and a shorter
                    // expected value is logged whole. The computed hash is always 64 characters,
                    // so its slice cannot fail.
                    var expectedPrefix = expected.Length >= 8 ? expected[..8] : expected;
                    Log($"SHA256 check: expected={expectedPrefix}... got={computed[..8]}... match={string.Equals(computed, expected, StringComparison.OrdinalIgnoreCase)}");
                    // Case-insensitive, so an uppercase manifest hash matches the lowercase hex
                    // from ComputeSha256Async; Trim above already removed surrounding whitespace.
                    if (!string.Equals(computed, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        // The mismatched file is deleted, so it is neither extracted nor handed to
                        // OnUpdateReady.
                        File.Delete(downloadPath);
                        OnError?.Invoke("SHA256 mismatch — download corrupted. Please try again.");
                        return;
                    }
                }
            }

            // The branch depends on the local file name; anything not ending in .zip is handed on
            // as a single executable path.
            if (downloadPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // One folder per version; a retry of the same version deletes and rebuilds it
                // below.
                var extractDir = Path.Combine(UpdatesDir, "extract-" + info.Version);
                Log("Extract dir: " + extractDir);

                // Prunes older extract-* folders before this one is created. Failures inside are
                // logged and never stop the download.
                EnforceExtractCacheHardCap(info.Version);

                if (Directory.Exists(extractDir))
                {
                    Log("Extract dir already exists — deleting old");
                    Directory.Delete(extractDir, true);
                }

                try
                {
                    // The trailing separator makes the prefix test exact; without it, a target of
                    // "extract-2.0" would also accept paths under "extract-2.0x".
                    var targetDir = Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar;
                    Directory.CreateDirectory(extractDir);

                    int extractedCount = 0;
                    using (var archive = System.IO.Compression.ZipFile.OpenRead(downloadPath))
                    {
                        Log($"ZIP entries: {archive.Entries.Count}");
                        foreach (var entry in archive.Entries)
                        {
                            // GetFullPath resolves ".." segments, so an entry such as "..\x.dll"
                            // lands outside targetDir, fails the prefix test, and aborts the whole
                            // extraction through the catch below.
                            var destPath = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
                            if (!destPath.StartsWith(targetDir, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException(
                                    $"Path traversal detected in update archive: {entry.FullName}");

                            // Entries with an empty Name are directory entries (their FullName
                            // ends in "/"); only file entries are counted.
                            if (string.IsNullOrEmpty(entry.Name))
                                Directory.CreateDirectory(destPath);
                            else
                            {
                                // Parent folders are created explicitly because an archive need
                                // not list directory entries before the files inside them.
                                Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                                entry.ExtractToFile(destPath, overwrite: true);
                                extractedCount++;
                            }
                        }
                    }

                    Log($"Extracted {extractedCount} files");
                }
                catch (Exception ex)
                {
                    Log($"Extraction FAILED: {ex.Message}");
                    // The partial folder is removed, and the exception is rethrown to the outer
                    // catch, which reports it through OnError.
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    throw;
                }

                // The archive is not needed once extracted; a failed delete is ignored.
                try { File.Delete(downloadPath); } catch { }

                // Verify exe inside extraction directory
                var exePath = Path.Combine(extractDir, "QuaraLia.exe");
                // QuaraLia.exe at the root of the extract folder is the only content check; the
                // listing below is diagnostic, and a failure there doesn't stop the update.
                var exists = File.Exists(exePath);
                var exeSize = exists ? new FileInfo(exePath).Length : 0L;
                Log($"Post-extract check: QuaraLia.exe exists={exists}, size={exeSize}");
                try
                {
                    var allFiles = Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories);
                    Log($"Extract dir contents ({allFiles.Length} files): {string.Join(", ", allFiles.Select(f => $"{Path.GetRelativePath(extractDir, f)}({new FileInfo(f).Length})"))}");
                }
                catch (Exception fe)
                {
                    Log($"Failed to list extract dir: {fe.Message}");
                }
                if (!exists)
                {
                    // Without the executable the folder is useless, so it is removed before the
                    // error is reported.
                    Directory.Delete(extractDir, true);
                    OnError?.Invoke("Update archive is corrupted: QuaraLia.exe not found.");
                    return;
                }

                Log("Firing OnUpdateReady");
                // ApplyUpdate accepts either this folder or the bare exe path from the branch
                // below, telling them apart with Directory.Exists.
                OnUpdateReady?.Invoke(extractDir);
                Log("OnUpdateReady returned");
            }
            else
            {
                Log("Bare EXE mode, firing OnUpdateReady with " + downloadPath);
                // No extraction happens in this mode; the hash was still verified above.
                OnUpdateReady?.Invoke(downloadPath);
                Log("OnUpdateReady returned");
            }
        }
        catch (Exception ex)
        {
            // The full exception, with its stack trace, goes to the log; listeners get only the
            // message.
            Log($"DownloadAndApply EXCEPTION: {ex}");
            OnError?.Invoke("Download failed: " + ex.Message);
        }
        finally
        {
            // Cleared here even after a successful handoff; ApplyUpdate sets the flag again on its
            // own.
            IsUpdateActive = false;
        }
    }

    /// <summary>
    /// Set once the update script has been launched and the app is shutting
    /// down to restart into the new version.
    /// </summary>
    public static bool IsRestartingForUpdate { get; private set; }

    /// <summary>
    /// Whether an update is currently being downloaded or applied.
    /// </summary>
    public static bool IsUpdateActive { get; private set; }

    /// <summary>
    /// Must run on the UI thread and returns BlockedByActivity, Failed or Applied. On Applied,
    /// IsUpdateActive stays true and IsRestartingForUpdate is set, because shutdown has begun.
    /// Setting force skips the activity gate and calls ForceStopAllSessions instead.
    /// </summary>
    public ApplyUpdateResult ApplyUpdate(string downloadedPath, string newVersion = null, bool force = false)
    {
        if (!_ui.IsAvailable || !_ui.CheckAccess())
            throw new InvalidOperationException("ApplyUpdate must be called on the UI thread.");

        IsUpdateActive = true;
        // Becomes true only once shutdown is reached. The finally then leaves IsUpdateActive set;
        // blocked, failed and throwing paths clear it because the app keeps running.
        bool resetFlagOnSynchronousReturn = false;
        try
        {
        // Refuse to auto-restart while any transcription / scribe job is in
        // flight, unless explicitly forced.
        var sessionGetter = GetProcessingSessions;
        // The delegate is read once into a local, so the null test and the call see the same
        // delegate even if the property is reassigned meanwhile.
        var active = sessionGetter?.Invoke();
        var activeCount = active?.Count ?? 0;
        Log($"ApplyUpdate: force={force}, processingSessions={activeCount}");
        if (!force)
        {
            // With no getter wired, the update proceeds as if no session were active.
            if (sessionGetter == null)
            {
                // App hasn't wired the manager yet — fall back to the "no
                // active sessions" assumption so updates still work during
                // early startup.
                Log("GetProcessingSessions not wired — treating as no active sessions");
            }
            else if (active != null && active.Count > 0)
            {
                // Listeners receive the first element of each tuple; the method returns before
                // anything is written or launched.
                var titles = active.Select(s => s.Item1).ToList();
                Log($"Update blocked by {activeCount} active session(s): {string.Join(", ", titles)}");
                OnUpdateBlockedByActivity?.Invoke(titles);
                return ApplyUpdateResult.BlockedByActivity;
            }
            else
            {
                Log("Update proceeding (no active sessions)");
            }
        }
        else
        {
            // Force-update: cancel all active transcription/scribe
            // sessions before spawning update.cmd.
            var force1 = ForceStopAllSessions;
            if (force1 != null)
            {
                Log("[force-stop] Force-update requested — cancelling all active sessions");
                var forceStopSw = Stopwatch.StartNew();
                try
                {
                    // An exception while stopping sessions is logged and ignored; the update
                    // continues and the elapsed time is logged either way.
                    force1();
                }
                catch (Exception ex)
                {
                    Log($"[force-stop] Error during session cancellation: {ex.Message}");
                }
                forceStopSw.Stop();
                Log($"[force-stop] Force-stop completed in {forceStopSw.ElapsedMilliseconds}ms, proceeding with update");
            }
            else
            {
                Log("[force-stop] ForceStopAllSessions not wired — skipping managed cancellation");
            }
        }

        var currentExe = Environment.ProcessPath;
        // ProcessPath can be null when the executable path cannot be determined; then nothing is
        // written or launched.
        if (string.IsNullOrEmpty(currentExe))
        {
            Log("ApplyUpdate ABORT: ProcessPath is null/empty");
            return ApplyUpdateResult.Failed;
        }
        var currentPid = Environment.ProcessId;
        // A folder means an extracted zip; a file path means bare-exe mode.
        var isFolder = Directory.Exists(downloadedPath);
        Log($"currentExe={currentExe}, pid={currentPid}, isFolder={isFolder}");
        var script = Path.Combine(UpdatesDir, "update.cmd");
        var logPath = Path.Combine(UpdatesDir, "update.log");

        // Resolve derives every path and flag the script needs; isBridge is used here only in the
        // log line below.
        var resolved = Core.Services.UpdateScriptBuilder.Resolve(
            Path.GetDirectoryName(currentExe), currentExe, downloadedPath,
            newVersion, SuccessMarkerPath, RollbackMarkerPath, UpdatesDir, logPath);
        var isBridge = resolved.IsBridge;

        // Diagnostic — is the source EXE intact at this point?
        var rawSrcExists = File.Exists(resolved.RawSourceExe);
        // Diagnostic only; a missing source executable is logged, not treated as an error at this
        // point.
        var rawSrcSize = rawSrcExists ? new FileInfo(resolved.RawSourceExe).Length : 0L;
        Log($"rawSourceExe={resolved.RawSourceExe}, exists={rawSrcExists}, size={rawSrcSize}, hasRuntimes={resolved.HasRuntimes}, hasHeadless={resolved.HasHeadless}");
        if (isFolder)
        {
            try
            {
                var topLevelEntries = Directory.GetFiles(downloadedPath, "*", SearchOption.TopDirectoryOnly);
                Log($"Source dir top-level files: {string.Join(", ", topLevelEntries.Select(Path.GetFileName))}");
            }
            catch (Exception lx) { Log($"Cannot list source dir: {lx.Message}"); }
        }

        // deleteSourceOnCleanup is set only when the source is a single file rather than an
        // extracted folder.
        var scriptContent = Core.Services.UpdateScriptBuilder.BuildUpdateScript(
            resolved.IsBridge, resolved.HasRuntimes, resolved.HasHeadless, resolved.IsFolder,
            resolved.VersionLabel, resolved.SanitizedLogPath, resolved.SanitizedUpdatesDir,
            resolved.SourceExe, resolved.TargetExe, resolved.CurrentExe, resolved.BackupExe,
            resolved.MarkerPath, resolved.RollbackPath,
            resolved.SourceRuntimes, resolved.TargetRuntimes,
            resolved.SourceHeadless, resolved.TargetHeadless,
            resolved.CleanupPath, resolved.PsTargetExe,
            rollbackLabel: null,
            deleteSourceOnCleanup: !resolved.IsFolder);
        // CRLF line endings — Windows `if/else` blocks need them to execute
        // cmds reliably; pure-LF scripts silently drop lines after a block.
        scriptContent = scriptContent.Replace("\r\n", "\n").Replace("\n", "\r\n");
        Log($"Writing update.cmd ({scriptContent.Length} chars), isBridge={isBridge}");
        // Overwrites any script left by an earlier run; the copy beside it is best-effort, and a
        // failed copy is ignored.
        File.WriteAllText(script, scriptContent);
        try { File.Copy(script, Path.Combine(UpdatesDir, "update-script-copy.cmd"), overwrite: true); }
        catch { }

        // Pre-launch diagnostic — snapshot the source EXE state RIGHT before
        // spawning the swap script, so any deltas show up in the log.
        var preLaunchSrcExists = File.Exists(resolved.RawSourceExe);
        var preLaunchSrcSize = 0L;
        // If the file disappears between the two checks, the size is left at 0 instead of
        // throwing.
        try { preLaunchSrcSize = preLaunchSrcExists ? new FileInfo(resolved.RawSourceExe).Length : 0L; } catch { }
        Log($"Pre-launch source check: exists={preLaunchSrcExists}, size={preLaunchSrcSize}");

        Log("Launching cmd.exe for update script");
        // The script path is quoted for cmd /c so spaces in the LocalApplicationData path survive.
        // The Process object is not kept, and the script starts before shutdown, so it runs
        // alongside the exiting app.
        Process.Start(new ProcessStartInfo
        {
            FileName = SystemPaths.CmdExe,
            Arguments = $"/c \"{script}\"",
            CreateNoWindow = true,
            UseShellExecute = false
        });

        // Shut the app down so the update.cmd script can swap the files.
        Log("Calling IAppLifetime.Shutdown()");
        // Both flags are set before Shutdown(0) is called, so anything running during shutdown
        // already sees them.
        IsRestartingForUpdate = true;
        resetFlagOnSynchronousReturn = true;
        _appLifetime.Shutdown(0);
        // Reached only if Shutdown returns to its caller.
        return ApplyUpdateResult.Applied;
        }
        finally
        {
            // Clears the active flag on every path except a launched restart.
            if (!resetFlagOnSynchronousReturn)
                IsUpdateActive = false;
        }
    }

    /// <summary>
    /// Hard backstop on the extract-* cache: however many extract-* dirs are
    /// on disk, delete every one the retention policy selects for the
    /// incoming version. An in-flight swap suspends the pass — the folder it
    /// points at may be the only intact copy mid-crash-recovery.
    /// </summary>
    private static void EnforceExtractCacheHardCap(string incomingVersion)
    {
        // The whole pass is wrapped, so failures are logged and never thrown back to
        // DownloadAndApplyAsync.
        try
        {
            if (!Directory.Exists(UpdatesDir)) return;
            // When a swap is reported as in flight, nothing is deleted in this pass.
            if (RollbackSwapWindow.SwapIsInFlight(UpdatesDir, DateTime.UtcNow))
            {
                Log("Extract cache hard cap: a swap is in flight (fresh rollback.cmd) — skipping this pass");
                return;
            }

            var allDirs = Directory.GetDirectories(UpdatesDir, "extract-*");
            // Which folders go is decided entirely by ComputeHardCapDeleteSet from the folder list
            // and the incoming version; this method only performs the deletes.
            var toDelete = ExtractCacheRetentionPolicy.ComputeHardCapDeleteSet(allDirs, incomingVersion);
            if (toDelete.Count == 0) return;

            Log($"Extract cache hard cap: {allDirs.Length} dirs on disk, deleting {toDelete.Count}");
            // Each delete is independent, so one folder that cannot be removed does not stop the
            // rest.
            foreach (var dir in toDelete)
            {
                try
                {
                    Directory.Delete(dir, recursive: true);
                    Log($"Extract cache hard cap: deleted {Path.GetFileName(dir)}");
                }
                catch (Exception ex)
                {
                    Log($"Extract cache hard cap: could not delete {Path.GetFileName(dir)}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log($"Extract cache hard cap failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Streams the file rather than loading it into memory and returns 64 lowercase hex characters,
    /// the form the comparison in DownloadAndApplyAsync expects.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    internal static bool IsNewerVersion(string remote, string local)
    {
        // System.Version compares each part as a number, so "1.10.0" is newer than "1.9.0", and
        // "1.2.0" is newer than "1.2" because a missing build part counts as -1. Strings such as
        // "2" or "2.0.0-beta" fail TryParse and give false.
        return Version.TryParse(remote, out var r) && Version.TryParse(local, out var l) && r > l;
    }
}
