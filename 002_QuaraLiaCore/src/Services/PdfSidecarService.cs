using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Outline;

namespace QuaraLia.Core.Services;

/// <summary>
/// Extracts a content-addressed, page-marked plain-text sidecar from a PDF so that
/// a later Claude turn can read the document cheaply. The sidecar is written
/// incrementally and page-marked so the model can grep it, map a match to its
/// page, then read that page visually.
/// </summary>
public sealed class PdfSidecarService
{
    /// <summary>
    /// PdfPig extraction can pathologically blow up on malformed/JBIG2 inputs (hence the
    /// bounded timeout) — "extractions failed" is collected diagnostics for exactly these
    /// files, not noise to drop.
    /// </summary>
    private const string LogCategory = "PDF";

    /// <summary>
    /// Page-marker line format in the extracted sidecar (1-based page number, bracketed).
    /// </summary>
    public const string PageMarkerTemplate = "<<< PDF page {0} >>>";

    /// <summary>
    /// Formats a 1-based page number into the literal page-marker line that
    /// <see cref="Extract"/> writes — the single named pair to
    /// <c>PageMarkerRegex</c> (C# interpolation can't reuse
    /// <c>PageMarkerTemplate</c>'s composite-format <c>{N}</c>).
    /// </summary>
    public static string FormatPageMarker(int page)
        => $"<<< PDF page {page} >>>";

    /// <summary>
    /// Minimum count of non-whitespace characters across the whole document for the
    /// PDF to be classified as having a text layer.
    /// </summary>
    private const int MinTextLayerChars = 16;

    // One gate per content hash: serializing PER HASH (not globally) preserves the
    // parallel-extraction capability — two DIFFERENT PDFs can both settle concurrently —
    // while collapsing duplicate concurrent prompts for the SAME PDF (three sends in quick
    // succession would otherwise run the extraction three times). Gates stay for the app lifetime;
    // the set is bounded by distinct PDFs ever extracted this session.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _hashLocks = new();

    // Content hashes whose extraction failed this session (e.g. a PdfPig pathology on a
    // malformed PDF): a re-run on every later turn that references the same file is the
    // exact retry storm the OverloadMonitor circuit breaker guards against,
    // so a hash in here is treated as a permanent miss and the sidecar hint is skipped.
    // Cancellations deliberately do NOT enter the set — a cancelled extraction (abort,
    // edit-regenerate) says nothing about the file and must stay retryable.
    private readonly ConcurrentDictionary<string, byte> _failedHashes = new();

    // Memoises pdfPath → contentHash keyed by length+LastWriteTimeUtc, so
    // repeated TryGetCached/EnsureExtractedAsync calls for the same unchanged
    // file skip re-reading its full content (a PDF can run to tens of MB).
    // Self-validating by construction: we always stat the file first (cheap)
    // and only reuse the memoised hash if (length, mtime) still match — so a
    // file rewritten in place, or replaced atomically under the same path with
    // a new mtime, is always recomputed and never served a stale sidecar.
    private readonly ConcurrentDictionary<string, (long Length, DateTime ModifiedUtc, string Hash)> _hashMemo = new();

    private readonly string _cacheDir;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Counts how many times an actual PdfPig extraction ran (i.e. a cache miss),
    /// as opposed to a sidecar hit served from disk. Test seam: lets a test prove a
    /// second send reused the existing sidecar rather than re-extracting it.
    /// Only incremented on the extraction path (the per-hash lock guarantees exactly
    /// one writer transition per ContentHash, so an extraction for a given hash is
    /// counted exactly once).
    /// </summary>
    internal int ExtractionCount;

