using QuaraLia.Core.Models;
using static QuaraLia.Core.Mesh.SmartSummarizer;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// MESH COMMANDER COMPLETION — pure logic extracted from ChatSessionViewModel's
/// HandleText/ThinkingDelta/ToolUseStarted/ToolResult/Completed + lazy creation logic.
///
/// Owns:
///   - List of ChatMessage matching the shape ChatSessionViewModel.Messages used.
///   - currentAssistantMessage + isFirstDelta (same semantics as VM).
///   - Tool extraction, thinking interleaving, completion summary extraction + trim.
///   - Running context summary state (moved here from VM's _runningContextSummary/_lastSummarizedMessageIndex).
///
/// Seed semantics: same as HeadlessSharedContextBuilder prior history reconstruction.
/// No HintRail, no VM, no IO. Fully headless.
/// </summary>
public class HeadlessChatHistoryAssembler
{
    /// <summary>
    /// Every read and write of the message list, the current message and the summary state takes
    /// this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<ChatMessage> _messages = new();
    private ChatMessage? _current;
    private bool _isFirstDelta;

    private bool _seededEntryMeta;
    private string? _seededTitle;
    private string? _seededProjectPath;
    private string? _seededRunningContextSummary;
    private int? _seededLastSummarizedIndex;
    private string? _seededShortDescription;
    private PendingControlRequest? _seededPendingControl;
    private long _seededLastAssignedSeq;

    /// <summary>
    /// Once any live update or clear sets this flag, the seeded summary and index are ignored for
    /// good, even when the live values are null or -1.
    /// </summary>
    private bool _liveSummarySet;
    private string? _liveRunningContextSummary;
    private int _liveLastSummarizedIndex = -1;

    public ChatMessage? CurrentMessage => _current;

    public IReadOnlyList<ChatMessage> Messages
    {
        // This returns a copy of the list, so callers can enumerate it safely. The message objects
        // in it are still the live ones.
        get { lock (_gate) return _messages.ToList(); }
    }

    /// <summary>
    /// Seed messages from a prior transcript, without entry metadata.
    /// </summary>
    public void Seed(IReadOnlyList<ChatMessage> priorMessages)
    {
        SeedCore(priorMessages, null);
    }

    public void SeedFromEntry(ChatHistoryEntry priorEntry)
    {
        if (priorEntry == null) return;
        SeedCore(priorEntry.Messages, priorEntry);
    }

    private void SeedCore(IReadOnlyList<ChatMessage>? priorMessages, ChatHistoryEntry? priorEntry)
    {
        var hasMessages = priorMessages != null && priorMessages.Count > 0;
        if (!hasMessages && priorEntry == null) return;

        lock (_gate)
        {
            // Seeding only takes effect on an empty assembler with no message streaming. Any later
            // seed call is ignored.
            if (_messages.Count > 0 || _current != null) return;
            if (hasMessages)
            {
                // CPA: assembler owns deep copies so later mutations (archive flags, appended
                // assistant messages) never reach back into the caller's entry.
                foreach (var m in priorMessages!) _messages.Add(CloneDetached(m));
            }
            // The seed keeps the highest sequence number seen in either the entry or its messages.
            // BuildEntry can then report it even if the message with that number is gone.
            _seededLastAssignedSeq = Math.Max(
                priorEntry?.LastAssignedSeq ?? 0L,
                priorMessages is { Count: > 0 } ? priorMessages.Max(m => m.Seq) : 0L);

            // Preserve entry metadata when seeding from an entry
            if (priorEntry != null)
            {
                _seededEntryMeta = true;
                _seededTitle = priorEntry.Title;
                _seededProjectPath = priorEntry.ProjectPath;
                _seededRunningContextSummary = priorEntry.RunningContextSummary;
                _seededLastSummarizedIndex = priorEntry.LastSummarizedIndex;
                _seededShortDescription = priorEntry.ShortDescription;
                _seededPendingControl = priorEntry.PendingControl;
            }
        }
    }

    /// <summary>
    /// Returns the running context summary, falling back to seeded value.
    /// </summary>
    public string? RunningContextSummary
    {
        get { lock (_gate) return CurrentSummaryLocked(); }
    }

    public int LastSummarizedIndex
    {
        get { lock (_gate) return CurrentLastIndexLocked(); }
    }

