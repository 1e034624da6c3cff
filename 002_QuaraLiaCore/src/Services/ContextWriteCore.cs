/*
 * Applies the write-side context commands to a session: UpdateSummary stores a new running summary
 * up to a uaIndex boundary, and Archive sets or clears the archived flag on chosen messages. Each
 * throwing check runs before the session is touched, so an ArgumentException leaves the session
 * unchanged. UpdateSummary always saves the chat history. Archive saves it, marks the context
 * digest dirty and restarts the CLI, but only when at least one message changed. Archive resolves
 * uaIndex entries with ContextReadCore.ResolveFullIndex, so it follows the same indexing rules as
 * Read.
 */
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure handlers for context.* write-side domains (updateSummary, archive).
/// Pure logic — no I/O or UI dependencies. Delegates all mutations via IContextWriteSession.
/// </summary>
public static class ContextWriteCore
{
    /// <summary>
    /// Caps the parsed entries or integer indices; going past the cap throws before anything is
    /// archived.
    /// </summary>
    private const int MaxContextEntries = 50;

    public static object UpdateSummary(IContextWriteSession session, JsonElement p)
    {
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null)
            throw new ArgumentException("params required: {\"summary\": \"...\", \"lastSummarizedIndex\": N}");

        // A summary that is absent or not a JSON string throws. The 10000-char limit is the same
        // figure GetState uses for summaryUsagePercent.
        var summary = GetString(p, "summary") ?? throw new ArgumentException("summary (string) is required");
        if (summary.Length > 10000)
            throw new ArgumentException("summary exceeds 10,000 chars limit");

        // lastSummarizedIndex is a uaIndex, counted over User and Assistant messages only,
        // archived ones included.
        if (!p.TryGetProperty("lastSummarizedIndex", out var idxElem) || !idxElem.TryGetInt32(out var lastIdx))
            throw new ArgumentException("lastSummarizedIndex (integer) is required");

        var messages = session.ContextMessages;
        var uaTotal = messages.Count(m => m.Role == MessageRole.User || m.Role == MessageRole.Assistant);

        if (uaTotal == 0) throw new ArgumentException("no messages to summarize");
        // Example: with 8 UA messages, the valid range is 0..7.
        if (lastIdx < 0 || lastIdx >= uaTotal)
            throw new ArgumentException($"lastSummarizedIndex {lastIdx} out of range (0..{uaTotal - 1})");

        int currentSummarized = session.LastSummarizedIndex;
        // Once a summary exists, the boundary must move strictly forward: with a current value of
        // 4, both 4 and 3 throw and 5 is accepted. A negative current value means there is no
        // summary yet, so any in-range index is allowed.
        if (currentSummarized >= 0 && lastIdx <= currentSummarized)
            throw new ArgumentException($"lastSummarizedIndex {lastIdx} must be greater than current {currentSummarized}; cannot go backward or repeat");

        // DIAG: log the actual message at the boundary to verify UA index mapping
        var uaList = messages.Where(m => m.Role == MessageRole.User || m.Role == MessageRole.Assistant).ToList();
        if (lastIdx < uaList.Count)
        {
            var boundary = uaList[lastIdx];
            CoreDiagnostics.Log("Summarization", $"updateSummary: UA[{lastIdx}] role={boundary.Role}, len={boundary.Text?.Length ?? 0}");
        }

        // The summary is stored before saving, so the saved history carries the new boundary.
        session.UpdateRunningContextSummary(summary, lastIdx);
        session.SaveChatHistory();

