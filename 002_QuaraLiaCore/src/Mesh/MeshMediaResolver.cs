using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Host-side media resolution: turns a cognit's
/// <see cref="MediaAttachmentRef"/> envelopes into host-local
/// <see cref="FileAttachment"/> paths via the shared
/// <see cref="MediaCacheService"/>. Refs whose id does not parse, or which
/// the cache cannot resolve, are dropped.
/// </summary>
public sealed class MeshMediaResolver
{
    private readonly MediaCacheService _cache;

    public MeshMediaResolver(MediaCacheService cache)
    {
        _cache = cache;
    }

    /// <param name="refs">The observe event's envelope (usually 0-2 entries).</param>
    public async Task<List<FileAttachment>> ResolveAsync(
        IReadOnlyList<MediaAttachmentRef> refs,
        CancellationToken ct)
    {
        var result = new List<FileAttachment>();
        // Null or empty input returns an empty list, never null.
        if (refs == null || refs.Count == 0) return result;

        // Refs whose MediaId is not a Guid are skipped silently, with no error.
        foreach (var r in refs)
        {
            // OwningNode intentionally NOT filtered: the id parse and the
            // cache's own checks decide what resolves.
            if (!Guid.TryParse(r.MediaId, out var id)) continue;

            string? path;
            try
            {
                // LocalPath is only a hint handed to the cache; FileName is
                // only the provider's display name, never a path.
                path = await _cache.GetOrDownloadAsync(
                    id,
                    string.IsNullOrEmpty(r.LocalPath) ? null : r.LocalPath,
                    r.FileName,
                    ct).ConfigureAwait(false);
            }
            catch
            {
                // Every exception, cancellation included, is swallowed. One failing ref never
                // aborts the rest, and the caller gets whatever resolved.
                path = null; // best-effort; the text payload still delivered
            }

            // A null or empty path drops the ref.
            if (!string.IsNullOrEmpty(path))
            {
                // Without a provider FileName, the display name falls back to the resolved file's
                // name.
                result.Add(new FileAttachment
                {
                    FilePath = path,
                    FileName = string.IsNullOrEmpty(r.FileName)
                        ? Path.GetFileName(path)
                        : r.FileName,
                    IsScreenshot = r.IsScreenshot,
                    MediaId = r.MediaId,
                });
            }
        }
        return result;
    }
}
