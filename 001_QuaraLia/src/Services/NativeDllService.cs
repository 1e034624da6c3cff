using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Services;

/// <summary>
/// Downloads native DLLs (Whisper.NET, OnnxRuntime) on first run.
/// Target: runtimes\{arch}\ under the application directory.
/// Zip: quaralia/native/{arch}.zip (Flat ZIP — all DLLs at root, no subdirs),
/// verified against a hardcoded SHA256 hash. Only win-x64 is supported.
/// </summary>
public static class NativeDllService
{
    private const string BaseUrl = "https://downloads.example/admin/quaralia/native";
    private const int MaxRetries = 2;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    /// <summary>Expected SHA256 hashes of the native ZIP archives, per architecture.</summary>
    private static readonly Dictionary<string, string> ExpectedHashes = new()
    {
        ["win-x64"] = "d1b5e05f32fc185b8cf955003eab839f4d7457017f4e2a22ae8248049f458193",
    };

    /// <summary>
    /// Required native DLLs — hardcoded.
    /// All DLLs are shipped in the same archive, so list is static.
    /// </summary>
    private static readonly string[] RequiredDlls =
    [
        "ggml-base-whisper.dll",
        "ggml-cpu-whisper.dll",
        "ggml-whisper.dll",
        "whisper.dll",
        "onnxruntime_providers_shared.dll",
        "onnxruntime.dll",
    ];

