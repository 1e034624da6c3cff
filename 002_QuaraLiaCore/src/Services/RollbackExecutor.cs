using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Rollback swap: acquires a rollback source (local sealed extract cache first, then the
/// S3 archive), writes the blacklist marker (<c>update-rollback.txt</c>), runs an optional
/// pre-swap hook and launches the Windows swap script.
/// <para>
/// <b>Marker-before-swap is load-bearing.</b> The rollback swap is only ever launched AFTER the
/// blacklist marker is durably written.
/// </para>
/// <para>
/// <b>Availability:</b> <see cref="Execute"/> acquires the rollback SOURCE before the
/// blacklist marker. A local sealed extract cache or verified S3 archive may advance rollback;
/// an unreachable or rejected source returns a non-advancing result and preserves the ladder
/// rung for retry.
/// </para>
/// </summary>
public sealed class RollbackExecutor
{
    /// <summary>
    /// 524_288_000 is 500 × 1024 × 1024. The same cap is checked twice: against the advertised
    /// Content-Length and against the bytes actually read.
    /// </summary>
    private const long MaxDownloadBytes = 524_288_000; // 500 MB cap
    // Idle timeout: the transfer clock restarts whenever bytes are flowing, so a
    // slow-but-alive link completes instead of trapping the app in a permanent rollback
    // loop, while a dead link still fails promptly instead of hanging.
    private static readonly TimeSpan NetworkIdleTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// This is used whenever the constructor gets a null or whitespace baseUrl.
    /// </summary>
    public const string DefaultBaseUrl = "https://downloads.example/admin/quaralia";

    // One client per process. Its `Timeout` is infinite — the transfer clock is the idle
    // token armed while bytes are flowing.
    private static readonly HttpClient DefaultHttp = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private readonly string _updatesDir;
    private readonly Func<string, string?> _readProductVersion;
    private readonly HttpClient _http;
    private readonly Func<Architecture> _arch;
    private readonly string _baseUrl;
    // Injectable swap seam; defaults to DefaultSwap.
    private readonly Action<RollbackSwapRequest> _performSwap;
    // Injected so tests can exercise the Windows path without the host being Windows.
    private readonly Func<bool> _isWindows;

    /// <summary>
    /// Every optional argument falls back to production behaviour. Tests override the HTTP client,
    /// architecture, base URL, swap and OS check without touching the filesystem contract.
    /// </summary>
    public RollbackExecutor(
        string updatesDir,
        Func<string, string?> readProductVersion,
        HttpClient? http = null,
        Func<Architecture>? arch = null,
        string? baseUrl = null,
        Action<RollbackSwapRequest>? performSwap = null,
        Func<bool>? isWindows = null)
    {
        if (string.IsNullOrWhiteSpace(updatesDir))
            throw new ArgumentException("updatesDir is required", nameof(updatesDir));
        _updatesDir = updatesDir;
        _readProductVersion = readProductVersion ?? throw new ArgumentNullException(nameof(readProductVersion));
        _http = http ?? DefaultHttp;
        _arch = arch ?? (() => RuntimeInformation.ProcessArchitecture);
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl!.TrimEnd('/');
        _performSwap = performSwap ?? DefaultSwap;
        _isWindows = isWindows ?? (() => OperatingSystem.IsWindows());
    }

    /// <summary>
    /// Marker path owned by this executor. Callers/tests treat this as the single source of truth
    /// for the blacklist file, so a relocation stays atomic for both writer and reader.
    /// </summary>
    public string RollbackMarkerPath => Path.Combine(_updatesDir, "update-rollback.txt");

    /// <summary>
    /// Success marker path handed to the swap script.
    /// </summary>
    private string SuccessMarkerPath => Path.Combine(_updatesDir, "update-success.marker");

    /// <summary>Local sealed cache for a requested rollback version. Unsigned by design.</summary>
    private string LocalExtractDir(string version) => Path.Combine(_updatesDir, $"extract-{version}");

    /// <summary>Read a produced EXE's ProductVersion. Returns null on any failure.</summary>
    public static string? ReadProductVersion(string exePath)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Acquire the rollback source, then run the rollback: write the blacklist marker
    /// (when <paramref name="blacklistFailedVersion"/>; repairs pass false — no version
    /// is blamed), then invoke the platform swap. Synchronous; the process is never
    /// exited here.
    /// </summary>
    /// <param name="failedVersion">The version the ladder blames (written as the marker).</param>
    /// <param name="targetVersion">
    /// The version to swap back to. The executor validates it, selects the source
    /// (local cache first, S3 fallback), then assembles the rollback paths from this version.
    /// </param>
    /// <param name="installDir">The app install root.</param>
    /// <param name="currentExePath">the running process's exe path (passed through to the swap script).</param>
    /// <param name="onBeforeSwap">
    /// Called with the validated target version strictly before the swap is launched.
    /// </param>
    /// <param name="ct">Cancellation for the network source and the checks before the swap
    /// launch; the launch itself is not cancellable.</param>
    /// <param name="progress">
    /// Aggregate byte-based download progress in [0, 1] for the replacement version.
    /// </param>
    public RollbackResult Execute(
        string failedVersion,
        string targetVersion,
        string installDir,
        string currentExePath,
        Action<string>? onBeforeSwap = null,
        bool blacklistFailedVersion = true,
        CancellationToken ct = default,
        IProgress<double>? progress = null)
    {
        // The swap is Windows-only (.cmd script launched via cmd.exe): refuse BEFORE any state
        // transition — no source acquired, no marker written, no hook fired, nothing launched.
        if (!_isWindows())
        {
            CoreDiagnostics.Log(
                "ROLLBACK_SWAP_LAUNCH",
                "rollback unsupported on this OS — the swap is Windows-only (.cmd/taskkill/cmd.exe); no marker written, no swap launched");
            return new RollbackResult(
                RollbackOutcome.PlatformUnsupported,
                null,
                "Rollback/OTA swap is Windows-only; nothing was acquired, written, or launched on this platform.");
        }

        // Both versions are normalized before any state changes. failedNorm is what lands in the
        // marker and targetNorm is what the hook and the swap receive.
        if (!VersionString.TryNormalize(failedVersion, out var failedNorm))
            return new RollbackResult(RollbackOutcome.InvalidRequest, null,
                "Failed version failed validation.");
        if (!VersionString.TryNormalize(targetVersion, out var targetNorm))
            return new RollbackResult(RollbackOutcome.InvalidRequest, null,
                "Target version failed validation.");
        if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(currentExePath))
            return new RollbackResult(RollbackOutcome.InvalidRequest, null,
                "Install dir / current exe path missing.");

        // Only TransientError maps to SourceTransient, which preserves the rung. Every other
        // non-Ready status becomes SourceUnavailable.
        var source = AcquireRollbackSource(targetNorm, ct, progress);
        if (source.Status == RollbackSourceStatus.TransientError)
            return new RollbackResult(RollbackOutcome.SourceTransient, null, source.Reason);
        if (source.Status != RollbackSourceStatus.Ready)
            return new RollbackResult(RollbackOutcome.SourceUnavailable, null, source.Reason);

        // A network source has already been published to extract-<version> at this point, so a
        // retried rollback hits the local cache instead of downloading again.
        if (ct.IsCancellationRequested)
        {
            return new RollbackResult(
                RollbackOutcome.SourceTransient,
                source.Kind,
                "Cancelled after the source was acquired; no marker written and no swap launched.");
        }

        // Repairs skip the marker entirely. A failed marker write returns before the hook or the
        // swap can run.
        if (blacklistFailedVersion && !TryWriteRollbackMarker(failedNorm))
        {
            return new RollbackResult(
                RollbackOutcome.MarkerWriteFailed,
                source.Kind,
                "Rollback marker could not be written; swap skipped (marker-before-swap is load-bearing).");
        }

        // Source is available AND the blacklist marker is durable: the target is made eligible
        // only now, immediately before the swap — never earlier.
        try
        {
            onBeforeSwap?.Invoke(targetNorm);
        }
        catch (Exception ex)
        {
            // A throwing hook must not block the rollback.
            CoreDiagnostics.Log(
                "ROLLBACK_PRE_SWAP_HOOK",
                $"pre-swap hook threw ({ex.GetType().Name}); continuing with the swap");
        }

        // A pre-swap hook can take a while: re-check cancellation immediately before the
        // irreversible script launch and keep everything after it uncancellable.
        if (ct.IsCancellationRequested)
        {
            return new RollbackResult(
                RollbackOutcome.SourceTransient,
                source.Kind,
                "Cancelled during the pre-swap hook; no swap launched.");
        }

        // Only reached after the marker (if any) is committed and the hook has run.
        try
        {
            // Both Ready paths in this class pass a non-null directory, which is what makes the
            // null-forgiving ExtractDir valid.
            _performSwap(new RollbackSwapRequest(
                source.ExtractDir!, targetNorm, failedNorm, installDir, currentExePath));
        }
        catch (Exception ex)
        {
            // The swap never launched: keep the marker and report the failure so the rung
            // is retried.
            CoreDiagnostics.Log(
                "ROLLBACK_SWAP_LAUNCH",
                $"rollback swap launch failed ({ex.GetType().Name}); marker kept, rung will be retried");
            // The marker written above stays on disk on this path.
            return new RollbackResult(
                RollbackOutcome.SwapLaunchFailed,
                source.Kind,
                $"Rollback swap could not be launched ({ex.GetType().Name}); rung preserved for retry.");
        }
        // Swapped only means _performSwap returned without throwing. With DefaultSwap that means
        // the script was started, not that the files were already replaced.
        return new RollbackResult(
            RollbackOutcome.Swapped,
            source.Kind,
            blacklistFailedVersion
                ? $"Rolled back to {targetNorm} from {source.Kind}; blacklisted {failedNorm}."
                : $"Reinstalled {targetNorm} from {source.Kind}; nothing blacklisted (repair).");
    }

    /// <summary>
    /// A cache hit never touches the network, and it reports progress 1.0 so byte-progress
    /// consumers still see completion.
    /// </summary>
    public RollbackSourceResult AcquireRollbackSource(
        string targetVersion,
        CancellationToken ct = default,
        IProgress<double>? progress = null)
    {
        // Execute passes an already normalized version. Direct callers get the same validation
        // here.
        if (!VersionString.IsValid(targetVersion))
            return RollbackSourceResult.Unavailable("Target version failed validation.");

        var local = TryLocalCache(targetVersion);
        if (local is not null)
        {
            // A ProductVersion-verified sealed cache completes the byte progress contract
            // without a network read.
            progress?.Report(1.0);
            return RollbackSourceResult.Ready(
                RollbackSourceKind.LocalCache,
                local,
                $"Local extract cache for {targetVersion} present and ProductVersion-verified.");
        }

        return TryNetworkSource(targetVersion, ct, progress);
    }

    /// <summary>
    /// Any miss returns null and sends the caller to the network source: no directory, no
    /// QuaraLia.exe, or a ProductVersion mismatch.
    /// </summary>
    private string? TryLocalCache(string version)
    {
        var dir = LocalExtractDir(version);
        if (!Directory.Exists(dir)) return null;
        var exe = Path.Combine(dir, "QuaraLia.exe");
        if (!File.Exists(exe)) return null;
        // Hashless cache: ProductVersion match is the integrity stand-in.
        if (!ProductVersionMatches(exe, version)) return null;
        return dir;
    }

    /// <summary>
    /// Download the S3 ZIP into the updates dir, validate every entry, then stage the
    /// whole tree before publishing it. Cleanup of staging/archive is best-effort and never
    /// changes a Ready result.
    /// </summary>
    private RollbackSourceResult TryNetworkSource(
        string version,
        CancellationToken ct = default,
        IProgress<double>? progress = null)
    {
        // Every architecture other than Arm64 selects the x64 archive.
        var arch = _arch() == Architecture.Arm64 ? "arm64" : "x64";
        var url = $"{_baseUrl}/QuaraLia-{version}-{arch}.zip";
        // HTTPS is mandatory: reject any non-HTTPS URL up front.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl) ||
            parsedUrl.Scheme != Uri.UriSchemeHttps)
        {
            return RollbackSourceResult.Unavailable($"Rollback download URL is not HTTPS: {url}");
        }

        var finalExtract = LocalExtractDir(version);
        // The archive and staging names carry the architecture, but the published cache
        // (finalExtract) is keyed by version only.
        var archivePath = Path.Combine(_updatesDir, $"rollback-{version}-{arch}.zip");
        var stagingDir = Path.Combine(_updatesDir, $"rollback-stage-{version}-{arch}");

        try
        {
            Directory.CreateDirectory(_updatesDir);

            // Linked CTS: the idle timeout OR the caller's cancellation. finalExtract is never
            // touched on the cancelled path, so the existing cache stays intact.
            using var idle = new CancellationTokenSource(NetworkIdleTimeout);
            using var net = CancellationTokenSource.CreateLinkedTokenSource(idle.Token, ct);

            // ResponseHeadersRead keeps the body from being buffered in memory, so the streaming
            // loop below is where the size cap is enforced.
            using (var response = _http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, net.Token).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                {
                    var code = (int)response.StatusCode;
                    // 5xx, 408 and 429 are retryable and keep the rung. Any other failure status,
                    // such as 404, is reported unavailable.
                    return code >= 500 || code == 408 || code == 429
                        ? RollbackSourceResult.Transient(
                            $"Rollback archive not reachable (HTTP {code}) at {url}; rung preserved.")
                        : RollbackSourceResult.Unavailable(
                            $"Rollback archive unavailable (HTTP {code}) at {url}.");
                }

                // Content-Length is only the advertised size: the enforced cap is the ACTUAL
                // stream byte count below (a missing/lying Content-Length covers nothing).
                long contentLength = response.Content.Headers.ContentLength ?? -1L;
                // A missing header gives -1, which never trips this check; only the mid-stream
                // count covers that case.
                if (contentLength > MaxDownloadBytes)
                {
                    return RollbackSourceResult.Unavailable(
                        $"Rollback archive advertises {contentLength} bytes, over the {MaxDownloadBytes} cap.");
                }

                using var contentStream = response.Content.ReadAsStream();
                // Reads are synchronous: an idle or cancelled token aborts a stalled read by closing the stream.
                using var abortStalledRead = net.Token.Register(() => contentStream.Dispose());
                // File.Create truncates any archive left behind by an earlier attempt.
                using var fileStream = File.Create(archivePath);

                var buffer = new byte[81920];
                long totalRead = 0;
                int read;
                while ((read = contentStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // User cancellation stops the transfer at the next chunk.
                    ct.ThrowIfCancellationRequested();
                    // Each successful read buys another idle window.
                    idle.CancelAfter(NetworkIdleTimeout);
                    totalRead += read;
                    // Mid-stream 500 MB cap: never keep reading just because the server lied.
                    if (totalRead > MaxDownloadBytes)
                    {
                        // The partial archive left here is removed by the finally block.
                        return RollbackSourceResult.Unavailable(
                            $"Rollback archive exceeded the {MaxDownloadBytes} byte cap mid-stream.");
                    }
                    fileStream.Write(buffer, 0, read);
                    // Progress is reported only when the length is known. For example, 262_144_000
                    // read of 524_288_000 reports 0.5. The clamp covers a body longer than
                    // advertised.
                    if (contentLength > 0 && progress is not null)
                        progress.Report(Math.Clamp((double)totalRead / contentLength, 0.0, 1.0));
                }
                // The archive is flushed to disk before ZipFile reopens it by path.
                fileStream.Flush(flushToDisk: true);
            }

            // Extract + validate fully into a per-attempt staging dir BEFORE touching
            // extract-<version>.
            TryDelete(stagingDir);
            // A traversal entry throws InvalidOperationException, and a corrupt ZIP throws
            // InvalidDataException. Neither counts as transient, so both report Unavailable.
            ExtractZipSafely(archivePath, stagingDir);

            var stagedExe = Path.Combine(stagingDir, "QuaraLia.exe");
            // This is the same check TryLocalCache applies, so a published directory is guaranteed
            // to pass as a cache hit next time.
            if (!File.Exists(stagedExe) || !ProductVersionMatches(stagedExe, version))
            {
                return RollbackSourceResult.Unavailable(
                    $"Rollback archive for {version} failed post-extract validation (missing exe or ProductVersion mismatch).");
            }

            // Rename-based swap: park the previous sealed cache aside, move the validated
            // staging dir into its place, and only then discard the parked copy. If the move
            // fails, the parked copy is put back.
            var oldDir = Path.Combine(_updatesDir, $"rollback-old-{version}-{arch}");
            bool hadOld = Directory.Exists(finalExtract);
            if (hadOld)
            {
                // Directory.Move needs an absent destination, so a leftover parked dir is cleared
                // first. If that delete fails, the Move throws IOException and the result is
                // transient.
                TryDelete(oldDir);
                Directory.Move(finalExtract, oldDir);
            }
            try
            {
                // The existing cache is only parked, never deleted, until this move succeeds.
                Directory.Move(stagingDir, finalExtract);
            }
            catch
            {
                // The move failed before the old dir could be discarded: put it back.
                if (hadOld)
                {
                    try { Directory.Move(oldDir, finalExtract); }
                    catch { /* best-effort: a missing cache falls back to the network source */ }
                }
                // The rethrow lets the outer catch classify the failure as transient or
                // unavailable.
                throw;
            }
            if (hadOld) TryDelete(oldDir);

            return RollbackSourceResult.Ready(
                RollbackSourceKind.Network,
                finalExtract,
                $"Downloaded and ProductVersion-verified {version} ({arch}) from S3.");
        }
        catch (Exception ex)
        {
            // Transport/I/O failures (cancellation included) keep the rung so rollback can be
            // retried; anything else is reported unavailable.
            bool transient = ex is HttpRequestException or OperationCanceledException
                or ObjectDisposedException or System.Net.Sockets.SocketException
                or IOException or UnauthorizedAccessException;
            // Log the exception TYPE only, never ex.Message, which can echo proxy auth details.
            CoreDiagnostics.Log(
                "ROLLBACK_NET_SOURCE",
                $"rollback network source for {version} failed ({ex.GetType().Name}); " +
                $"treating as {(transient ? "transient (rung preserved)" : "unavailable")}");
            // TaskCanceledException from HttpClient derives from OperationCanceledException, so it
            // is transient. InvalidOperationException and InvalidDataException are not, and report
            // Unavailable.
            return transient
                ? RollbackSourceResult.Transient($"Rollback source unreachable ({ex.GetType().Name}); rung preserved for retry.")
                : RollbackSourceResult.Unavailable($"Rollback network source error: {ex.GetType().Name}.");
        }
        finally
        {
            // This runs on every return, Ready included. The downloaded ZIP is never kept, and the
            // published extract dir is the only artifact.
            TryDeleteFile(archivePath);
            TryDelete(stagingDir);
        }
    }

    /// <summary>
    /// Extract a ZIP with zip-slip protection. An entry whose destination escapes the
    /// target root (directly or via the prefix .StartsWith sibling trick) throws
    /// before that entry is written.
    /// </summary>
    private static void ExtractZipSafely(string zipPath, string extractDir)
    {
        var baseFull = Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(extractDir);

        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // A rooted entry name makes Combine return that name alone, and GetFullPath resolves
            // "..". The StartsWith check therefore catches both forms.
            var dest = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
            // The "+ separator" suffix defeats the /tmp/abc vs /tmp/abcdef sibling trick.
            if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Path traversal detected in rollback archive: {entry.FullName}");
            }

            // Directory entries ("dir/") have an empty Name. Duplicate file entries overwrite, so
            // the last one wins.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(dest);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Read <paramref name="exe"/>'s ProductVersion and check it normalizes equal to
    /// <paramref name="expected"/>.
    /// </summary>
    private bool ProductVersionMatches(string exe, string expected)
    {
        string? pv;
        // A throwing reader counts as a mismatch, never as a pass.
        try { pv = _readProductVersion(exe); }
        catch { return false; }

        if (string.IsNullOrWhiteSpace(pv)) return false;
        if (!VersionString.TryNormalize(pv, out var pvNorm)) return false;
        return VersionHealthLedger.CompareVersions(pvNorm, expected) == 0;
    }

    /// <summary>
    /// Durable, atomic write of the rollback marker (one blacklisted version is enough to
    /// stop the update→crash loop).
    /// </summary>
    private bool TryWriteRollbackMarker(string failedVersion)
    {
        try
        {
            // The marker holds exactly one normalized version and replaces any previous content.
            FileHelper.AtomicWrite(RollbackMarkerPath, failedVersion);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(
                "ROLLBACK_MARKER_WRITE",
                $"rollback marker write failed ({ex.GetType().Name}); swap skipped, rung will be retried");
            return false;
        }
    }

    /// <summary>
    /// Default Windows swap: write the unified update/rollback cmd script and spawn it
    /// with the fire-and-forget pattern (<c>cmd.exe /c start "" /b ...</c> — no output
    /// redirection), wait briefly for the launcher shell, then return.
    /// </summary>
    private void DefaultSwap(RollbackSwapRequest req)
    {
        Directory.CreateDirectory(_updatesDir);
        var updateLog = Path.Combine(_updatesDir, "update.log");
        var cmdPath = Path.Combine(_updatesDir, "rollback.cmd");

        var paths = UpdateScriptBuilder.Resolve(
            req.InstallDir,
            req.CurrentExePath,
            req.ExtractDir,
            req.TargetVersion,
            SuccessMarkerPath,
            RollbackMarkerPath,
            _updatesDir,
            updateLog);

        // These arguments are positional, so this order must stay in step with the parameter order
        // of UpdateScriptBuilder.BuildUpdateScript.
        var script = UpdateScriptBuilder.BuildUpdateScript(
            paths.IsBridge,
            paths.HasRuntimes,
            paths.HasHeadless,
            paths.IsFolder,
            paths.VersionLabel,
            paths.SanitizedLogPath,
            paths.SanitizedUpdatesDir,
            paths.SourceExe,
            paths.TargetExe,
            paths.CurrentExe,
            paths.BackupExe,
            paths.MarkerPath,
            paths.RollbackPath,
            paths.SourceRuntimes,
            paths.TargetRuntimes,
            paths.SourceHeadless,
            paths.TargetHeadless,
            paths.CleanupPath,
            paths.PsTargetExe,
            UpdateScriptBuilder.SanitizeVersionLabel(req.FailedVersion));

        // LF → CRLF for the cmd script.
        script = script.Replace("\r\n", "\n").Replace("\n", "\r\n");
        // The Replace above first folds CRLF to LF, so text already in CRLF does not turn into CR
        // CR LF.
        File.WriteAllText(cmdPath, script);

        // The outer cmd runs start, which launches a second cmd for the script and returns. The
        // empty "" is start's window title; without it, start would take the quoted path as the
        // title. cmd /c strips the outer quote pair around the doubled-quoted path.
        var startInfo = new ProcessStartInfo
        {
            FileName = SystemPaths.CmdExe,
            Arguments = $"/c start \"\" /b \"{SystemPaths.CmdExe}\" /c \"\"{cmdPath}\"\"",
            CreateNoWindow = true,
            UseShellExecute = false
        };

        // The launcher shell starts the script detached; its handle is disposed after the
        // bounded wait below.
        using var process = Process.Start(startInfo);

        // Bounded wait for the launcher shell; a timeout only warns, it never blocks the swap.
        bool launcherDied = false;
        try
        {
            // The wait is 10 seconds. A null handle counts as not exited.
            launcherDied = process?.WaitForExit(10_000) ?? false;
        }
        catch
        {
            // Bounded wait is observability only; the marker alone is the safety contract.
        }

        if (!launcherDied)
        {
            CoreDiagnostics.Log(
                "ROLLBACK_SWAP_LAUNCH",
                process == null
                    ? "rollback launcher process handle was null; swap ordering vs the script's taskkill is unverified"
                    : "rollback launcher did not exit within 10s; swap ordering vs the script's taskkill is unverified");
        }
    }

    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch
        {
            // best-effort cleanup
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // best-effort cleanup
        }
    }
}
