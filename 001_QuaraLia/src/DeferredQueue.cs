using QuaraLia.Core.Models;

namespace QuaraLia;

/// <summary>
/// One row of the deferred-message list — a snapshot of one pending user
/// message waiting behind a deferral, taken when the list is built.
/// </summary>
public sealed record DeferredMessageItem(
    string Id,
    string Preview,
    string WaitingReason,
    string ExpectedMoment);

/// <summary>
/// Pure deriving logic for the deferred-message list — extracted so it's
/// unit-testable without instantiating the view model.
/// <see cref="Select"/> owns the shared filter+order so the full-list build
/// (<see cref="Build"/>) and any count-only path can't drift apart.
/// </summary>
internal static class DeferredQueue
{
    /// <summary>Shown when there is no fixed moment to render (limit-recovery
    /// waits and entries without a delay).</summary>
    public const string UnknownMoment = "Unknown";

    /// <summary>
    /// The entry must be a one-shot local chat entry with no project path, and its creating, quiet
    /// and target chat ids must all be the same non-empty id.
    /// </summary>
    public static bool IsDeferredUserMessage(ScheduleEntry e) =>
        e.Kind == ScheduleKind.Prompt
        && e.Mode == ScheduleMode.OneShot
        && e.Target == ScheduleTarget.ChatId
        && string.IsNullOrEmpty(e.QuietProjectPath)
        && !string.IsNullOrEmpty(e.CreatedByChatId)
        && e.QuietChatId == e.CreatedByChatId
        && e.TargetChatId == e.CreatedByChatId;

    /// <summary>Single-line, whitespace-collapsed preview of the start of
    /// the prompt — deferred texts are often multi-line (a pasted paragraph),
    /// and the queue row is not the place to show all of it. Single pass and
    /// surrogate-safe (a naive <c>Length</c>-index Substring can split an
    /// astral pair across the ellipsis cut), and stops collecting once the
    /// cut is known.</summary>
    public static string Preview(string? prompt, int max = 80)
    {
        if (max <= 0) return "";
        // Line endings become single spaces before the trim, so a CRLF counts as one space.
        var span = (prompt ?? "").ReplaceLineEndings(" ").AsSpan().Trim();
        var chars = new System.Text.StringBuilder(Math.Min(span.Length, max + 1));
        bool truncated = false;
        bool lastWasSpace = false;
        foreach (char c in span)
        {
            // Repeated spaces are dropped before the length check and don't count toward max. Tabs
            // are not collapsed.
            if (c == ' ' && lastWasSpace) continue;
            lastWasSpace = c == ' ';
            // Collecting max + 1 characters shows whether the text overflows without scanning the
            // rest of it.
            if (chars.Length == max + 1) { truncated = true; break; }
            chars.Append(c);
        }
        // Text of exactly max characters is returned as is. For max = 80, a 100-character text
        // becomes 79 characters plus "…", which is 80 in total.
        if (!truncated && chars.Length <= max) return chars.ToString();
        // With max = 1, keep is 0 and the result is just "…".
        int keep = max - 1;
        // Never split a surrogate pair — step back if the cut lands inside one.
        if (keep > 0 && char.IsHighSurrogate(chars[keep - 1])) keep--;
        // Re-trim after dropping the cut character — a cut on a word boundary
        // could otherwise land this branch's output one space before the
        // ellipsis instead of directly against it.
        return chars.ToString(0, keep).TrimEnd() + "…";
    }

    /// <summary>Human-readable trigger of a deferred entry.</summary>
    public static string WaitingReason(ScheduleEntry e)
    {
        // Limit recovery is checked first, so an entry with both a limit-recovery wait and a delay
        // reads as a limit-recovery wait.
        if (e.WaitForLimitRecovery) return "When limits recover";
        if (e.DelaySeconds.HasValue) return "At a scheduled time";
        return "When this chat is free";
    }

    /// <summary>Expected fire moment for a one-shot deferral: the local
    /// render of <c>NextFireAt</c> for delayed entries;
    /// <see cref="UnknownMoment"/> for limit-recovery waits and entries
    /// without a delay.</summary>
    public static string ExpectedMoment(ScheduleEntry e)
    {
        if (e.WaitForLimitRecovery || !e.DelaySeconds.HasValue)
            return UnknownMoment;
        var local = e.NextFireAt.ToLocalTime();
        // "g" gives the current culture's short date and short time.
        return local.ToString("g");
    }

    /// <summary>Deferred-message rows for one chat's schedule entries, newest
    /// first. A thin projection of <see cref="Select"/>.</summary>
    public static List<DeferredMessageItem> Build(IEnumerable<ScheduleEntry> entriesForChat) =>
        Select(entriesForChat).ConvertAll(Render);

    /// <summary>The filter+order contract behind the deferred rows: an entry
    /// belongs here iff it's pending AND shaped as a deferred user message
    /// (<see cref="IsDeferredUserMessage"/>), newest first.</summary>
    public static List<ScheduleEntry> Select(IEnumerable<ScheduleEntry> entriesForChat) =>
        entriesForChat
            .Where(e => e.Status == ScheduleStatus.Scheduled && IsDeferredUserMessage(e))
            .OrderByDescending(e => e.CreatedAt)
            .ToList();

    /// <summary>One entry's row — <paramref name="e"/> must already pass
    /// <see cref="IsDeferredUserMessage"/> (via <see cref="Select"/>).</summary>
    public static DeferredMessageItem Render(ScheduleEntry e) =>
        new(
            Id: e.Id,
            Preview: Preview(e.Prompt),
            WaitingReason: WaitingReason(e),
            ExpectedMoment: ExpectedMoment(e));
}
