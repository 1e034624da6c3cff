using QuaraLia.Core.Models;

namespace QuaraLia.Core.Sync;

/// <summary>
/// Builds size-capped copies of a <see cref="ChatHistoryEntry"/> for sync.
/// </summary>
public static class SyncTrimmer
{
    public const string TrimMarkerText =
        "[Older messages trimmed for sync — full history on origin device]";

    /// <summary>
    /// Returns a copy of <paramref name="full"/> that fits the per-envelope wire cap where
    /// possible: leading trim markers from an earlier trim are dropped, and when the whole
    /// entry is too large the oldest messages are trimmed behind a single marker, keeping
    /// at least one message.
    /// </summary>
    /// <param name="full">The full entry — never mutated.</param>
    /// <param name="compressionThreshold">Not used by the trim itself.</param>
    /// <param name="capBytes">The per-envelope wire cap.</param>
    /// <param name="measureEnvelopeBytes">Returns the byte size of the envelope that would
    /// carry the given entry.</param>
    /// <returns>
    /// <c>Trimmed</c>: whether messages were trimmed. <c>Fits</c>: whether the returned entry
    /// is within the cap — <see langword="false"/> when even the summary alone or a single
    /// message does not fit.
    /// </returns>
    public static (ChatHistoryEntry Entry, bool Trimmed, bool Fits) TrimToFit(
        ChatHistoryEntry full,
        int compressionThreshold,
        int capBytes,
        Func<ChatHistoryEntry, int> measureEnvelopeBytes)
    {
        // Step 1: drop leading trim markers left by an earlier trim so re-trimming starts
        // from scratch.
        var real = new List<ChatMessage>(full.Messages.Count);
        // Only markers at the head are dropped. Once a real message is seen, any later
        // marker-flagged message is kept as ordinary content.
        bool droppingMarkers = true;
        foreach (var m in full.Messages)
        {
            // A null flag counts as not a marker.
            if (droppingMarkers && (m.IsSyncTrimMarker ?? false))
                continue;
            droppingMarkers = false;
            real.Add(m);
        }

        var whole = BuildEntry(full, real, full.LastSummarizedIndex);

        // Whole entry fits: nothing more to do.
        if (measureEnvelopeBytes(whole) <= capBytes)
            return (whole, false, true);

        int n = real.Count;

        // With no messages left the summary alone is over the cap — the entry cannot fit.
        if (n == 0)
            return (whole, false, false);

        // Step 2: binary-search the largest number of newest messages that still fits.
        int lo = 1, hi = n;             // inclusive range of keep-newest counts to check
        // -1 means no count fit, not even a single message.
        int best = -1;
        // The search relies on the size growing with the number of kept messages. For example,
        // with 10 messages where 7 fit and 8 do not, it probes 5 (fits), 8 (no), 6 (fits), 7
        // (fits), giving best = 7.
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            // Each probe rebuilds and re-measures the entry, so this costs about log2(n)
            // measurements.
            var trimmed = BuildTrimmed(full, real, mid);
            if (measureEnvelopeBytes(trimmed) <= capBytes)
            {
                best = mid;
                lo = mid + 1;
            }
            else
                hi = mid - 1;
        }

        // Forced-trim floor: even keeping one message does not fit — return it
        // alone, marker then message.
        if (best < 0)
            return (BuildTrimmed(full, real, 1), true, false);

        return (BuildTrimmed(full, real, best), true, true);
    }

    /// <summary>
    /// The trimmed copy keeping the newest <paramref name="keepNewest"/> real messages behind
    /// a single marker. <see cref="ChatHistoryEntry.LastSummarizedIndex"/> is −1 because the
    /// message indices shift and the marker is synthetic.
    /// </summary>
    private static ChatHistoryEntry BuildTrimmed(ChatHistoryEntry full, List<ChatMessage> real, int keepNewest)
    {
        // keepNewest is in 1..real.Count, so trimCount is in 0..n-1 and real[trimCount] is always
        // in range. At keepNewest == n the marker is added with nothing before it.
        int trimCount = real.Count - keepNewest;

        // Marker stamped at the timestamp of the oldest message actually being sent.
        var marker = new ChatMessage
        {
            Role = MessageRole.System,
            Text = TrimMarkerText,
            Timestamp = real[trimCount].Timestamp,
            IsSyncTrimMarker = true,
        };

        // The marker first, then the newest window.
        var messages = new List<ChatMessage>(keepNewest + 1) { marker };
        for (int i = trimCount; i < real.Count; i++)
            messages.Add(real[i]);

        return BuildEntry(full, messages, lastSummarizedIndex: -1);
    }

    /// <summary>
    /// This copies every field except Messages and LastSummarizedIndex. A field added to
    /// ChatHistoryEntry must also be copied here, or it is dropped from synced copies.
    /// </summary>
    private static ChatHistoryEntry BuildEntry(
        ChatHistoryEntry full,
        List<ChatMessage> messages,
        int lastSummarizedIndex)
        => new()
        {
            Id                   = full.Id,
            Title                = full.Title,
            ProjectPath          = full.ProjectPath,
            CreatedAt            = full.CreatedAt,
            UpdatedAt            = full.UpdatedAt,
            RunningContextSummary = full.RunningContextSummary,
            LastSummarizedIndex  = lastSummarizedIndex,
            ShortDescription     = full.ShortDescription,
            PendingControl       = full.PendingControl,
            Messages             = messages,
        };
}
