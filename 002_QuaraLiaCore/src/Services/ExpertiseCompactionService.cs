using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>Outcome of an <see cref="ExpertiseCompactionService.CompactToNewChatAsync"/> call — never thrown for
/// content-level failures (unparseable output, size caps) so the caller can surface a clear message.
///
/// Chunked compaction PARTIAL outcome: when the transcript exceeded the per-call <c>ChunkCharBudget</c> and was
/// compacted in more than one model call, the digest built from the successful chunks is still saved and the chat is
/// still created — but some chunks failed, so the result is flagged <see cref="IsPartial"/>
/// (<see cref="ChunksParsed"/> &lt; <see cref="ChunksTotal"/>). A failed result has both zeroed and is not partial.</summary>
public readonly record struct ExpertiseCompactionResult(bool Success, string? NewChatId, int ItemCount, int DocumentCount, string? FailureReason,
    int ChunksParsed = 0, int ChunksTotal = 0)
{
    /// <summary>True when at least one transcript chunk failed — the resulting digest covers only part of the
    /// conversation. False when every chunk parsed and for a failed (non-<see cref="Success"/>) result.</summary>
    public bool IsPartial => ChunksParsed < ChunksTotal;

    /// <summary>
    /// Failed leaves both chunk counts at zero, so IsPartial is false for it.
    /// </summary>
    public static ExpertiseCompactionResult Failed(string reason) => new(false, null, 0, 0, reason);
    /// <summary>
    /// The chunk counts default to zero, so a caller that omits them never reports a partial
    /// result.
    /// </summary>
    public static ExpertiseCompactionResult Ok(string newChatId, int items, int docs, int chunksParsed = 0, int chunksTotal = 0)
        => new(true, newChatId, items, docs, null, chunksParsed, chunksTotal);
}

/// <summary>
/// Distils a chat transcript into an <see cref="ExpertiseDigest"/> and materializes it as a NEW,
/// independently-importable chat.
///
/// The service is constructed with a <c>modelOneShot</c> delegate that issues a single model completion with no
/// tools. The transcript flattener is a local method here.
///
/// Flow: FLATTEN → SUMMARIZE (<c>modelOneShot</c>, one call per chunk) → PARSE (an unparseable or failing chunk is
/// skipped) → MAP onto a <see cref="ChatExportEnvelope"/> → IMPORT via <see cref="ChatImportService"/> → PERSIST the
/// digest sidecar, rolling the import back if that fails.
/// </summary>
public sealed class ExpertiseCompactionService
{
    /// <summary>Per-call soft budget (chars) over the flattened transcript — above this the transcript is split into
    /// chunks, each summarized as a partial digest and then merged.</summary>
    private const int ChunkCharBudget = 48_000;

    // The model summarizes WITHOUT tools, so it places full content into documents and references them by name
    // from items.
    private const string SystemPrompt =
        """
        You distil a chat transcript into its lasting VALUE as STRICT JSON — nothing else.

        Return ONLY a single JSON object of this exact shape (no prose, no markdown fence):
        {
          "title": string,
          "summary": string,
          "items": [ { "kind": string, "subject": string, "body": string, "evidence": string|null, "documentNames": [string] } ],
          "documents": [ { "fileName": string, "text": string } ]
        }

        "kind" MUST be one of exactly: answer, hypothesisConfirmed, hypothesisRefuted, constraint, decision, openQuestion.

        Rules:
        - NO dialogue. NO turn-by-turn quoting. Capture conclusions, not the conversation.
        - REFUTED hypotheses MUST be kept as hypothesisRefuted items — a disproven idea is VALUE, not noise.
        - Put long-form detail (derivations, tables, full snippets) into `documents`, and reference them from an
          item's `documentNames`. Keep item bodies concise.
        - Emit ONLY well-formed JSON. Do not wrap it in a code fence.
        """;

    // Cap on the item part of the rendered navigator copy.
    internal const int MaxContextItemsChars = 32_000;

    private readonly ChatExportService _export;
    private readonly ChatImportService _import;
    private readonly ExpertiseDigestService _digestStore;
    private readonly Func<string, string, CancellationToken, Task<string>> _modelOneShot;