    /// <summary>
    /// PURE READER — the effective summary state: once the first live update happens, the
    /// seeded baseline must never shadow it. Called under _gate.
    /// </summary>
    private string? CurrentSummaryLocked() => _liveSummarySet
        ? _liveRunningContextSummary
        : (_seededEntryMeta ? _seededRunningContextSummary : null);

    /// <summary>
    /// With no live update and no seeded index, this returns -1, meaning nothing has been
    /// summarised yet.
    /// </summary>
    private int CurrentLastIndexLocked() => _liveSummarySet
        ? _liveLastSummarizedIndex
        : (_seededEntryMeta && _seededLastSummarizedIndex.HasValue ? _seededLastSummarizedIndex.Value : -1);

    /// <summary>
    /// Update running context summary state after successful compaction.
    /// Mirrors the VM's state updates after _compactedSinceLastSummary block.
    /// </summary>
    public bool UpdateRunningContextSummary(string? summary, int newLastSummarizedIndex)
    {
        lock (_gate)
        {
            // Never lower the covered index and reject an index beyond the coverable messages.
            var coverable = _messages.Count(m =>
                m.Role == MessageRole.User || m.Role == MessageRole.Assistant);
            // The index counts only User and Assistant messages, not positions in the full list.
            // With 6 coverable messages, valid values are 0 to 5.
            if (newLastSummarizedIndex < 0 || newLastSummarizedIndex >= coverable)
                return false;
            var currentIdx = CurrentLastIndexLocked();
            // The covered index may only move forward. With a current index of 3, the value 4 is
            // accepted and 3 is rejected. When the current index is -1, any in-range value is
            // accepted.
            if (currentIdx >= 0 && newLastSummarizedIndex <= currentIdx)
                return false;

            _liveRunningContextSummary = summary;
            _liveLastSummarizedIndex = newLastSummarizedIndex;
            _liveSummarySet = true;
            return true;
        }
    }

    /// <summary>
    /// Clear running context summary.
    /// </summary>
    public void ClearRunningContextSummary()
    {
        lock (_gate)
        {
            _liveRunningContextSummary = null;
            _liveLastSummarizedIndex = -1;
            // Setting the flag here keeps a seeded summary from coming back after a clear.
            _liveSummarySet = true;
        }
    }

    /// <summary>
    /// "I'm so confused" recovery: archive every restored message (the full
    /// transcript stays viewable behind the Restored separator) and start CLEAN —
    /// no running-context summary. The next live compaction pass summarises only
    /// what happens from now (_lastSummarizedMessageIndex = current count).
    /// </summary>
    public void ResetVisibleContext()
    {
        lock (_gate)
        {
            // System and SystemTrigger messages stay visible, and everything else is archived.
            foreach (var m in _messages)
                if (m.Role is not (MessageRole.System or MessageRole.SystemTrigger))
                    m.IsArchived = true;
            var coverable = _messages.Count(m =>
                m.Role == MessageRole.User || m.Role == MessageRole.Assistant);
            _liveRunningContextSummary = null;
            // Marks every existing coverable message as already covered, so the next summary
            // starts after them. With 5 coverable messages this sets 4; with none it stays -1.
            _liveLastSummarizedIndex = coverable - 1;
            _liveSummarySet = true;
        }
    }

    /// <summary>
    /// SMART-SUMMARIZER — the coverable (User/Assistant) messages as seam input,
    /// read atomically with the current summary/index snapshot. Snapshot-for-work,
    /// same contract as every other reader.
    /// </summary>
    public (IReadOnlyList<UaMessage> Coverable, string? Summary, int LastIndex) SnapshotSummarizationState()
    {
        lock (_gate)
        {
            // The list holds only the User and Assistant messages, so its positions line up with
            // LastIndex. A null Text becomes an empty string.
            return (_messages
                    .Where(m => m.Role == MessageRole.User || m.Role == MessageRole.Assistant)
                    .Select(m => new UaMessage(m.Role.ToString(), m.Text ?? ""))
                    .ToList(),
                CurrentSummaryLocked(), CurrentLastIndexLocked());
        }
    }

    /// <summary>
    /// Deep copies of all messages + summary state for the preamble builder/countdown,
    /// so no consumer can mutate the assembler's own messages.
    /// </summary>
    public (IReadOnlyList<ChatMessage> Messages, string? Summary, int LastIndex) SnapshotForPreamble()
    {
        lock (_gate)
        {
            return (_messages.Select(CloneDetached).ToList(), CurrentSummaryLocked(), CurrentLastIndexLocked());
        }
    }

