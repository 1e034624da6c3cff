/*
 * Keeps a helper executable in the user's local application data folder in step with a remote JSON
 * manifest. EnsureAsync reads the manifest under a 10 KB cap and compares its version with the
 * file's product version through IsNewerVersion and ComparePreRelease. If an update is needed, it
 * downloads the binary to a .tmp file under a 50 MB cap, checks its SHA-256 against the manifest,
 * stops running copies, swaps the file in through a .old backup, and restarts the process if one
 * was stopped. The _isChecking flag lets only one check run at a time. CancelDownload nulls the
 * token source that EnsureAsync reads, so every check after it returns at once.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;

namespace QuaraLia.Services;

public static class ImlApiUpdateService
{
    private const string ManifestUrl = "https://updates.example/admin/quaralia/version-iml-api.json";
    private const long MaxDownloadBytes = 50 * 1024 * 1024; // 50 MB
    /// <summary>
    /// One shared client serves both the manifest and the binary requests; pooled connections are
    /// replaced after ten minutes.
    /// </summary>
    private static readonly HttpClient _http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) }) { Timeout = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Holds the token that each EnsureAsync run passes to every network, file and hash call.
    /// CancelDownload swaps it for null and disposes it, so it is never recreated here.
    /// </summary>
    private static CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Becomes 1 on the first CancelDownload call, which makes any later call return without doing
    /// anything.
    /// </summary>
    private static int _cancelled;
    /// <summary>
    /// Is 1 while an EnsureAsync run is active. It is reset on the early exits before the main try
    /// and in its finally block.
    /// </summary>
    private static int _isChecking;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly string _exePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraLia", "iml-api", "iml-api.exe");

    /// <summary>
    /// Reports the path only when the file is present on disk, so callers get null before the first
    /// successful download.
    /// </summary>
    public static string? ExePath => File.Exists(_exePath) ? _exePath : null;

    /// <summary>
    /// Cancels pending requests on the shared client and then cancels the token. An active
    /// EnsureAsync then throws OperationCanceledException, which its catch handles by deleting the
    /// .tmp file.
    /// </summary>
    public static void CancelDownload()
    {
        if (Interlocked.Exchange(ref _cancelled, 1) != 0) return;
        _http.CancelPendingRequests();
        try
        {
            // Swapping in null before cancelling makes EnsureAsync calls that start afterwards see
            // null and return. Errors from Cancel or Dispose are swallowed.
            var cts = Interlocked.Exchange(ref _shutdownCts, null!);
            cts?.Cancel();
            cts?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Runs one full check-download-verify-replace cycle. It logs and returns on every rejection
    /// instead of throwing, so callers only see a completed task.
    /// </summary>
    public static async Task EnsureAsync()
    {
        // Prevent overlapping update checks
        if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0) return;

        CancellationToken ct;
        try
        {
            var cts = Volatile.Read(ref _shutdownCts);
            // A null source means CancelDownload has already run, so no check starts.
            if (cts == null) { Volatile.Write(ref _isChecking, 0); return; }
            ct = cts.Token;
        }
        catch (ObjectDisposedException)
        {
            Volatile.Write(ref _isChecking, 0);
            return;
        }

        try
        {

        // 1. Download manifest
        var manifestResp = await _http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct);

        using (manifestResp)
        {
            manifestResp.EnsureSuccessStatusCode();
            // The header is checked only when the server sends one; the bounded read below
            // enforces the limit when it is absent.
            if (manifestResp.Content.Headers.ContentLength is > 10 * 1024)
            {
                DiagnosticLogger.Log("IML_API_UPDATE", $"Manifest rejected: Content-Length {manifestResp.Content.Headers.ContentLength} exceeds 10 KB limit");
                return;
            }

            var stream = await manifestResp.Content.ReadAsStreamAsync(ct);
            await using (stream)
            {
                // The buffer is one byte larger than the 10,240-byte limit so that an oversized
                // body can be detected. A 10,241-byte body fills it, totalRead becomes 10241 >
                // 10240 and the manifest is rejected, while a 10,240-byte body passes.
                var buffer = new byte[10241];
                int totalRead = 0, bytesRead;
                while (totalRead < buffer.Length && (bytesRead = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct)) > 0)
                    totalRead += bytesRead;
                if (totalRead > 10 * 1024)
                {
                    DiagnosticLogger.Log("IML_API_UPDATE", "Manifest rejected: body exceeds 10 KB limit");
                    return;
                }

                // Removes a byte order mark left at the start of the decoded text, so the JSON
                // begins at its first real character.
                var json = System.Text.Encoding.UTF8.GetString(buffer, 0, totalRead).TrimStart('\uFEFF');
                var manifest = JsonSerializer.Deserialize<ImlApiManifest>(json, JsonOptions);
                // Properties missing from the JSON keep the record's empty-string defaults and are
                // rejected here. A literal JSON null gives a null manifest.
                if (manifest == null || string.IsNullOrEmpty(manifest.Version))
                {
                    DiagnosticLogger.Log("IML_API_UPDATE", "Invalid or empty manifest");
                    return;
                }

                if (string.IsNullOrEmpty(manifest.Url) || string.IsNullOrEmpty(manifest.Sha256))
                {
                    DiagnosticLogger.Log("IML_API_UPDATE", "Manifest missing url or sha256");
                    return;
                }

                // 2. Compare versions
                if (File.Exists(_exePath))
                {
                    // When the version cannot be read, localVersion is null and the file is
                    // replaced as if it were stale.
                    var localVersion = GetLocalVersion();
                    // For example, local "1.2.0" and remote "1.2.0" are equal, so nothing is
                    // downloaded. Remote "1.3.0" would continue.
                    if (localVersion != null && !IsNewerVersion(manifest.Version, localVersion))
                    {
                        DiagnosticLogger.Log("IML_API_UPDATE", $"Up-to-date: v{localVersion}");
                        return;
                    }
                    DiagnosticLogger.Log("IML_API_UPDATE", $"Update available: {localVersion ?? "unknown"} → {manifest.Version}");
                }
                else
                {
                    DiagnosticLogger.Log("IML_API_UPDATE", $"iml-api.exe not found — downloading v{manifest.Version}");
                }

                // 3. Download new exe
                Directory.CreateDirectory(Path.GetDirectoryName(_exePath)!);

                // The download URL must be absolute https on the same host, under the same path
                // prefix as the manifest, or nothing is fetched.
                if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var dlUri)
                    || dlUri.Scheme != "https"
                    || dlUri.Host != "updates.example"
                    || !dlUri.AbsolutePath.StartsWith("/admin/quaralia/"))
                {
                    DiagnosticLogger.Log("IML_API_UPDATE", $"Rejected manifest URL: {manifest.Url}");
                    return;
                }

                var tmpPath = _exePath + ".tmp";
                // Clears a leftover temp file from an earlier interrupted run.
                try { File.Delete(tmpPath); } catch { }

                var resp = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);

                using (resp)
                {
                    resp.EnsureSuccessStatusCode();

                    if (resp.Content.Headers.ContentLength is > MaxDownloadBytes)
                    {
                        DiagnosticLogger.Log("IML_API_UPDATE", $"Download rejected: Content-Length {resp.Content.Headers.ContentLength} exceeds {MaxDownloadBytes} byte limit");
                        return;
                    }

                    bool downloadAborted = false;
                    var src = await resp.Content.ReadAsStreamAsync(ct);
                    await using (src)
                    {
                        FileStream? fileStream = null;
                        try
                        {
                            fileStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None);
                            var buf = new byte[81920];
                            long totalDownloaded = 0;
                            int read;
                            while ((read = await src.ReadAsync(buf, ct)) > 0)
                            {
                                totalDownloaded += read;
                                // The running total catches bodies with no Content-Length or a
                                // false one. A chunk that pushes past 52,428,800 bytes is not
                                // written, and the partial file is deleted below.
                                if (totalDownloaded > MaxDownloadBytes)
                                {
                                    DiagnosticLogger.Log("IML_API_UPDATE", $"Download aborted: exceeded {MaxDownloadBytes} byte limit");
                                    downloadAborted = true;
                                    break;
                                }
                                await fileStream.WriteAsync(buf.AsMemory(0, read), ct);
                            }
                        }
                        finally
                        {
                            // The write stream must be closed before hashing. It was opened with
                            // FileShare.None, which would block File.OpenRead on the same path.
                            if (fileStream != null)
                                await fileStream.DisposeAsync();
                        }
                    }

                    if (downloadAborted)
                    {
                        try { File.Delete(tmpPath); } catch { }
                        return;
                    }

                    // 4. Verify SHA256
                    FileStream? hashStream = null;
                    try
                    {
                        hashStream = File.OpenRead(tmpPath);
                        var hashBytes = await SHA256.HashDataAsync(hashStream, ct);
                        var hash = Convert.ToHexString(hashBytes);
                        // Convert.ToHexString gives uppercase hex, so the comparison ignores case
                        // to accept lowercase hashes in the manifest.
                        if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            DiagnosticLogger.Log("IML_API_UPDATE", $"SHA256 mismatch: expected {manifest.Sha256}, got {hash}");
                            try { File.Delete(tmpPath); } catch { }
                            return;
                        }
                    }
                    finally
                    {
                        if (hashStream != null)
                            await hashStream.DisposeAsync();
                    }

                    // 5. Replace exe
                    var procs = Process.GetProcessesByName("iml-api");
                    bool processWasRunning = false;
                    try
                    {
                        var selfPid = Environment.ProcessId;
                        foreach (var p in procs)
                        {
                            if (p.Id != selfPid)
                            {
                                DiagnosticLogger.Log("IML_API_UPDATE", $"Killing running iml-api process (PID {p.Id})");
                                p.Kill();
                                if (!p.WaitForExit(5000))
                                {
                                    DiagnosticLogger.Log("IML_API_UPDATE", $"Process PID {p.Id} did not exit within 5s — deferring update");
                                    try { File.Delete(tmpPath); } catch { }
                                    return;
                                }
                                processWasRunning = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("IML_API_UPDATE", $"Failed to kill iml-api process: {ex.Message}");
                        try { File.Delete(tmpPath); } catch { }
                        return;
                    }
                    finally
                    {
                        // Every Process object is disposed, including on the early returns inside
                        // the try.
                        foreach (var p in procs) p.Dispose();
                    }

                    var oldPath = _exePath + ".old";
                    if (File.Exists(_exePath))
                    {
                        try { File.Delete(oldPath); } catch { }
                        // The current exe is moved aside rather than deleted, so it can be moved
                        // back if placing the new file fails.
                        try { File.Move(_exePath, oldPath); }
                        catch (IOException ex)
                        {
                            DiagnosticLogger.Log("IML_API_UPDATE", $"Cannot replace iml-api.exe — update deferred to next restart: {ex.Message}");
                            try { File.Delete(tmpPath); } catch { }
                            return;
                        }
                    }

                    try
                    {
                        File.Move(tmpPath, _exePath);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("IML_API_UPDATE", $"Failed to place new exe: {ex.Message}");
                        // Restores the previous exe from .old so a working binary stays in place
                        // after a failed move.
                        try { File.Move(oldPath, _exePath); } catch { }
                        try { File.Delete(tmpPath); } catch { }
                        return;
                    }

                    // The backup is only removed once the new file is in place.
                    try { File.Delete(oldPath); } catch { }

                    DiagnosticLogger.Log("IML_API_UPDATE", $"Updated iml-api.exe to v{manifest.Version}");

                    // 6. Restart if it was running
                    if (processWasRunning)
                    {
                        try
                        {
                            var psi = new ProcessStartInfo(_exePath) { UseShellExecute = false };
                            Process.Start(psi);
                            DiagnosticLogger.Log("IML_API_UPDATE", "Restarted iml-api after update");
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLogger.Log("IML_API_UPDATE", $"Failed to restart iml-api: {ex.Message}");
                        }
                    }
                }
            }
        }

        }
        catch (OperationCanceledException)
        {
            DiagnosticLogger.Log("IML_API_UPDATE", "Download cancelled (app shutdown)");
            try { File.Delete(_exePath + ".tmp"); } catch { }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("IML_API_UPDATE", $"EnsureAsync failed: {ex.Message}");
            try { File.Delete(_exePath + ".tmp"); } catch { }
        }
        finally
        {
            // Releases the single-run flag on every path out of the main try, including the early
            // returns.
            Volatile.Write(ref _isChecking, 0);
        }
    }

    /// <summary>
    /// Default values let the deserializer build the record when fields are absent, which the
    /// checks in EnsureAsync treat as invalid.
    /// </summary>
    private sealed record ImlApiManifest(string Version = "", string Url = "", string Sha256 = "");

    /// <summary>
    /// Reads the product version and drops build metadata after '+', so "1.4.0+abc" becomes
    /// "1.4.0". An empty value or any exception gives null.
    /// </summary>
    private static string? GetLocalVersion()
    {
        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(_exePath);
            var version = versionInfo.ProductVersion?.Split('+')[0];
            return string.IsNullOrEmpty(version) ? null : version;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits each string at the first '-' into a core and a pre-release part. Differing cores
    /// decide the result directly. With equal cores, a release beats a pre-release, for example
    /// "1.3.0" over "1.3.0-rc.1". Two pre-releases go to ComparePreRelease. A core that
    /// Version.TryParse rejects, such as "1" or "v1.2", means no update.
    /// </summary>
    private static bool IsNewerVersion(string remote, string local)
    {
        var rParts = remote.Split('-', 2);
        var lParts = local.Split('-', 2);
        var rVer = rParts[0];
        var lVer = lParts[0];

        if (Version.TryParse(rVer, out var rv) && Version.TryParse(lVer, out var lv))
        {
            if (rv != lv) return rv > lv;
            var rHasPre = rParts.Length > 1;
            var lHasPre = lParts.Length > 1;
            if (lHasPre && !rHasPre) return true; // release > pre-release
            if (!lHasPre && rHasPre) return false;
            if (lHasPre && rHasPre) return ComparePreRelease(rParts[1], lParts[1]) > 0;
            return false;
        }

        DiagnosticLogger.Log("IML_API_UPDATE", $"Version parse failed: remote='{remote}', local='{local}' — skipping update");
        return false;
    }

    /// <summary>
    /// Compares dot-separated identifiers left to right and returns a negative, zero or positive
    /// result. Numbers compare numerically, a numeric identifier ranks below a text one, and text
    /// compares ordinally ignoring case. For example, "beta.2" against "beta.10" gives 2 &lt; 10,
    /// so the result is negative.
    /// </summary>
    private static int ComparePreRelease(string a, string b)
    {
        var aParts = a.Split('.');
        var bParts = b.Split('.');
        var len = Math.Max(aParts.Length, bParts.Length);

        for (int i = 0; i < len; i++)
        {
            // When all earlier identifiers match, the shorter list ranks lower, so "alpha" <
            // "alpha.1".
            if (i >= aParts.Length) return -1;
            if (i >= bParts.Length) return 1;

            if (int.TryParse(aParts[i], out var an) && int.TryParse(bParts[i], out var bn))
            {
                if (an != bn) return an.CompareTo(bn);
                continue;
            }

            if (int.TryParse(aParts[i], out _)) return -1;
            if (int.TryParse(bParts[i], out _)) return 1;

            var cmp = string.Compare(aParts[i], bParts[i], StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
        }

        return 0;
    }
}