    /// <summary>
    /// Both arguments are optional. A null cacheDir falls back to a media-cache folder under the
    /// app-data root, and a null timeout falls back to 30 seconds.
    /// </summary>
    public PdfSidecarService(string? cacheDir = null, TimeSpan? timeout = null)
    {
        // Default lives under the OS app-data root (same AppPaths story as DeliveryPaths).
        var appDataRoot = Path.Combine(AppPaths.LocalStateRoot, "QuaraLia");
        _cacheDir = cacheDir ?? Path.Combine(appDataRoot, "media-cache");
        _timeout = timeout ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Ensures a sidecar exists for the given PDF, extracting it if necessary.
    /// Returns the sidecar info, or null if extraction times out, fails, or
    /// the file is not valid PDF content (PdfPig throws — the outer catch
    /// deliberately swallows any extraction failure and returns null).
    /// </summary>
    /// <remarks>
    /// A hash that failed once this session (e.g. PdfPig pathologies on a malformed
    /// PDF) returns null immediately and is never re-extracted — re-running on every
    /// turn that references the same file is the exact storm shape the
    /// OverloadMonitor circuit breaker guards against. A modified file
    /// is a different hash and retries normally.
    /// </remarks>
    public async Task<PdfSidecarInfo?> EnsureExtractedAsync(string pdfPath, CancellationToken ct = default)
    {
        string hash;
        try
        {
            // This stats the file and may read all of it. A missing or unreadable file throws
            // here, and the caller gets null instead of an exception.
            hash = ComputeHashCached(pdfPath);
        }
        catch (Exception ex)
        {
            // Only the file name is logged, never the full path.
            CoreDiagnostics.Log(LogCategory, $"Hash failed for '{TrimPath(pdfPath)}': {ex.GetType().Name}");
            return null;
        }

        // Fast hit: no lock needed — the metadata JSON is written only after the sidecar
        // itself is in place, and LoadCached re-checks that the referenced files exist.
        var cached = LoadCached(hash);
        // The cache check runs before the failed-set check, so a sidecar already on disk is served
        // even for a hash that failed this session.
        if (cached is not null)
            return cached;

        if (_failedHashes.ContainsKey(hash))
            return null;

        // GetOrAdd may build a spare SemaphoreSlim under a race, but it returns only the stored
        // instance, so all callers for one hash share one gate.
        var gate = _hashLocks.GetOrAdd(hash, _ => new SemaphoreSlim(1, 1));
        // Declared before the try so the finally-release is unconditional on its flag,
        // however the acquire attempt itself ends (completion, throw on cancel, etc.).
        var acquired = false;
        try
        {
            // If ct fires during the wait, WaitAsync throws before acquiring the gate. acquired
            // then stays false and the finally releases nothing.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            acquired = true;

            // Double-check under the gate: the fast-hit above has no lock, and a concurrent caller
            // for the same hash may have published the sidecar while we waited. The existing
            // sidecar is the same hash → same content, so re-running Extract would waste PdfPig
            // on a product already on disk and race the files just published.
            var afterLock = LoadCached(hash);
            if (afterLock is not null)
                return afterLock;

            // This is re-read under the gate because a caller that held it before us may have just
            // recorded a failure for this hash.
            if (_failedHashes.ContainsKey(hash))
                return null;

            // Two cancellation sources: the caller's token (gate-wait above is explicitly cancellable —
            // a winner's extraction can take tens of seconds on a large file) and the per-timeout
            // safety-net below.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout clock starts only after the gate is held, so time spent waiting on
            // another caller's extraction is not charged to this one.
            timeoutCts.CancelAfter(_timeout);
            var token = timeoutCts.Token;

            // Because the token is passed to Task.Run, a token that is already cancelled skips
            // Extract entirely. Inside Extract the token is checked only between pages.
            return await Task.Run(() => Extract(pdfPath, hash, token), token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A cancellation says nothing about the file — keep it retryable (a later,
            // uncancelled turn can legitimately extract). Any other failure is a
            // determination that would otherwise repeat identically.
            var cancelled = ct.IsCancellationRequested;
            // Only the caller's token is inspected here. A 30-second timeout that expires without
            // ct firing therefore counts as a failure, and the hash is not retried this session.
            if (!cancelled)
                _failedHashes.TryAdd(hash, 0);
            CoreDiagnostics.Log(LogCategory,
                $"Extraction failed for hash {hash}: {ex.GetType().Name}"
                + (cancelled ? " (caller cancelled — will retry)"
                             : " — not retrying this hash again this session"));
            return null;
        }
        finally
        {
            // `acquired` guards against a double-release if WaitAsync throws (cancellation) before
            // gaining the gate — a SemaphoreSlim Release without a matching Wait is a logic bug
            // (max-count overflow triggers a SemaphoreFullException at runtime).
            if (acquired)
                gate.Release();
        }
    }

    /// <summary>
    /// Synchronous cache probe — returns the existing sidecar's info (hash + counts)
    /// without extracting. Used by the pre-flight display preamble, which must know
    /// what is cached *now* without paying for extraction.
    /// </summary>
    public PdfSidecarInfo? TryGetCached(string pdfPath)
    {
        // ComputeHashCached throws for a missing file, and the probe reports that as not cached.
        try { return LoadCached(ComputeHashCached(pdfPath)); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, $"TryGetCached failed for '{TrimPath(pdfPath)}': {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// Builds the <c>&lt;pdf-attachments&gt;</c> system-prompt section describing each
    /// attached PDF and its server-side sidecar. Returns "" for an empty list.
    /// </summary>
    /// <param name="pdfs">Pairs of (project-relative path, cached sidecar info).</param>
    public static string BuildPreambleSection(IReadOnlyList<(string Rel, PdfSidecarInfo Info)> pdfs)
    {
        if (pdfs == null || pdfs.Count == 0) return "";

        // The marker literal comes from PageMarkerTemplate so a future format bump updates
        // the sidecar marker, PageMarkerRegex, and this guidance together.
        var markerLiteral = string.Format(PageMarkerTemplate, "N");

        var sb = new StringBuilder();
        sb.AppendLine("<pdf-attachments>");
        sb.AppendLine("## PDF attachments");
        sb.AppendLine("Each attached PDF was pre-extracted into a page-marked plain-text sidecar. Use it to work the document cheaply:");
        sb.AppendLine($"1. The sidecar is page-marked plain text: each page begins with a marker line `{markerLiteral}` (N is 1-based). Grep the sidecar to find content, then read the nearest preceding marker to learn its page number.");
        sb.AppendLine("2. Once you have a page number, read that page VISUALLY via the file-reading tool's page parameter — that recovers charts, diagrams, tables and layout the text sidecar cannot convey.");
        sb.AppendLine("3. Never read a large sidecar end-to-end — grep first, then read only the matching slice.");
        sb.AppendLine("4. When a PDF is marked textLayer=no it is scanned/image-only: skip the sidecar and read its page images directly.");
        sb.AppendLine("5. When an outline path is listed it is a markdown table-of-contents (heading → page) — use it to jump straight to the right page.");
        sb.AppendLine();
        sb.AppendLine("Attached:");

        foreach (var (rel, info) in pdfs)
        {
            // Path came from the agent/user — strip CR/LF so a name can't inject a
            // fake system-prompt section line (log/user-facing-text normalization rule).
            var safeRel = (rel ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // A path that is empty after trimming becomes "(pdf)", so the list entry still names
            // something.
            if (safeRel.Length == 0) safeRel = "(pdf)";
            var line = $"- {safeRel} — {info.PageCount} pages, textLayer={(info.HasTextLayer ? "yes" : "no")}, sidecar=\"{info.SidecarPath}\"";
            if (!string.IsNullOrEmpty(info.OutlinePath))
                line += $", outline=\"{info.OutlinePath}\"";
            sb.AppendLine(line);
        }
        sb.AppendLine("</pdf-attachments>");
        return sb.ToString();
    }

    // ========================================
    // PRIVATE
    // ========================================

    private string SidecarPath(string hash) => Path.Combine(_cacheDir, $"pdf-{hash}.txt");
    private string MetaPath(string hash) => Path.Combine(_cacheDir, $"pdf-{hash}.json");
    private string OutlinePath(string hash) => Path.Combine(_cacheDir, $"pdf-{hash}.outline.md");

    private string ComputeHashCached(string pdfPath)
    {
        // FileInfo.Length throws FileNotFoundException for a path that does not exist, before any
        // hashing happens.
        var fi = new FileInfo(pdfPath);
        var length = fi.Length;
        var mtime = fi.LastWriteTimeUtc;

        // The memo is keyed by the path string as passed, so two spellings of one file are
        // memoised separately. Any mismatch in length or mtime falls through to a full re-hash.
        if (_hashMemo.TryGetValue(pdfPath, out var memo) && memo.Length == length && memo.ModifiedUtc == mtime)
            return memo.Hash;

        var hash = ComputeHash(pdfPath);
        _hashMemo[pdfPath] = (length, mtime, hash);
        return hash;
    }

    // The first 16 hex chars of the file's SHA-256 key the cache files.
    private static string ComputeHash(string pdfPath)
    {
        using var fs = File.OpenRead(pdfPath);
        // Sixteen hex characters keep 64 of the digest's 256 bits. The cache file names depend on
        // this width, so changing it means existing sidecars are no longer found.
        return Convert.ToHexString(SHA256.HashData(fs)).Substring(0, 16);
    }

    private PdfSidecarInfo? LoadCached(string hash)
    {
        var metaPath = MetaPath(hash);
        // The metadata file marks a finished extraction; without it the sidecar text is ignored.
        if (!File.Exists(metaPath)) return null;

        try
        {
            var json = File.ReadAllText(metaPath);
            var info = JsonSerializer.Deserialize<PdfSidecarInfo>(json, JsonDefaults.ReadOptions);
            if (info is null) return null;
            // The sidecar path comes from the JSON. If that file is gone, the hit becomes a miss
            // and the caller re-extracts.
            if (string.IsNullOrEmpty(info.SidecarPath) || !File.Exists(info.SidecarPath)) return null;
            // Outline is optional — but a missing outline FILE next to a cache-hit JSON
            // invalidates the hit exactly like a missing sidecar does (else the preamble
            // promises a file that vanished).
            if (!string.IsNullOrEmpty(info.OutlinePath) && !File.Exists(info.OutlinePath)) return null;
            return info;
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable JSON counts as a miss, which leads the caller to extract
            // again and overwrite it.
            CoreDiagnostics.Log(LogCategory, $"Cache load failed for hash {hash}: {ex.GetType().Name}");
            return null;
        }
    }

    private PdfSidecarInfo Extract(string pdfPath, string hash, CancellationToken token)
    {
        int pageCount;
        var sidecar = SidecarPath(hash);

        var graphicsPages = new List<int>();
        long nonWhitespace = 0;
        string? outlinePath = null;

        // The document stays open until the outline is written because TryWriteOutline reads
        // bookmarks from it.
        using (var doc = PdfDocument.Open(pdfPath))
        {
            pageCount = doc.NumberOfPages;

            FileHelper.AtomicWriteStreamed(sidecar, writer =>
            {
                // Page numbers are 1-based. A zero-page document writes no markers and ends up
                // with HasTextLayer false.
                for (int p = 1; p <= pageCount; p++)
                {
                    // Stop a runaway extraction at orderly page boundaries without
                    // aborting mid-page.
                    token.ThrowIfCancellationRequested();

                    var page = doc.GetPage(p);

                    // The marker ends in an explicit '\n' rather than WriteLine, so the sidecar
                    // uses LF on every OS. PageMarkerRegex also accepts a trailing '\r'.
                    writer.Write(FormatPageMarker(p));
                    writer.Write('\n');

                    var text = ExtractPageText(page);
                    writer.Write(text);
                    writer.Write('\n');

                    // The count is summed over all pages, so the text-layer test is document-wide.
                    // Ten pages with one character each total 10, which is below 16, so the PDF is
                    // reported as textLayer=no.
                    nonWhitespace += CountNonWhitespace(text);

                    // GraphicsPages lists the 1-based numbers of pages that have at least one
                    // image.
                    if (PageHasImage(page))
                        graphicsPages.Add(p);
                }
            });

            // TryWriteOutline swallows its own failures, so a bad outline never fails the
            // extraction.
            outlinePath = TryWriteOutline(doc, hash);
        }

        var info = new PdfSidecarInfo
        {
            PageCount = pageCount,
            HasTextLayer = nonWhitespace >= MinTextLayerChars,
            GraphicsPages = graphicsPages.ToArray(),
            SidecarPath = sidecar,
            OutlinePath = outlinePath,
            ContentHash = hash
        };

        // The metadata is written last, after the sidecar and outline, because LoadCached treats
        // its presence as a completed extraction. An exception before this point leaves no
        // metadata and therefore no cache hit.
        FileHelper.AtomicWrite(MetaPath(hash), JsonSerializer.Serialize(info, JsonDefaults.Options));
        // Interlocked is used because extractions for different hashes run in parallel.
        Interlocked.Increment(ref ExtractionCount);

        return info;
    }

    // Reading-order extraction (UglyToad.PdfPig.DocumentLayoutAnalysis) when available,
    // falling back to the positional text order — never fails a whole extraction over one page.
    private static string ExtractPageText(Page page)
    {
        try
        {
            return ContentOrderTextExtractor.GetText(page, false) ?? string.Empty;
        }
        catch
        {
            // A page-level layout-analysis throw must not nuke the whole sidecar —
            // fall back to the page's raw positional text rather than failing the PDF.
            return page.Text ?? string.Empty;
        }
    }

    private static bool PageHasImage(Page page)
    {
        try
        {
            // Take(1) stops enumeration at the first image, so a page with many images costs no
            // more to probe than a page with one.
            return page.GetImages().Take(1).Any();
        }
        catch
        {
            // A failed image probe counts the page as having no images instead of failing the PDF.
            return false;
        }
    }

    private static long CountNonWhitespace(string text)
    {
        long n = 0;
        foreach (var c in text)
            if (!char.IsWhiteSpace(c)) n++;
        return n;
    }

    // Writes a markdown table of contents (bookmark title → page) next to the sidecar.
    // Returns its path, or null when the document has no bookmarks or the write fails —
    // outlines are optional, and the sidecar alone remains usable.
    private string? TryWriteOutline(PdfDocument doc, string hash)
    {
        try
        {
            if (!doc.TryGetBookmarks(out var bookmarks, false) || bookmarks.Roots.Count == 0)
                return null;

            var sb = new StringBuilder();
            sb.Append("# Outline\n\n");
            var any = false;
            foreach (var node in bookmarks.GetNodes())
            {
                // Each level adds two spaces, so a node at level 2 gets four. A negative level is
                // clamped to no indent.
                var indent = new string(' ', Math.Max(0, node.Level) * 2);
                // Only DocumentBookmarkNode carries a page number; other node kinds are listed by
                // title alone.
                if (node is DocumentBookmarkNode dest)
                    sb.Append($"{indent}- {Sanitize(dest.Title)} (p. {dest.PageNumber})\n");
                else
                    sb.Append($"{indent}- {Sanitize(node.Title)}\n");
                any = true;
            }

            // This covers a tree that reports roots but yields no nodes; no outline file is
            // written in that case.
            if (!any)
                return null;

            var path = OutlinePath(hash);
            FileHelper.AtomicWrite(path, sb.ToString());

            return path;
        }
        catch (Exception ex)
        {
            // Malformed, filtered, or otherwise hostile outline trees must not turn
            // an otherwise successful PDF extraction into a failed attachment.
            CoreDiagnostics.Log(LogCategory, $"Outline write failed for hash {hash}: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// Folding CR and LF keeps each bookmark on one markdown line, matching the path normalisation
    /// in the preamble.
    /// </summary>
    private static string Sanitize(string? title) => (title ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();

    private static string TrimPath(string path)
    {
        // Any failure to take the file name logs "?" instead of throwing from inside a catch
        // handler.
        try { return Path.GetFileName(path); }
        catch { return "?"; }
    }

    /// <summary>
    /// Pair with <see cref="PageMarkerTemplate"/> — multiline-anchored
    /// page marker recognizer that captures the 1-based page number.
    /// </summary>
    public static readonly Regex PageMarkerRegex = new(
        @"^<<< PDF page (\d+) >>>\r?$",
        RegexOptions.Multiline | RegexOptions.Compiled);
}
