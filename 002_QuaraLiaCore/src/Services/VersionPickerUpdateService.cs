using System.IO;
using System.Text.Json;
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Manifest-driven hot-update for the standalone version-picker console exe.
///
/// It checks the manifest, downloads only when the manifest names a newer version, verifies the
/// SHA256 and swaps the file in place with renames, after the killRunning hook has run. Manifest +
/// every download must be https://updates.example/admin/quaralia/.
///
/// Both the check and the download are awaited by the caller and bounded by the 2-min client
/// Timeout; CancelDownload() additionally aborts them on shutdown.
/// </summary>
public static class VersionPickerUpdateService
{
    private const string ManifestUrl =
        "https://updates.example/admin/quaralia/version-picker.json";
    /// <summary>
    /// 50 MiB, i.e. 52,428,800 bytes.
    /// </summary>
    private const long MaxDownloadBytes = 50L * 1024 * 1024;
    private const int MaxManifestBytes = 10 * 1024;

    // SocketsHttpHandler with a pooled connection lifetime; 2-min timeout covers the download.
    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    })
    {
        Timeout = TimeSpan.FromMinutes(2),
    };

    // Abort the startup check / download the instant the plugin shuts down --
    // a download that outlives the app is cosmetic (next launch retries) but
    // must not keep HTTP activity going around the plugin's exit sequence.
    private static CancellationTokenSource? _shutdownCts = new();
    private static int _cancelled; // 1 = cancelled for this session; guards double-dispose

    /// <summary>
    /// Null whenever the exe has not been downloaded yet or has been moved away.
    /// </summary>
    public static string? ExePath => File.Exists(_exePath) ? _exePath : null;

    /// <summary>Plugin shutdown sequence: cancel pending requests, then cancel + dispose the manifest check / download CTS.</summary>
    public static void CancelDownload()
    {
        if (Interlocked.Exchange(ref _cancelled, 1) != 0) return; // already cancelled this session
        _http.CancelPendingRequests();
        try
        {
            // Swapping in null before disposing makes a later EnsureAsync see null and return. A
            // caller that read the CTS just before the swap gets ObjectDisposedException from
            // Token instead.
            var cts = Interlocked.Exchange(ref _shutdownCts, null);
            cts?.Cancel();
            cts?.Dispose();
        }
        catch { /* best-effort */ }
        // Once shut down, never check again: the CTS is gone, so EnsureAsync returns at once.
    }

    private static int _isChecking;

    /// <summary>
    /// Plugin-load hot-update hook: compares the fetched manifest's version against the local copy's
    /// version and, only if the manifest's is newer, downloads + verifies + swaps the exe. Safe to
    /// invoke repeatedly (single-flight). Network/parse failures are logged and swallowed.
    /// </summary>
    public static async Task EnsureAsync()
    {
        // Single-flight: an overlapping call returns at once instead of waiting for the running
        // check.
        if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0) return; // guard re-entry

        var cts = Volatile.Read(ref _shutdownCts);
        // Every early return must clear _isChecking, or all later calls would be refused.
        if (cts == null) { Volatile.Write(ref _isChecking, 0); return; } // session shut down
        CancellationToken ct;
        try { ct = cts.Token; }
        catch (ObjectDisposedException) { Volatile.Write(ref _isChecking, 0); return; }

        try
        {
            await EnsureCoreAsync(_http, _exePath, GetLocalVersion, RefuseWhilePickerRunning, ct);
        }
        finally
        {
            Volatile.Write(ref _isChecking, 0);
        }
    }

    /// <summary>
    /// The "" defaults make absent properties deserialize as empty. An explicit JSON null still
    /// gives null, and IsNullOrEmpty covers both cases.
    /// </summary>
    private sealed record VersionPickerManifest(string Version = "", string Url = "", string Sha256 = "");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly string _exePath = Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "version-picker", "quaralia-version-picker.exe");

    // Stranded ".tmp" downloads (a plugin killed mid-download skips its delete). The sweep spares
    // only temps whose owner PID is alive; a reused PID can masquerade as a live owner, so a
    // staleness bound applies on top of that.
    private static readonly TimeSpan AbandonedTempMaxAge = TimeSpan.FromHours(6);

    /// <summary>
    /// Runs the temp sweep, the manifest check, the download, the hash check and the swap.
    /// </summary>
    /// <param name="http">HTTP client; inject a mock handler for tests.</param>
    /// <param name="exePath">Target exe path; inject for tests.</param>
    /// <param name="readLocalVersion">Returns the local version string of an exe, or null when unreadable;
    /// inject for tests.</param>
    /// <param name="killRunning">Synchronous hook run immediately before the exe swap — production
    /// refuses (throws) while our picker is running, which aborts the update; inject for tests.</param>
    /// <param name="isProcessAlive">Temp-sweep liveness probe (PID → running?); defaults to the
    /// process lookup, inject for tests.</param>
    internal static async Task EnsureCoreAsync(
        HttpClient http,
        string exePath,
        Func<string, string?> readLocalVersion,
        Action killRunning,
        CancellationToken ct,
        Func<int, bool>? isProcessAlive = null)
    {
        var pidAlive = isProcessAlive ?? ProcessIsAlive;
        try
        {
            SweepAbandonedTempFiles(exePath, pidAlive);

            // Read the manifest
            using var manifestResponse = await http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            manifestResponse.EnsureSuccessStatusCode();
            // Note: Content-Length can legitimately be absent (chunked encoding); the
            // hard cap on bytes read below is the real guard
            if (manifestResponse.Content.Headers.ContentLength is > MaxManifestBytes)
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Manifest rejected: Content-Length {manifestResponse.Content.Headers.ContentLength} exceeds 10 KB limit");
                return;
            }
            await using var manifestStream = await manifestResponse.Content.ReadAsStreamAsync(ct);
            // One byte beyond the limit, so a body of exactly 10,240 bytes fits while a 10,241st
            // byte shows up as totalRead > MaxManifestBytes below. The loop stops once the buffer
            // is full, so no more than 10,241 bytes are ever read.
            var buffer = new byte[MaxManifestBytes + 1];
            int totalRead = 0, read;
            while (totalRead < buffer.Length &&
                   (read = await manifestStream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct)) > 0)
            {
                totalRead += read;
            }
            if (totalRead > MaxManifestBytes)
            {
                // NOTE: deliberately no raw body in the log
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", "Manifest rejected: body exceeds 10 KB limit");
                return;
            }
            // GetString keeps a leading UTF-8 byte-order mark as U+FEFF, which is not JSON
            // whitespace. It is trimmed so the deserializer starts at '{'.
            var json = System.Text.Encoding.UTF8.GetString(buffer, 0, totalRead).TrimStart('\uFEFF');
            // Malformed JSON throws and is logged by the outer catch. A literal "null" body yields
            // a null manifest, which the next check rejects.
            var manifest = JsonSerializer.Deserialize<VersionPickerManifest>(json, JsonOptions);

            if (manifest is null || string.IsNullOrEmpty(manifest.Version))
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", "Invalid or empty manifest");
                return;
            }
            if (string.IsNullOrEmpty(manifest.Url) || string.IsNullOrEmpty(manifest.Sha256))
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", "Manifest missing url or sha256");
                return;
            }

            // Version-change check: read the local version and compare semver
            if (File.Exists(exePath))
            {
                var localVersion = readLocalVersion(exePath);
                // An unreadable local version (null) is treated as "must update", so a damaged exe
                // gets replaced.
                if (localVersion is not null && !IsNewerVersion(manifest.Version, localVersion))
                {
                    CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Up-to-date: v{localVersion}");
                    return;
                }
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Update available: {localVersion ?? "unknown"} -> {manifest.Version}");
            }
            else
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"version-picker exe not found -- downloading v{manifest.Version}");
            }

            // FileStream will not create the temp's directory itself, so it must exist before the
            // download.
            Directory.CreateDirectory(Path.GetDirectoryName(exePath)!);

            // Security: only download from the expected prefix
            if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var manifestUri)
                || manifestUri.Scheme != Uri.UriSchemeHttps
                || manifestUri.Host != "updates.example"
                || !manifestUri.AbsolutePath.StartsWith("/admin/quaralia/"))
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Rejected manifest URL: {manifest.Url}");
                return;
            }

            // The PID in the name keeps concurrent processes from sharing a temp and lets the
            // sweep tell who owns it, e.g. "quaralia-version-picker.exe.4242.tmp".
            var tmpPath = exePath + "." + Environment.ProcessId + ".tmp";
            try { File.Delete(tmpPath); } catch { }

            using var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Reject oversized downloads before buffering
            if (response.Content.Headers.ContentLength is > MaxDownloadBytes)
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Download rejected: Content-Length {response.Content.Headers.ContentLength} exceeds {MaxDownloadBytes} byte limit");
                return;
            }

            var downloadAborted = false;
            await using (var downloadStream = await response.Content.ReadAsStreamAsync(ct))
            await using (var fileStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var dlBuffer = new byte[81920];
                long totalBytes = 0;
                int bytesRead;
                while ((bytesRead = await downloadStream.ReadAsync(dlBuffer, ct)) > 0)
                {
                    totalBytes += bytesRead;
                    // Checked before writing, so the temp file never holds more than
                    // MaxDownloadBytes.
                    if (totalBytes > MaxDownloadBytes)
                    {
                        CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Download aborted: exceeded {MaxDownloadBytes} byte limit");
                        downloadAborted = true;
                        break;
                    }
                    await fileStream.WriteAsync(dlBuffer.AsMemory(0, bytesRead), ct);
                }
            }
            // Clean up aborted file
            if (downloadAborted)
            {
                try { File.Delete(tmpPath); } catch { }
                return;
            }

            // SHA256 verification against manifest
            string downloadedHash;
            // Hashes the file on disk after both streams are disposed, so every written byte has
            // been flushed.
            await using (var hashStream = File.OpenRead(tmpPath))
            {
                var hash = await System.Security.Cryptography.SHA256.HashDataAsync(hashStream, ct);
                downloadedHash = Convert.ToHexString(hash);
            }
            // Convert.ToHexString returns uppercase, so a lowercase manifest hash must still
            // match.
            if (!string.Equals(downloadedHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"SHA256 mismatch: expected {manifest.Sha256}, got {downloadedHash}");
                try { File.Delete(tmpPath); } catch { }
                return;
            }

            // killRunning runs right before the swap so a running picker's copy is never
            // replaced. Any failure here aborts the update.
            try { killRunning(); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Swap not attempted: {ex.Message}");
                try { File.Delete(tmpPath); } catch { }
                return;
            }

            // Replace existing exe: move existing out of the way first, then move new in
            var oldPath = exePath + ".old";
            if (File.Exists(exePath))
            {
                try { File.Delete(oldPath); } catch { }
                // The current exe is moved aside before the new one goes in. If it is locked, the
                // IOException ends the update with the old exe still in place.
                try { File.Move(exePath, oldPath); }
                catch (IOException ex)
                {
                    CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Cannot replace version-picker exe -- update deferred to next restart: {ex.Message}");
                    try { File.Delete(tmpPath); } catch { }
                    return;
                }
            }
            try { File.Move(tmpPath, exePath); }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Failed to place new exe: {ex.Message}");
                // Rolls the old exe back. When no exe existed beforehand, there is no .old file,
                // and this Move fails silently.
                try { File.Move(oldPath, exePath); } catch { }
                try { File.Delete(tmpPath); } catch { }
                return;
            }
            // If this delete fails, the leftover .old is removed by the next update before its own
            // move.
            try { File.Delete(oldPath); } catch { }
            CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Updated version-picker exe to v{manifest.Version}");
        }
        catch (OperationCanceledException)
        {
            CoreDiagnostics.Log("VERSION_PICKER_UPDATE", "Download cancelled (app shutdown)");
            // tmpPath is scoped inside the try, so the same name formula is rebuilt here.
            try { File.Delete(exePath + "." + Environment.ProcessId + ".tmp"); } catch { }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"EnsureAsync failed: {ex.Message}");
            try { File.Delete(exePath + "." + Environment.ProcessId + ".tmp"); } catch { }
        }
    }

    /// <summary>
    /// Removes "exePath.PID.tmp" temps unless their owner is another process that is still
    /// running and the temp is younger than <see cref="AbandonedTempMaxAge"/>. Temps with an
    /// unparsable suffix, our own PID, a dead owner or a stale age are removed; anything that
    /// fails to delete (still held) is retried next connect. Must run BEFORE the new download
    /// writes its own temp.
    /// </summary>
    private static void SweepAbandonedTempFiles(string exePath, Func<int, bool> isProcessAlive)
    {
        try
        {
            var dir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            // Anchored on the exe name so only THIS picker's temps are ever examined
            var prefix = Path.GetFileName(exePath) + ".";
            foreach (var tmp in Directory.GetFiles(dir, prefix + "*.tmp"))
            {
                try
                {
                    var tmpName = Path.GetFileName(tmp);
                    // Guarantees the Substring below has a non-negative length. The prefix
                    // "quaralia-version-picker.exe." is 28 characters, so a name needs at least
                    // 32. A bare prefix + ".tmp" yields an empty pidText, which fails to parse and
                    // is deleted.
                    if (tmpName.Length < prefix.Length + ".tmp".Length ||
                        !tmpName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                        !Path.GetExtension(tmpName).Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                        continue; // anything else: not ours

                    // Ownership pid sits between the exe-name prefix and the ".tmp" extension
                    var pidText = tmpName.Substring(prefix.Length, tmpName.Length - 4 - prefix.Length);
                    // Kept only when all four conditions hold. An unparsable PID, our own PID, a
                    // dead owner or an age over 6 hours each lead to deletion.
                    if (int.TryParse(pidText, out var ownerPid) && ownerPid > 0
                        && ownerPid != Environment.ProcessId
                        && isProcessAlive(ownerPid)
                        && DateTime.UtcNow - File.GetLastWriteTimeUtc(tmp) <= AbandonedTempMaxAge)
                        continue; // LIVE foreign owner and fresh: leave

                    File.Delete(tmp);
                    CoreDiagnostics.Log("VERSION_PICKER_UPDATE", $"Removed stranded download temp {tmpName}");
                }
                catch { /* held or racing — next connect retries */ }
            }
        }
        catch { /* directory enum failure is non-fatal */ }
    }

    /// <summary>True when <paramref name="pid"/> names a running process. A PID the OS has
    /// since reused counts as alive; the age limit bounds the damage such a mis-seen temp can do.</summary>
    private static bool ProcessIsAlive(int pid)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException)
        {
            return false; // no such process
        }
        catch
        {
            // Errors other than "no such process" count as alive, so the temp is kept until the
            // age rule removes it.
            return true; // cannot tell: treat as alive, the age rule still applies
        }
    }

    /// <summary>
    /// Refuses the swap while another process runs our picker exe: throws an IOException,
    /// which aborts the update; the next connect retries.
    /// </summary>
    private static void RefuseWhilePickerRunning()
    {
        var exeName = Path.GetFileNameWithoutExtension(_exePath);
        var selfPid = Environment.ProcessId;
        // GetProcessesByName matches the name without ".exe", which is why the extension is
        // stripped above.
        var procs = System.Diagnostics.Process.GetProcessesByName(exeName);
        try
        {
            // Exclude our own process
            foreach (var proc in procs)
            {
                if (proc.Id == selfPid) continue;
                if (IsOurPicker(proc))
                    throw new IOException($"a version-picker window is open (PID {proc.Id}) — update deferred to next restart");
            }
        }
        finally
        {
            // Disposes every returned Process, including our own and the ones skipped, even when
            // the throw above fires.
            foreach (var proc in procs) proc.Dispose();
        }
    }

    /// <summary>
    /// True only when the process's MAIN MODULE is our exe — never a same-named process
    /// from another install. An unreadable main module (access-denied) counts as not-ours.
    /// </summary>
    private static bool IsOurPicker(System.Diagnostics.Process proc)
    {
        try
        {
            // MainModule can throw for elevated or other-bitness processes; the catch then reports
            // not-ours.
            var module = proc.MainModule?.FileName;
            return !string.IsNullOrEmpty(module)
                && string.Equals(Path.GetFullPath(module), Path.GetFullPath(_exePath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the local exe's ProductVersion from its version resource, with any "+metadata"
    /// suffix stripped. Unreadable file or empty ProductVersion → null.
    /// </summary>
    private static string? GetLocalVersion(string exePath)
    {
        try
        {
            // For example, "2.1.578+abc123" becomes "2.1.578".
            var productVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).ProductVersion
                                     ?.Split('+')[0]; // strip the +<sha> source-link metadata if present
            return string.IsNullOrEmpty(productVersion) ? null : productVersion;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares "MAJOR.MINOR.PATCH[-prerelease]" strings. Core SemVer order: a bare core version
    /// outranks its own pre-release (2.1.578 is newer than 2.1.578-beta.1), while between two
    /// pre-releases of the same core the label compares identifier by identifier:
    /// numeric identifiers numerically, a numeric outranked by a non-numeric, ordinal case-insensitive for
    /// the rest, with a shorter all-equal prefix outranked by its longer alternative. Unparsable
    /// input returns false.
    /// </summary>
    private static bool IsNewerVersion(string remote, string local)
    {
        // Splits only at the first '-', so hyphens inside the pre-release survive:
        // "2.1.578-rc-x.1" gives ["2.1.578", "rc-x.1"].
        var remoteParts = remote.Split('-', 2);
        var localParts = local.Split('-', 2);

        // Version.TryParse needs two to four numeric components, so "2" or "v2.1" fails and the
        // update is skipped. Missing components rank lower, so "2.1.0" counts as newer than "2.1".
        if (Version.TryParse(remoteParts[0], out var v) && Version.TryParse(localParts[0], out var u))
        {
            if (v != u) return v > u;

            bool remoteHasPre = remoteParts.Length > 1;
            bool localHasPre = localParts.Length > 1;

            // Same core version: whichever has no pre-release is newer
            if (localHasPre && !remoteHasPre) return true;
            if (localHasPre && remoteHasPre)
                return ComparePreRelease(remoteParts[1], localParts[1]) > 0;

            // A remote pre-release of the same core never replaces a local release.
            return false; // remote has a pre-release the local lacks, or neither has one
        }

        CoreDiagnostics.Log("VERSION_PICKER_UPDATE",
            $"Version parse failed: remote='{remote}', local='{local}' -- skipping update");
        return false;
    }

    /// <summary>
    /// Pre-release identifier comparison. Identifiers split on '.'; numeric identifiers compare
    /// numerically and rank below non-numeric ones; non-numeric identifiers compare ordinally,
    /// ignoring case; a longer suffix of otherwise-equal identifiers ranks higher.
    /// </summary>
    private static int ComparePreRelease(string a, string b)
    {
        var aParts = a.Split('.');
        var bParts = b.Split('.');
        // Loops up to the longer length; the two checks below return as soon as one side runs out.
        for (int i = Math.Max(aParts.Length, bParts.Length), k = 0; k < i; ++k)
        {
            if (k >= aParts.Length) return -1; // remote shorter, all preceding equal -> remote lower
            if (k >= bParts.Length) return 1;  // local shorter -> remote higher

            // Identifiers outside the int range, such as "2147483648", fail TryParse and so rank
            // as text.
            bool aIsNum = int.TryParse(aParts[k], out var aNum);
            bool bIsNum = int.TryParse(bParts[k], out var bNum);

            int result;
            if (aIsNum && bIsNum) { result = aNum.CompareTo(bNum); }
            else if (aIsNum != bIsNum) { result = aIsNum ? -1 : 1; } // numeric ranks below non-numeric
            else { result = string.Compare(aParts[k], bParts[k], StringComparison.OrdinalIgnoreCase); }

            if (result != 0) return result;
        }
        return 0;
    }
}