    /// <summary>Runtime identifier of the current process architecture.</summary>
    private static string ArchKey => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X86 => "win-x86",
        Architecture.Arm64 => "win-arm64",
        _ => "win-x64",
    };

    /// <summary>
    /// Get the native DLL directory for the current architecture
    /// (runtimes\{arch}\ under the application directory).
    /// </summary>
    public static string GetNativeDir() => Path.Combine(AppContext.BaseDirectory, "runtimes", ArchKey);

    /// <summary>
    /// Ensure all required native DLLs for current architecture are extracted from the ZIP to the native dir.
    /// Interrupted downloads are resumed on retry.
    /// </summary>
    public static async Task EnsureNativeDllsAsync(Action<string>? onStatus = null, CancellationToken ct = default)
    {
        var nativeDir = GetNativeDir();

        // Validate architecture — only win-x64 is supported.
        var archKey = ArchKey;
        // ArchKey maps X86 and Arm64 to keys with no hash, so those processes throw here.
        if (!ExpectedHashes.TryGetValue(archKey, out var expectedHash))
        {
            throw new PlatformNotSupportedException(
                $"Native DLLs are not available for architecture '{archKey}'. " +
                $"Only win-x64 is supported.");
        }

        // ── Migrate from old native/ subdirectory layout ──
        // Old DLLs live in a native/ subdirectory — move them to the native directory.
        var legacyNativeDir = Path.Combine(nativeDir, "native");
        if (Directory.Exists(legacyNativeDir))
        {
            // Move DLLs from native/ to the native directory then remove old dir.
            var migrated = 0;
            foreach (var dll in RequiredDlls)
            {
                var legacyPath = Path.Combine(legacyNativeDir, dll);
                var exePath = Path.Combine(nativeDir, dll);
                // A DLL already at the new location is never overwritten; its legacy copy stays
                // where it is.
                if (File.Exists(legacyPath) && !File.Exists(exePath))
                {
                    try
                    {
                        File.Move(legacyPath, exePath);
                        migrated++;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log("NATIVE_DLL_WARN", $"Failed to migrate {dll}: {ex.Message}");
                    }
                }
            }
            // Move version file too
            var legacyVersion = Path.Combine(legacyNativeDir, "native-version.txt");
            var exeVersion = Path.Combine(nativeDir, "native-version.txt");
            if (File.Exists(legacyVersion) && !File.Exists(exeVersion))
            {
                try
                {
                    File.Move(legacyVersion, exeVersion);
                }
                catch (Exception ex)
                {
                    DiagnosticLogger.Log("NATIVE_DLL_WARN", $"Failed to migrate version file: {ex.Message}");
                }
            }
            // The legacy directory is removed only once every required DLL is present at the new
            // location. Otherwise it is kept, so later calls try again.
            if (RequiredDlls.All(dll => File.Exists(Path.Combine(nativeDir, dll))))
            {
                try { Directory.Delete(legacyNativeDir, true); }
                catch (Exception ex)
                {
                    DiagnosticLogger.Log("NATIVE_DLL_WARN", $"Failed to remove legacy native/ dir: {ex.Message}");
                }
            }
            // This also logs the warning when all DLLs were already in place and nothing needed
            // moving.
            if (migrated > 0)
                DiagnosticLogger.Log("NATIVE_DLL", $"Migrated {migrated} DLLs from legacy native/ subdirectory");
            else
                DiagnosticLogger.Log("NATIVE_DLL_WARN", $"Legacy native/ dir found but no DLLs needed migration");
        }

        // Check ALL required DLLs — if any missing, we must download even if version file exists.
        // Without this check, a stale version file from a prior build (written with old DLL set)
        // blocks re-download of new DLLs added in a later build.
        var versionFile = Path.Combine(nativeDir, "native-version.txt");
        var allDllsExist = RequiredDlls.All(dll => File.Exists(Path.Combine(nativeDir, dll)));
        // The fast path needs every DLL present and the stored hash to match, trimmed and
        // case-insensitive. Any other state downloads the whole archive again.
        if (allDllsExist && File.Exists(versionFile)
            && string.Equals(File.ReadAllText(versionFile).Trim(), expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            DiagnosticLogger.Log("NATIVE_DLL",
                $"All {RequiredDlls.Length} native DLLs present and up-to-date in {nativeDir}");
            return;
        }
        if (allDllsExist && !File.Exists(versionFile))
        {
            // DLLs present but no version file — can't verify they match expected SHA256.
            DiagnosticLogger.Log("NATIVE_DLL",
                $"DLLs present but no version file — re-downloading to ensure correct version");
        }
        else if (allDllsExist)
        {
            DiagnosticLogger.Log("NATIVE_DLL",
                $"DLLs present but version mismatch — updating");
        }

        // This list only feeds the log and status messages. The whole archive is always downloaded
        // and every required DLL is extracted.
        var needDl = RequiredDlls.Where(dll => !File.Exists(Path.Combine(nativeDir, dll))).ToList();
        DiagnosticLogger.Log("NATIVE_DLL",
            needDl.Count > 0
                ? $"Missing {needDl.Count} DLLs: {string.Join(", ", needDl)}"
                : $"All DLLs present but need version update");
        onStatus?.Invoke(needDl.Count > 0
            ? $"Downloading native libraries ({needDl.Count} missing)..."
            : "Updating native libraries...");

        // Download single flat archive
        var zipUrl = $"{BaseUrl}/{archKey}.zip";
        // A unique name per call keeps concurrent runs from writing into the same file. The
        // finally block always tries to remove it.
        var tempZip = Path.Combine(Path.GetTempPath(), $"quaralia-native-{Guid.NewGuid():N}.zip");
        try
        {
            await DownloadWithRetryAsync(zipUrl, tempZip, onStatus, ct);

            // SHA256 integrity verification — ZIP must match hardcoded hash
            var actualHash = await ComputeSha256Async(tempZip, ct);
            // The archive is hashed before it is opened, so a mismatched file is never extracted.
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempZip);
                throw new InvalidOperationException(
                    $"Native DLL archive SHA256 mismatch. Expected: {expectedHash}, got: {actualHash}");
            }

            onStatus?.Invoke("Extracting native libraries...");
            Directory.CreateDirectory(nativeDir);
            var fullNativeDir = Path.GetFullPath(nativeDir);
            // The trailing separator keeps a sibling such as "runtimes\win-x64other" from passing
            // the prefix check below.
            var fullNativeDirBase = Path.TrimEndingDirectorySeparator(fullNativeDir) + Path.DirectorySeparatorChar;
            var requiredSet = new HashSet<string>(RequiredDlls, StringComparer.OrdinalIgnoreCase);
            // Disposed when the try block ends, before the finally block deletes the temp file.
            using var za = ZipFile.OpenRead(tempZip);
            var extracted = 0;
            foreach (var entry in za.Entries)
            {
                // Only entries whose file name is in RequiredDlls are used; everything else in the
                // archive is ignored, including nested entries with other names.
                if (string.IsNullOrEmpty(entry.Name) || !requiredSet.Contains(entry.Name))
                    continue;

                // Zip-slip guard: reject nested entries
                if (entry.FullName != entry.Name)
                    throw new InvalidOperationException(
                        $"Unexpected ZIP structure: entry '{entry.FullName}' has subdirectory. Expected flat archive.");

                // Resolve destination path and verify it stays within nativeDir
                var destPath = Path.GetFullPath(Path.Combine(nativeDir, entry.Name));
                if (!destPath.StartsWith(fullNativeDirBase, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        $"Path traversal detected in ZIP entry: {entry.FullName}");
                // Existing DLLs are overwritten, including ones kept by the version-mismatch path.
                entry.ExtractToFile(destPath, overwrite: true);
                extracted++;
            }
            DiagnosticLogger.Log("NATIVE_DLL", $"Extracted {extracted} DLLs to {nativeDir}");

            // Verify all required DLLs are present after extraction
            var stillMissing = RequiredDlls.Where(dll => !File.Exists(Path.Combine(nativeDir, dll))).ToList();
            // The version file is written only after this check, so a failed extraction leaves no
            // matching hash and the next run downloads again.
            if (stillMissing.Count > 0)
                throw new FileNotFoundException(
                    $"Native DLLs still missing after extraction: {string.Join(", ", stillMissing)}");

            // Save version file — hash of downloaded archive for version tracking
            File.WriteAllText(versionFile, expectedHash);

            onStatus?.Invoke("Native libraries ready");
        }
        finally
        {
            try
            {
                if (File.Exists(tempZip))
                    File.Delete(tempZip);
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Load all required native DLLs into process memory using NativeLibrary.TryLoad.
    /// Must be called before any Whisper.NET API is used.
    /// This bypasses Windows DLL search path restrictions.
    /// Throws DllNotFoundException if any DLL is missing or fails to load.
    /// </summary>
    public static void PreloadAll(CancellationToken ct = default)
    {
        var nativeDir = GetNativeDir();
        // When the directory doesn't exist, nothing is loaded and nothing is thrown.
        if (!Directory.Exists(nativeDir))
            return;

        var missing = new List<string>();
        foreach (var dll in RequiredDlls)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(GetNativeDir(), dll);
            if (!File.Exists(path))
            {
                DiagnosticLogger.Log("NATIVE_DLL_WARN", $"Cannot preload — file missing: {path}");
                missing.Add(dll);
                continue;
            }
            // The handle is discarded, and the library stays loaded for the life of the process.
            if (NativeLibrary.TryLoad(path, out _))
                DiagnosticLogger.Log("NATIVE_DLL", $"Preloaded: {dll}");
            else
            {
                DiagnosticLogger.Log("NATIVE_DLL_ERROR", $"NativeLibrary.TryLoad failed: {path}");
                // Failures are collected rather than thrown at once, so the exception names every
                // DLL that could not be loaded.
                missing.Add(dll);
            }
        }
        if (missing.Count > 0)
            throw new DllNotFoundException(
                $"Failed to preload native DLLs: {string.Join(", ", missing)}");
    }

    /// <summary>Download a file with retry and HTTP Range resume.</summary>
    private static async Task DownloadWithRetryAsync(string url, string destPath,
        Action<string>? onStatus, CancellationToken ct)
    {
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromMinutes(5);

        // MaxRetries counts attempts, not retries: 2 means one first try and one more after
        // RetryDelay.
        for (var retry = 0; retry < MaxRetries; retry++)
        {
            try
            {
                // The resume offset is whatever a failed earlier attempt left in the temp file.
                // Because the file name is new on each call, resuming only happens between
                // attempts of one call.
                var startPos = File.Exists(destPath) ? new FileInfo(destPath).Length : 0;
                var request = new HttpRequestMessage(HttpMethod.Get, url);

                if (startPos > 0)
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(startPos, null);

                var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();

                var contentLength = response.Content.Headers.ContentLength ?? 0;

                // Back off if server returned full file instead of 206 partial
                if (startPos > 0 && response.StatusCode == HttpStatusCode.OK && contentLength > 0)
                {
                    DiagnosticLogger.Log("NATIVE_DLL", $"Server returned full file instead of partial ({startPos} → {contentLength}). Restarting download.");
                    response.Dispose();
                    startPos = 0;
                    request = new HttpRequestMessage(HttpMethod.Get, url);
                    response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();
                    contentLength = response.Content.Headers.ContentLength ?? 0;
                }

                // Validate content-length for weak-server resume detection
                if (startPos > 0 && response.StatusCode == HttpStatusCode.PartialContent && contentLength == 0)
                {
                    // Server returned 206 but no content-length — weak resume support
                    DiagnosticLogger.Log("NATIVE_DLL", $"Server returned 206 with no content-length. Discarding partial {startPos} bytes.");
                    startPos = 0;
                    response = await http.SendAsync(
                        new HttpRequestMessage(HttpMethod.Get, url),
                        HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();
                    contentLength = response.Content.Headers.ContentLength ?? 0;
                }

                using (response)
                {
                    // Create truncates any leftover partial bytes whenever startPos was reset to
                    // 0.
                    var mode = startPos > 0 ? FileMode.Append : FileMode.Create;

                    await using var stream = await response.Content.ReadAsStreamAsync();
                    await using var file = new FileStream(destPath, mode, FileAccess.Write, FileShare.None);

                    var buffer = new byte[65536];
                    long downloaded = startPos;
                    int bytesRead;

                    while ((bytesRead = await stream.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, bytesRead, ct);
                        downloaded += bytesRead;

                        if (contentLength > 0)
                        {
                            // startPos plus the 206 Content-Length is the full size. Example: 40
                            // MB already on disk, 60 MB remaining, and 10 MB more read gives 50 *
                            // 100 / 100 = 50%.
                            var pct = (int)(downloaded * 100 / (startPos + contentLength));
                            onStatus?.Invoke($"Downloading native libraries... {pct}%");
                        }
                    }
                }

                return; // Success
            }
            catch (Exception) when (retry < MaxRetries - 1)
            {
                DiagnosticLogger.Log("NATIVE_DLL",
                    $"Download failed (attempt {retry + 1}/{MaxRetries}): {url} -> {destPath}");
                await Task.Delay(RetryDelay, ct);
            }
            catch (Exception ex) when (retry == MaxRetries - 1)
            {
                DiagnosticLogger.Log("NATIVE_DLL_ERROR",
                    $"Download failed after {MaxRetries} attempts: {url} -> {destPath}\n{ex}");
                throw new InvalidOperationException(
                    $"Ne mogu da preuzmem native DLL posle {MaxRetries} pokušaja.\n{ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Compute SHA256 hex digest of a file using streaming (does not load entire file into memory).
    /// Used to verify ZIP archive integrity before extraction.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // Lowercase hex matches the form stored in ExpectedHashes and in the version file.
        return Convert.ToHexStringLower(hash);
    }
}
