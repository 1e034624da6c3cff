/*
 * Resolves a media id to a local file. It tries an existing hinted path first, then a cached file
 * named by the id, and otherwise downloads the file and writes it into the cache folder. A per-id
 * semaphore serializes work on one id, so a second concurrent caller finds the first caller's file
 * instead of downloading again.
 */
using System.IO;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

public sealed class MediaCacheService
{
    private const string LogCategory = "MEDIA_CACHE";
    private readonly S3MediaClient _client;
    private readonly string _cacheDir;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, SemaphoreSlim> _idLocks = new();

    public MediaCacheService(S3MediaClient client, string? cacheDir = null)
    {
        _client = client;
        _cacheDir = cacheDir ?? Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "media-cache");
    }

    public async Task<string?> GetOrDownloadAsync(Guid mediaId, string? localPathHint = null, string? fileNameHint = null, CancellationToken ct = default)
    {
        if (mediaId == Guid.Empty) return null;
        // A hinted file that exists is returned as it is, without locking or caching.
        if (!string.IsNullOrEmpty(localPathHint) && File.Exists(localPathHint)) return localPathHint;

        var gate = _idLocks.GetOrAdd(mediaId, _ => new SemaphoreSlim(1, 1));
        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take. Failures inside the try are logged and return null.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var cached = FindCached(mediaId);
            if (cached != null) return cached;

            var result = await _client.DownloadRenderAsync(mediaId, ct).ConfigureAwait(false);
            if (!result.Ok || result.Bytes == null || result.Bytes.Length == 0)
                return null;

            var ext = DeriveExtension(fileNameHint, result.ContentType);
            // The "D" format produces the same name that FindCached searches for.
            var path = Path.Combine(_cacheDir, $"{mediaId:D}{ext}");
            FileHelper.AtomicWriteBytes(path, result.Bytes);
            return path;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "GetOrDownload error: " + ex.GetType().Name);
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    private string? FindCached(Guid mediaId)
    {
        try
        {
            if (!Directory.Exists(_cacheDir)) return null;
            // Returns the first "<id>.*" file whose name does not end in .tmp. A missing folder or
            // any IO error gives null, so the caller downloads again.
            foreach (var file in Directory.EnumerateFiles(_cacheDir, mediaId.ToString("D") + ".*"))
            {
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                return file;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static string DeriveExtension(string? fileNameHint, string? contentType)
    {
        if (!string.IsNullOrEmpty(fileNameHint))
        {
            var ext = Path.GetExtension(fileNameHint);
            if (!string.IsNullOrEmpty(ext)) return ext.ToLowerInvariant();
        }
        // An extension from the hint wins and is lowercased. Otherwise parameters are dropped, so
        // "Image/JPEG; q=1" maps to ".jpg", and a null or unknown type gives ".bin".
        return contentType?.Split(';')[0].Trim().ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/bmp" => ".bmp",
            "image/webp" => ".webp",
            "image/x-icon" or "image/vnd.microsoft.icon" => ".ico",
            "image/svg+xml" => ".svg",
            "application/pdf" => ".pdf",
            _ => ".bin"
        };
    }
}