    /// <summary>
    /// <paramref name="modelOneShot"/> runs one tool-free model completion: <c>(userPrompt, systemPrompt, ct) → rawText</c>.
    /// The service calls it once per transcript chunk.
    /// </summary>
    public ExpertiseCompactionService(
        ChatExportService export,
        ChatImportService import,
        ExpertiseDigestService digestStore,
        Func<string, string, CancellationToken, Task<string>> modelOneShot)
    {
        _export = export ?? throw new ArgumentNullException(nameof(export));
        _import = import ?? throw new ArgumentNullException(nameof(import));
        _digestStore = digestStore ?? throw new ArgumentNullException(nameof(digestStore));
        _modelOneShot = modelOneShot ?? throw new ArgumentNullException(nameof(modelOneShot));
    }

    // ── Entry point ──────────────────────────────────────────────────

    /// <summary>
    /// Compacts <paramref name="sourceChatId"/> into a brand-new, independently-importable expertise chat and returns
    /// its id. The source chat is NEVER modified. If the digest cannot be saved, the import is rolled back.
    /// </summary>
    public async Task<ExpertiseCompactionResult> CompactToNewChatAsync(string sourceChatId, CancellationToken ct)
    {
        // 1) FLATTEN — user + assistant text only; tool calls/results/attachments dropped.
        var envelope = _export.ExportEnvelope(sourceChatId);
        // An empty or all-tool transcript yields no blocks and no chunks. The loop then never
        // runs, and the generic "no parseable digest" failure is returned.
        var blocks = FlattenTranscript(envelope);
        var chunks = ChunkBlocks(blocks);

        // 2) SUMMARIZE + PARSE, one model call per chunk (a single chunk in the common case). A chunk whose model call
        //    THROWS or whose reply does not parse is SKIPPED — the digest is then partial.
        var parsed = new List<ExpertiseDigest>(chunks.Count);
        string? lastCallError = null;
        for (var i = 0; i < chunks.Count; i++)
        {
            // OperationCanceledException is excluded from the catch below, so cancellation
            // propagates instead of being counted as a skipped chunk.
            ct.ThrowIfCancellationRequested();
            var userPrompt = BuildUserPrompt(chunks[i], i, chunks.Count);
            string first;
            try
            {
                first = await _modelOneShot(userPrompt, SystemPrompt, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastCallError = $"{ex.GetType().Name}: {ex.Message}";
                CoreDiagnostics.Log("CHAT_COMPACT", $"Model call for chunk {i + 1}/{chunks.Count} of '{sourceChatId}' failed, skipping it: {lastCallError}");
                continue;
            }
            // A parse failure does not set lastCallError, so only thrown model-call errors reach
            // the failure message.
            if (!TryParseDigest(first, out var digest) || digest is null)
            {
                // Skip this chunk and keep going; the surviving chunks still build a partial digest.
                continue;
            }
            parsed.Add(digest);
        }
        if (parsed.Count == 0)
        {
            // Surface the last model-call error, if any, so the user sees the real cause.
            var detail = lastCallError is null
                ? "The model produced no parseable digest for any transcript chunk."
                : $"The model produced no parseable digest for any transcript chunk (last model call error: {lastCallError}).";
            return ExpertiseCompactionResult.Failed(detail);
        }

        var digestMerged = MergeDigests(parsed);
        // Every chunk can parse and still contribute nothing, so emptiness is checked after the
        // merge.
        if (digestMerged.Items.Count == 0 && digestMerged.Documents.Count == 0)
            return ExpertiseCompactionResult.Failed("The merged digest contained no items and no documents.");

        // Per-document and total size caps, checked before any chat is imported.
        const long MaxTotalBytes = 2_097_152L; // 2 MB summed over all digest document text
        // Caps are in UTF-8 bytes, not chars. For example, 100,000 three-byte characters give
        // 300,000 bytes, which fails the 262,144 cap.
        const long MaxFileBytes  = 262_144L;   // 256 KB per document
        long totalBytes = 0;
        foreach (var doc in digestMerged.Documents)
        {
            // All caps are checked before import, so a size failure leaves no chat to roll back.
            var sz = Encoding.UTF8.GetByteCount(doc.Text ?? "");
            if (sz > MaxFileBytes)
                return ExpertiseCompactionResult.Failed($"Digest document '{doc.FileName}' text is {sz} bytes, exceeding the per-document cap of {MaxFileBytes} bytes.");
            totalBytes += sz;
        }
        if (totalBytes > MaxTotalBytes)
            return ExpertiseCompactionResult.Failed($"Digest total document text is {totalBytes} bytes, exceeding the envelope cap of {MaxTotalBytes} bytes.");

        // 3) MAP the merged digest onto an envelope with no messages.
        var compact = new ChatExportEnvelope
        {
            Version = 2,
            Title = string.IsNullOrWhiteSpace(envelope.Title) ? "(untitled chat) (expertise)" : envelope.Title + " (expertise)",
            ProjectPath = envelope.ProjectPath,
            CreatedAt = envelope.CreatedAt,
            UpdatedAt = envelope.UpdatedAt,
            RunningContextSummary = RenderDigestForContext(digestMerged),
            LastSummarizedIndex = -2,
            ShortDescription = envelope.ShortDescription,
            LastAssignedSeq = 0,                                            // no messages
            TeamRole = envelope.TeamRole,
            IsGeneral = envelope.IsGeneral,
            UnreadSystemCount = 0,
            Messages = new List<ChatMessage>(),
            Attachments = new List<ExportedAttachment>(),
            Digest = null,
        };

        // 4) IMPORT through the import service (owns id allocation and rollback).
        ct.ThrowIfCancellationRequested();
        var imported = _import.ImportEnvelope(compact);
        var newChatId = imported.NewId;

        // 5) PERSIST the digest sidecar keyed on the NEW chat id, with the source provenance stamped.
        digestMerged.SourceChatId = sourceChatId;
        digestMerged.Visibility = DigestVisibility.OwnerOnly;
        digestMerged.CreatedUtc = DateTime.UtcNow;
        try
        {
            _digestStore.Save(newChatId, digestMerged);
        }
        catch (Exception ex)
        {
            // The chat exists but its digest sidecar did not persist — roll the import back so no half-finished chat
            // is left behind.
            CoreDiagnostics.Log("CHAT_COMPACT", $"Digest save for '{newChatId}' failed, rolling the new chat back: {ex.GetType().Name}: {ex.Message}");
            // Rollback happens only when saving the sidecar fails. The source chat was never
            // touched.
            _import.RollbackImport(newChatId);
            return ExpertiseCompactionResult.Failed("Saving the digest failed: " + ex.Message);
        }

        // Passing parsed.Count and chunks.Count makes IsPartial true whenever any chunk was
        // skipped.
        return ExpertiseCompactionResult.Ok(newChatId, digestMerged.Items.Count, digestMerged.Documents.Count, parsed.Count, chunks.Count);
    }

    // ── Flatten ──────────────────────────────────────────────────────

    /// <summary>Flattens an envelope to labeled user/assistant text blocks: user + assistant text only, tool calls /
    /// tool results / attachments dropped.</summary>
    private static List<string> FlattenTranscript(ChatExportEnvelope envelope)
    {
        var blocks = new List<string>();
        foreach (var msg in envelope.Messages)
        {
            if (msg is null) continue;
            // Only user and assistant text is kept. Messages with any other role are dropped.
            if (msg.Role != MessageRole.User && msg.Role != MessageRole.Assistant) continue; // tool/system dropped
            if (string.IsNullOrWhiteSpace(msg.Text)) continue;
            var label = msg.Role == MessageRole.User ? "User" : "Assistant";
            blocks.Add($"{label}:\n{msg.Text.Trim()}");
        }
        return blocks;
    }

    /// <summary>Packs blocks into ≤<see cref="ChunkCharBudget"/> chunks (no partial blocks), preserving order.</summary>
    private static List<string> ChunkBlocks(List<string> blocks)
    {
        var chunks = new List<string>();
        if (blocks.Count == 0) return chunks;
        var current = new StringBuilder();
        foreach (var block in blocks)
        {
            // The 2 counts the "\n\n" joiner. For example, 47,000 + 1,500 + 2 = 48,502 exceeds
            // 48,000, so the current chunk is flushed. Blocks are never split, so a single block
            // over budget becomes its own oversized chunk.
            if (current.Length > 0 && current.Length + block.Length + 2 > ChunkCharBudget)
            {
                chunks.Add(current.ToString());
                current.Clear();
            }
            if (current.Length > 0) current.Append("\n\n");
            current.Append(block);
        }
        if (current.Length > 0) chunks.Add(current.ToString());
        return chunks;
    }

    /// <summary>
    /// The per-chunk user prompt. A single-chunk transcript gets the full-distillation wording; when a transcript
    /// exceeds <see cref="ChunkCharBudget"/> each slice requests a partial digest of JUST its segment.
    /// </summary>
    private static string BuildUserPrompt(string chunk, int index, int total)
    {
        // With one chunk the model is asked for a full distillation. Partial wording is used only
        // when there are several chunks.
        if (total <= 1)
            return "Distil the following chat transcript into the digest JSON described in the system prompt.\n\n--- TRANSCRIPT ---\n" + chunk;

        return $"This is a PARTIAL pass over segment {index + 1} of {total} of a longer chat transcript. Distil ONLY "
             + "the value present in THIS segment into the digest JSON described in the system prompt; another pass covers the other segments.\n\n"
             + $"--- TRANSCRIPT SEGMENT {index + 1}/{total} ---\n" + chunk;
    }

    // ── Parse ────────────────────────────────────────────────────────

    /// <summary>
    /// Extracts and deserializes the digest JSON from the model's raw reply, tolerating prose or a markdown fence
    /// around the outermost JSON object. Returns false on any parse problem.
    /// </summary>
    private static bool TryParseDigest(string? raw, out ExpertiseDigest? parsed)
    {
        parsed = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Slice to the outermost JSON object — strips fences / prose around it without a brittle fence regex.
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        if (start < 0 || end <= start) return false;
        var json = raw.Substring(start, end - start + 1);

        try
        {
            parsed = JsonSerializer.Deserialize<ExpertiseDigest>(json, ExpertiseDigestJsonContext.Default.ExpertiseDigest);
            // A JSON "null" root deserializes to null — treat it as a parse failure.
            return parsed is not null;
        }
        catch (JsonException)
        {
            parsed = null;
            return false;
        }
    }

    // ── Merge (partial digests from chunks) ───────────────────────────

    /// <summary>Merges per-chunk partial digests into one: union items (dedup by kind+subject), concatenate documents
    /// (rename a same-name-different-content collision via <see cref="UniqueDocumentName"/>, dedup identical ones),
    /// keep the first title + summary.</summary>
    private static ExpertiseDigest MergeDigests(IReadOnlyList<ExpertiseDigest> digests)
    {
        var merged = new ExpertiseDigest();
        // The item key is kind plus trimmed, lowercased subject. The first occurrence wins, and
        // later duplicates are dropped together with their document refs.
        var seenItems = new HashSet<(DigestItemKind kind, string subject)>();
        // Documents already merged, by name → text, used to detect identical duplicates and name collisions.
        var existingDocs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var seg = 0; seg < digests.Count; seg++)
        {
            var d = digests[seg];
            if (string.IsNullOrEmpty(merged.Title) && !string.IsNullOrWhiteSpace(d.Title)) merged.Title = d.Title;
            if (string.IsNullOrEmpty(merged.Summary) && !string.IsNullOrWhiteSpace(d.Summary)) merged.Summary = d.Summary;

            // Items reference the ORIGINAL chunk-local document names — track the rename per document so
            // item.DocumentNames are rewritten to whatever name the merge actually settled on.
            var renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var docs = d.Documents ?? new List<DigestDocument>();
            for (var j = 0; j < docs.Count; j++)
            {
                var doc = docs[j];
                if (doc is null) continue;
                var origName = (doc.FileName ?? "").Trim();
                var text = doc.Text ?? "";
                // Unnamed documents get positional names. For example, the third document of the
                // second chunk becomes doc-2-3.md. They get no rename entry, so no item can
                // reference them.
                var candidate = origName.Length == 0 ? $"doc-{seg + 1}-{j + 1}.md" : origName;

                if (existingDocs.TryGetValue(candidate, out var priorText))
                {
                    if (string.Equals(priorText, text, StringComparison.Ordinal))
                    {
                        // Identical name + content — dedup (skip the duplicate); still rename-map the original name.
                        if (origName.Length > 0) renames.TryAdd(origName, candidate);
                        continue;
                    }
                    // For example, if "notes.md" is already taken with different text, this yields
                    // "notes-2.md", then "notes-3.md" on the next clash.
                    candidate = UniqueDocumentName(candidate, existingDocs); // different content → distinct name
                }
                existingDocs[candidate] = text;
                merged.Documents.Add(new DigestDocument { FileName = candidate, Text = text });
                if (origName.Length > 0) renames.TryAdd(origName, candidate);
            }

            foreach (var item in d.Items ?? new List<DigestItem>())
            {
                if (item is null) continue;
                // Items from the parsed digests are modified in place and reused in the merged
                // digest.
                var key = (item.Kind, (item.Subject ?? "").Trim().ToLowerInvariant());
                if (!seenItems.Add(key)) continue;
                // Rewrite the item's document-name refs to the post-merge names.
                item.DocumentNames = (item.DocumentNames ?? new List<string>())
                    .Where(n => n is not null)
                    .Select(n => renames.TryGetValue(n.Trim(), out var renamed) ? renamed : n)
                    .ToList();
                merged.Items.Add(item);
            }
        }

        return merged;
    }