    /// <summary>Deep copy of a message — used when seeding and snapshotting so the assembler's
    /// list never aliases a caller-owned list.</summary>
    private static ChatMessage CloneDetached(ChatMessage m)
    {
        var toolMap = new Dictionary<ToolUseInfo, ToolUseInfo>();
        // The memo makes a tool that appears in both ToolUses and OrderedContent map to one shared
        // clone. Without it, later output updates would reach only one of the two copies.
        ToolUseInfo CloneTool(ToolUseInfo t) => toolMap.TryGetValue(t, out var v) ? v
            : toolMap[t] = new ToolUseInfo
            {
                ToolName = t.ToolName, ToolUseId = t.ToolUseId, Input = t.Input,
                Output = t.Output, Summary = t.Summary, IsExpanded = t.IsExpanded,
            };
        // Clones are never marked streaming, so a snapshot or saved entry never shows a message as
        // still in progress.
        return new ChatMessage
        {
            Role = m.Role, Text = m.Text, Timestamp = m.Timestamp, Seq = m.Seq, IsStreaming = false,
            CompletionSummary = m.CompletionSummary, ThinkingText = m.ThinkingText,
            OriginalText = m.OriginalText, IsArchived = m.IsArchived, IsLiked = m.IsLiked,
            IsSyncTrimMarker = m.IsSyncTrimMarker, AuthorKind = m.AuthorKind, AuthorName = m.AuthorName,
            ToolUses = m.ToolUses.Select(CloneTool).ToList(),
            MediaRefs = m.MediaRefs?.Select(r => new MediaAttachmentRef
            {
                LocalPath = r.LocalPath, MediaId = r.MediaId, FileName = r.FileName, IsScreenshot = r.IsScreenshot,
            }).ToList(),
            ThinkingEvents = m.ThinkingEvents?.Select(e => new ThinkingEvent
            {
                Type = e.Type, CaseId = e.CaseId, Summary = e.Summary,
                Sources = e.Sources == null ? null : e.Sources.ToArray(),
                Variant = e.Variant, Timestamp = e.Timestamp,
            }).ToList(),
            OrderedContent = m.OrderedContent is { Count: > 0 }
                ? m.OrderedContent.Select(b => new AssistantContentBlock
                {
                    BlockType = b.BlockType, Text = b.Text, ThinkingText = b.ThinkingText,
                    ToolUse = b.ToolUse == null ? null : CloneTool(b.ToolUse),
                }).ToList()
                : null,
        };
    }

    // ========================= COMPLETION LOGIC (moved from ChatSessionViewModel) =========================

    public ChatMessage BeginAssistantMessage()
    {
        lock (_gate)
        {
            // Finalize previous message if still active (e.g. resume after completion).
            if (_current != null) _current.IsStreaming = false;

            _current = new ChatMessage
            {
                Role = MessageRole.Assistant,
                IsStreaming = true,
                OrderedContent = new(),
            };
            // The first text delta replaces Text instead of appending to it.
            _isFirstDelta = true;
            // The earlier assistant message stays in the list. Only _current moves to the new one.
            _messages.Add(_current);
            return _current;
        }
    }

    public void HandleTextBlockStart()
    {
        lock (_gate)
        {
            if (_current == null) return;

            var last = _current.OrderedContent!.Count > 0
                ? _current.OrderedContent[^1] : null;
            // This stops consecutive block starts with no text between them from stacking up empty
            // text blocks.
            if (last?.BlockType == AssistantBlockType.Text && string.IsNullOrEmpty(last.Text))
                return; // Don't create duplicate empty text blocks

            _current.OrderedContent.Add(AssistantContentBlock.CreateText(string.Empty));
        }
    }

    public void HandleTextDelta(string text)
    {
        lock (_gate)
        {
            if (_current == null) return;

            if (_isFirstDelta)
            {
                _isFirstDelta = false;
                _current.Text = text;
            }
            else
            {
                _current.Text += text;
            }

            var last = _current.OrderedContent!.Count > 0
                ? _current.OrderedContent[^1] : null;
            // Text following a thinking or tool block opens a new text block, so OrderedContent
            // keeps the order in which content arrived.
            if (last?.BlockType == AssistantBlockType.Text)
            {
                last.Text = (last.Text ?? string.Empty) + text;
            }
            else
            {
                _current.OrderedContent.Add(AssistantContentBlock.CreateText(text));
            }
        }
    }