        // Example: 10 UA messages and lastIdx 7 give unsummarizedCount 2; previousSummarizedIndex
        // echoes the value from before this call.
        return new
        {
            status = true,
            reloaded = true,
            previousSummarizedIndex = currentSummarized,
            lastSummarizedIndex = lastIdx,
            totalMessages = uaTotal,
            unsummarizedCount = uaTotal - lastIdx - 1
        };
    }

    public static object Archive(IContextWriteSession session, JsonElement p)
    {
        // The 'entries' form adds optional role and textPrefix guards for each item; the 'indices'
        // form takes bare full indices.
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null)
            throw new ArgumentException("params required: {\"entries\": [{\"index\":5,\"role\":\"user\",\"textPrefix\":\"...\"}]} or {\"indices\": [5,6,7]}");

        // Read force:true to bypass running-summary guard.
        bool force = p.TryGetProperty("force", out var forceElem) && forceElem.ValueKind == JsonValueKind.True;

        // Read restore:true to restore archived messages instead of archiving.
        bool restore = p.TryGetProperty("restore", out var restoreElem) && restoreElem.ValueKind == JsonValueKind.True;

        // Guard: refuse to archive while running summary is active (would reset it) — unless force:true.
        if (!force && !restore && !string.IsNullOrEmpty(session.RunningContextSummary))
            throw new ArgumentException("Running summary is active. Calling context.archive will RESET it and trigger a CLI restart. Use context.updateSummary for incremental summarization instead. Pass force:true to proceed and reset the running summary.");

        // Each entry holds either a cloned JSON item, resolved later by ResolveFullIndex, or a
        // full index taken directly from 'indices'.
        var entries = new List<(JsonElement? item, int? fullIndex, string? role, string? textPrefix)>();
        // Non-integer 'indices' items are skipped rather than treated as fatal, and their reasons
        // come first in skippedReasons.
        var skippedParse = new List<string>();

        // 'entries' takes precedence; 'indices' is read only when 'entries' is missing or is not
        // an array.
        if (p.TryGetProperty("entries", out var entriesElem)
            && entriesElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in entriesElem.EnumerateArray())
            {
                if (entries.Count >= MaxContextEntries)
                    throw new ArgumentException($"Too many entries (max {MaxContextEntries})");

                // Only the presence of a property is checked here; a non-integer value is caught
                // during resolution and reported as a skip.
                if (!item.TryGetProperty("index", out _) && !item.TryGetProperty("uaIndex", out _))
                    throw new ArgumentException("Each entry must have an integer 'index' or 'uaIndex'");

                // A guard that is present but not a string makes the whole call throw.
                var role = ReadGuardString(item, "role");
                var textPrefix = ReadGuardString(item, "textPrefix");
                // Clone gives the element its own backing data, so it remains valid after the
                // parsing loop.
                entries.Add((item.Clone(), null, role, textPrefix));
            }
        }
        else if (p.TryGetProperty("indices", out var indicesElem)
                 && indicesElem.ValueKind == JsonValueKind.Array)
        {
            foreach (var idxItem in indicesElem.EnumerateArray())
            {
                // Only integer items count toward the cap; non-integer items do not.
                if (entries.Count >= MaxContextEntries)
                    throw new ArgumentException($"Too many indices (max {MaxContextEntries})");

                // The reported position matches the array position, e.g. [5, "x", 7] records
                // indices[1].
                if (idxItem.TryGetInt32(out var idx))
                    entries.Add((null, idx, null, null));
                else
                    skippedParse.Add($"indices[{entries.Count + skippedParse.Count}]: not an integer (kind={idxItem.ValueKind})");
            }
        }
        else
        {
            throw new ArgumentException("entries or indices array is required");
        }

        var messages = session.ContextMessages;
        // With no message list, nothing is archived and only parse failures are reported.
        if (messages == null)
            return new { archivedCount = 0, skippedCount = skippedParse.Count, skippedReasons = skippedParse.ToArray() };

        int archivedCount = 0;
        int skippedCount = skippedParse.Count;
        var skippedReasons = new List<string>(skippedParse);

        foreach (var (item, fullIndex, role, textPrefix) in entries)
        {
            int idx;
            // 'indices' values are already full indices; 'entries' items may use uaIndex, which is
            // converted against the current list.
            if (fullIndex.HasValue)
            {
                idx = fullIndex.Value;
            }
            else
            {
                try { idx = ContextReadCore.ResolveFullIndex(item!.Value, messages); }
                catch (ArgumentException ex)
                {
                    skippedCount++;
                    skippedReasons.Add(ex.Message);
                    continue;
                }
            }

            // Both direct and resolved indices are range-checked here before the list is indexed.
            if (idx < 0 || idx >= messages.Count)
            {
                skippedCount++;
                skippedReasons.Add($"index {idx}: out of range (count={messages.Count})");
                continue;
            }

            var msg = messages[idx];

            // Guard: reject system messages — archiving them would cascade-outdate everything downstream
            if (msg.Role is MessageRole.System or MessageRole.Tool)
            {
                // System and Tool messages are both refused, and both are reported as "system
                // message".
                skippedCount++;
                skippedReasons.Add($"index {idx}: system message");
                continue;
            }

            // Guard: role must match if specified
            if (role != null && !msg.Role.ToString().Equals(role, StringComparison.OrdinalIgnoreCase))
            {
                // Role is matched against the enum name ignoring case, so 'user' matches User.
                skippedCount++;
                skippedReasons.Add($"index {idx}: role mismatch, expected '{role}' got '{msg.Role}'");
                continue;
            }

            // Guard: textPrefix must match if specified
            if (textPrefix != null)
            {
                // The prefix is compared ordinally and case-sensitively; a message with null text
                // never matches.
                if (!(msg.Text?.StartsWith(textPrefix, StringComparison.Ordinal) ?? false))
                {
                    skippedCount++;
                    skippedReasons.Add($"index {idx}: textPrefix mismatch");
                    continue;
                }
            }

            // With restore true the flag is cleared instead, and archivedCount then counts
            // restored messages.
            session.SetArchived(idx, !restore);

            archivedCount++;
        }

        // These side effects run once per call and only when a message changed: the digest is
        // marked dirty and the history saved before the CLI restarts.
        if (archivedCount > 0)
        {
            session.MarkContextDigestDirty();
            session.SaveChatHistory();
            session.RestartCliAfterArchive();
        }

        return new
        {
            archivedCount,
            skippedCount,
            skippedReasons = skippedReasons.ToArray()
        };
    }

    /// <summary>
    /// Reads a string guard from an entry item.
    /// Returns null when the property is absent or JSON null.
    /// Throws if the property exists but is not a string (e.g. number, bool).
    /// </summary>
    private static string? ReadGuardString(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var e)) return null;
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Null => null,
            _ => throw new ArgumentException($"Entry '{name}' must be a string (got {e.ValueKind})")
        };
    }

    /// <summary>Minimal string helper — duplicated from ContextReadCore to avoid cross-core coupling.</summary>
    private static string? GetString(JsonElement p, string name)
    {
        // A non-string summary comes back as null, which UpdateSummary reports as missing.
        if (p.ValueKind == JsonValueKind.Undefined || p.ValueKind == JsonValueKind.Null) return null;
        if (!p.TryGetProperty(name, out var e)) return null;
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }
}
