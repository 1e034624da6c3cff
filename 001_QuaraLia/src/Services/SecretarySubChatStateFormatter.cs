using System.Globalization;

namespace QuaraLia.Services;

// The app-side live view of a room: one immutable snapshot per live room. A value
// type so it can be copied and passed around without synchronization.
public readonly record struct LiveSubChatSnapshot(
    string Id, string Title, DateTime StartTimeUtc, bool NeedsEscalation);

// Turns the live rooms + history summaries into the lines the per-turn acting
// preamble carries. Pure (no I/O) so it is unit-testable.
public static class SecretarySubChatStateFormatter
{
    private const int MaxLiveLines = 5;
    private const int MaxClosedLines = 8;

    /// <summary>
    /// Renders the per-turn acting preamble lines. Live rooms come first in
    /// insertion order. A finished room is a history summary whose SessionId is
    /// NOT also a live room. Lines are capped so the preamble stays small.
    /// </summary>
    public static IReadOnlyList<string> Format(
        IReadOnlyList<LiveSubChatSnapshot> live,
        IReadOnlyList<QuaraLia.Core.Models.SubChatHistorySummary> closed,
        DateTime nowUtc)
    {
        // Null inputs count as empty; if both are empty, no lines are returned.
        live ??= Array.Empty<LiveSubChatSnapshot>();
        closed ??= Array.Empty<QuaraLia.Core.Models.SubChatHistorySummary>();
        if (live.Count == 0 && closed.Count == 0)
            return Array.Empty<string>();

        // Dedup key set: every live SessionId. A closed transcript whose id is in
        // this set is the same room and is skipped.
        var liveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ids are compared case-insensitively. A live room with no id suppresses nothing, and a
        // closed summary with no SessionId is never skipped.
        foreach (var s in live)
            if (!string.IsNullOrEmpty(s.Id)) liveIds.Add(s.Id);

        var lines = new List<string>();

        // Live rooms, insertion order, capped at 5.
        foreach (var s in live)
        {
            // The list is empty before this loop, so the cap counts live lines only.
            if (lines.Count >= MaxLiveLines) break;
            // Whole minutes, truncated, with a start time in the future shown as 0. Started 10:00,
            // now 10:07:50 gives "(7 min)".
            var runningMin = Math.Max(0, (int)(nowUtc - s.StartTimeUtc).TotalMinutes);
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0} - running since {1:HH:mm} ({2} min)",
                s.Title, s.StartTimeUtc, runningMin);
            if (s.NeedsEscalation)
                line += " - waiting for an answer (escalated)";
            lines.Add(line);
        }

        // Finished rooms: closed summaries not also live. Most recent first (the
        // caller's order is not guaranteed), capped at 8 with the rest folded.
        var candidates = new List<QuaraLia.Core.Models.SubChatHistorySummary>();
        foreach (var h in closed)
        {
            if (h is null) continue;
            if (!string.IsNullOrEmpty(h.SessionId) && liveIds.Contains(h.SessionId)) continue;
            candidates.Add(h);
        }
        // Newest first; Sort is not stable, so summaries with equal ClosedAt have no fixed order.
        candidates.Sort((a, b) => b.ClosedAt.CompareTo(a.ClosedAt));
        var shown = Math.Min(candidates.Count, MaxClosedLines);
        for (var i = 0; i < shown; i++)
        {
            var h = candidates[i];
            var status = (h.Status ?? string.Empty).ToLowerInvariant();
            var when = h.ClosedAt.ToUniversalTime();
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "{0} - {1} at {2:yyyy-MM-dd HH:mm}", h.Title, status, when));
        }
        // With 11 candidates, 8 are shown plus "... and 3 older finished sub-chats", so the output
        // never exceeds 5 + 8 + 1 = 14 lines.
        var folded = candidates.Count - shown;
        if (folded > 0)
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "... and {0} older finished sub-chats", folded));

        return lines;
    }

    // Read the live rooms with a hard wall-time budget. startRead() kicks off the
    // async query and returns its task. Returns null when the awaited read does
    // not complete within `budget` or when reading faults, so the caller degrades
    // rather than hanging.
    internal static IReadOnlyList<LiveSubChatSnapshot>? TryReadWithinBudget(
        Func<System.Threading.Tasks.Task<IReadOnlyList<LiveSubChatSnapshot>>> startRead,
        TimeSpan budget)
    {
        try
        {
            var task = startRead();
            // On timeout the read is not cancelled and keeps running. A faulted read makes Wait
            // throw, which maps to null, as does a throwing startRead.
            if (!task.Wait(budget)) return null;
            return task.Result;
        }
        catch
        {
            return null;
        }
    }
}