    public void HandleThinkingDelta(string text)
    {
        lock (_gate)
        {
            if (_current == null) return;

            _current.ThinkingText = (_current.ThinkingText ?? string.Empty) + text;

            var last = _current.OrderedContent!.Count > 0
                ? _current.OrderedContent[^1] : null;
            if (last?.BlockType == AssistantBlockType.Thinking)
            {
                last.ThinkingText = (last.ThinkingText ?? string.Empty) + text;
            }
            else
            {
                _current.OrderedContent.Add(AssistantContentBlock.CreateThinking(text));
            }
        }
    }

    public void HandleToolUseStarted(string toolName, string toolUseId, string input)
    {
        lock (_gate)
        {
            if (_current == null) return;

            // A tool call counts as the first delta, so text after a tool is appended rather than
            // replacing earlier text.
            if (_isFirstDelta)
            {
                _isFirstDelta = false;
            }

            // A repeated start with the same non-empty id only refreshes Input and adds no second
            // tool or block. Calls with an empty id are never merged.
            var existing = _current.ToolUses.FirstOrDefault(t => t.ToolUseId == toolUseId && !string.IsNullOrEmpty(toolUseId));
            if (existing != null)
            {
                existing.Input = input;
                return;
            }

            var tool = new ToolUseInfo { ToolName = toolName, ToolUseId = toolUseId, Input = input };
            _current.ToolUses.Add(tool);
            _current.OrderedContent!.Add(AssistantContentBlock.CreateToolUse(tool));
        }
    }

    public void HandleToolResult(string toolName, string toolUseId, string content)
    {
        lock (_gate)
        {
            if (_current == null) return;

            // When no tool matches the id, the result goes to the most recent tool with the same
            // name. A result that matches neither is dropped.
            var tool = _current.ToolUses.FirstOrDefault(t => t.ToolUseId == toolUseId)
                    ?? _current.ToolUses.LastOrDefault(t => t.ToolName == toolName);
            if (tool != null) tool.Output = content;
        }
    }

    public void HandleCompleted()
    {
        lock (_gate)
        {
            if (_current != null)
            {
                _current.IsStreaming = false;
                // The summary is taken from the full Text first. Only when one is found is the
                // same tail cut from the last text block.
                ExtractCompletionSummary(_current);
                if (!string.IsNullOrEmpty(_current.CompletionSummary))
                {
                    // Trim last text block to match transcript formatting.
                    var lastTextBlock = _current.OrderedContent?
                        .LastOrDefault(b => b.BlockType == AssistantBlockType.Text);
                    if (lastTextBlock?.Text != null)
                        TrimSummaryFromBlock(lastTextBlock);
                }
            }
            // Any delta that arrives after completion is ignored until BeginAssistantMessage is
            // called again.
            _current = null;
        }
    }

    /// <summary>
    /// Discard the current streaming message (used by compaction overflow within a run).
    /// </summary>
    public void DiscardCurrentMessage()
    {
        lock (_gate)
        {
            if (_current == null) return;
            // The discarded message leaves the list entirely, unlike a completed one.
            _messages.Remove(_current);
            _current = null;
        }
    }

    public ChatMessage AddUserMessage(string text, IReadOnlyList<MediaAttachmentRef>? mediaRefs = null)
    {
        var msg = new ChatMessage
        {
            Role = MessageRole.User,
            Text = text,
            MediaRefs = mediaRefs != null && mediaRefs.Count > 0
                ? mediaRefs.Select(r => new MediaAttachmentRef
                {
                    LocalPath = r.LocalPath,
                    MediaId = r.MediaId,
                    FileName = r.FileName,
                    IsScreenshot = r.IsScreenshot,
                }).ToList()
                : null,
        };
        // The message is built outside the lock because it is not yet reachable by other callers.
        lock (_gate) _messages.Add(msg);
        return msg;
    }

    public ChatMessage AddSystemTriggerMessage(string text)
    {
        var msg = new ChatMessage { Role = MessageRole.SystemTrigger, Text = text };
        lock (_gate) _messages.Add(msg);
        return msg;
    }