    /// <summary>Appends <c>-2</c>, <c>-3</c>… before the extension until the name is not already taken in the
    /// merge.</summary>
    private static string UniqueDocumentName(string name, Dictionary<string, string> taken)
    {
        var ext = Path.GetExtension(name);
        // A name without an extension gets the suffix at the end: "notes" becomes "notes-2".
        var @base = name[..^ext.Length];
        // The loop ends because the taken set is finite.
        for (var n = 2; ; n++)
        {
            var candidate = $"{@base}-{n}{ext}";
            if (!taken.ContainsKey(candidate)) return candidate;
        }
    }

    // ── Render (navigator) ───────────────────────────────────────────

    /// <summary>
    /// Renders the bounded navigator copy stored in the import envelope's <c>RunningContextSummary</c>: title/summary +
    /// the items grouped by kind, then the document names. The item part is capped at
    /// <see cref="MaxContextItemsChars"/>; the full digest lives in the sidecar.
    /// </summary>
    private static string RenderDigestForContext(ExpertiseDigest digest)
    {
        var sb = new StringBuilder();
        sb.Append("# Expertise digest");
        if (!string.IsNullOrWhiteSpace(digest.Title)) sb.Append(": ").Append(digest.Title.Trim());
        sb.Append('\n');
        if (!string.IsNullOrWhiteSpace(digest.Summary)) sb.Append('\n').Append(digest.Summary.Trim()).Append('\n');

        // GroupBy keeps kinds in order of first appearance, and items within a kind keep their
        // merged order.
        foreach (var grp in digest.Items.GroupBy(i => i.Kind))
        {
            sb.Append('\n').Append("## ").Append(grp.Key).Append('\n');
            foreach (var item in grp)
            {
                var subject = string.IsNullOrWhiteSpace(item.Subject) ? "(untitled)" : item.Subject.Trim();
                sb.Append("- ").Append(subject);
                if (!string.IsNullOrWhiteSpace(item.Body)) sb.Append(": ").Append(item.Body.Trim());
                sb.Append('\n');
            }
        }

        // Bounded-copy cap: cut on a line boundary where possible.
        if (sb.Length > MaxContextItemsChars)
        {
            // The cap covers everything built so far, including the title and summary. For
            // example, if the last newline before 32,000 is at 31,950, the length becomes 31,951.
            // With no newline the text is hard-cut, and the notice then goes past the cap.
            var cut = sb.ToString(0, MaxContextItemsChars).LastIndexOf('\n');
            sb.Length = cut > 0 ? cut + 1 : MaxContextItemsChars;
            sb.Append("\n(… digest truncated here — the full digest is kept in this chat's expertise panel)\n");
        }

        // The document list is appended after the cap, so it is never truncated.
        if (digest.Documents.Count > 0)
        {
            sb.Append('\n').Append("## Documents\n");
            foreach (var doc in digest.Documents)
                sb.Append("- ").Append(string.IsNullOrWhiteSpace(doc.FileName) ? "(unnamed)" : doc.FileName).Append('\n');
        }

        return sb.ToString();
    }
}