    /// <summary>
    /// Build persisted ChatHistoryEntry from current messages + metadata — now uses seeded Title/ProjectPath when present.
    /// A team session's role is recorded as the entry's TeamRole.
    /// </summary>
    public ChatHistoryEntry BuildEntry(string canonicalChatId, string projectPath, string? teamRole)
    {
        lock (_gate)
        {
            string title;
            // An empty seeded title falls through to a title derived from the first user message.
            if (_seededEntryMeta && !string.IsNullOrEmpty(_seededTitle))
            {
                title = _seededTitle!;
            }
            else
            {
                var firstUser = _messages.FirstOrDefault(m => m.Role == MessageRole.User);
                // The cut is made at 80 characters and "..." is added after it, so a long first
                // message yields a title of at most 83 characters.
                title = firstUser != null
                    ? (firstUser.Text.Length > 80 ? SafeTruncate(firstUser.Text, 80) + "..." : firstUser.Text)
                    : "Untitled";
            }

            return new ChatHistoryEntry
            {
                Id = canonicalChatId,
                Title = title,
                ProjectPath = _seededEntryMeta ? _seededProjectPath ?? projectPath : projectPath,
                TeamRole = teamRole,
                CreatedAt = _messages.Count > 0 ? _messages[0].Timestamp : default,
                RunningContextSummary = CurrentSummaryLocked(),
                LastSummarizedIndex = CurrentLastIndexLocked(),
                ShortDescription = _seededEntryMeta ? _seededShortDescription : null,
                PendingControl = _seededEntryMeta ? _seededPendingControl : null,
                LastAssignedSeq = Math.Max(_seededLastAssignedSeq,
                    _messages.Count > 0 ? _messages.Max(m => m.Seq) : 0L),
                // CPA: detached copies — the persistence snapshot must not alias live
                // assistant messages; serializing them now makes it byte-stable anyway.
                Messages = _messages.Select(CloneDetached).ToList(),
            };
        }
    }

    // ---------------- Private helpers (copied from VM) ----------------

    private static readonly string[] CompletionMarkers = new[]
    {
        "готово", "done", "terminé", "fertig", "listo", "pronto", "выводы", "результат",
        "completed", "finished", "完了", "完成",
    };

    internal static void ExtractCompletionSummary(ChatMessage m)
    {
        if (m.Role != MessageRole.Assistant || string.IsNullOrEmpty(m.Text))
            return;

        var lines = m.Text.Split('\n');
        int dividerIdx = -1;
        // The search runs backwards, so the last line made only of three or more dashes is the
        // divider.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var trimmed = lines[i].TrimEnd('\r').Trim();
            if (trimmed.Length >= 3 && trimmed.All(c => c == '-'))
            {
                dividerIdx = i;
                break;
            }
        }

        // A divider on the final line has no summary after it, so nothing is extracted.
        if (dividerIdx < 0 || dividerIdx >= lines.Length - 1)
            return;

        var blockLines = lines.Skip(dividerIdx + 1).ToArray();
        var block = string.Join("\n", blockLines).Trim();
        // Blocks shorter than 5 or longer than 3000 characters are not treated as a summary.
        if (block.Length < 5 || block.Length > 3000)
            return;

        var lowerSummary = block.ToLowerInvariant();
        // The match is a case-insensitive substring test, so "Done." or "FINISHED" both count.
        if (!CompletionMarkers.Any(marker => lowerSummary.Contains(marker)))
            return;

        m.CompletionSummary = block;

        var remaining = string.Join("\n", lines.Take(dividerIdx)).TrimEnd();
        // Text keeps only what comes before the divider, with trailing whitespace removed. It may
        // end up empty.
        m.Text = !string.IsNullOrEmpty(remaining) ? remaining : string.Empty;
    }

    private static void TrimSummaryFromBlock(AssistantContentBlock block)
    {
        var text = block.Text;
        if (string.IsNullOrEmpty(text))
            return;

        var lines = text.Split('\n');
        int dividerIdx = -1;
        // The loop does not stop early, so it also ends on the last divider, which matches the one
        // used in ExtractCompletionSummary.
        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimEnd('\r').Trim();
            if (trimmed.Length >= 3 && trimmed.All(c => c == '-'))
                dividerIdx = i;
        }
        if (dividerIdx >= 0)
        {
            var remaining = string.Join("\n", lines.Take(dividerIdx)).TrimEnd();
            block.Text = !string.IsNullOrEmpty(remaining) ? remaining : string.Empty;
        }
    }

    private static string SafeTruncate(string s, int maxChars)
    {
        if (s.Length <= maxChars) return s;
        int cutLen = maxChars;
        // Shortening the cut by one avoids splitting a surrogate pair. If index 79 is a high
        // surrogate, only 79 characters are kept.
        if (char.IsHighSurrogate(s[cutLen - 1])) cutLen--;
        return s.Substring(0, cutLen);
    }
}
