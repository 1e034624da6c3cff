/*
 * Splits a chat message list into turns and derives each turn's display metadata. A turn starts at
 * a user message or at the first of a run of system messages, and takes in every message up to the
 * next start. Reassign rebuilds turns from the turn containing a changed index to the end of the
 * list, reusing group objects keyed by their header message, then fills each group from its
 * header. Header text is normalized by stripping leading bells and a stale-escalation banner, then
 * sorted by ordered pattern checks into a trigger kind. That kind drives the label, statement,
 * requester and attention flag, and ClassifyStatus and AutoExpandTarget turn group state into a
 * status and an expand decision.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using QuaraLia.Core.Models;

namespace QuaraLia.ViewModels;

public static class MachineTurnGrouping
{
    private const string Bell = @"🔔";

    private const string WarningSign = "⚠";

    private const string UserKindLabel = @"Your request";

    private const string UserRequester = @"you";

    private const int UserStatementCap = 200;

    private const char TitleOpen = '«';

    private const char TitleClose = '»';

    private const string SessionIdMarker = @"sessionId=";

    /// <summary>
    /// Leading pattern that HeadRegex puts in front of each head pattern: it skips any run of
    /// spaces, punctuation or emoji before the first letter or digit, so "✅ Team completed" still
    /// counts as a head starting with "Team".
    /// </summary>
    private const string HeadAnchor = @"^[^\p{L}\p{N}]*";

    private const RegexOptions HeadMatchOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Needs the colon right after "Team", then "completed" and later "needs attention" on the same
    /// head; the clean pattern below has no colon, so a clean batch head never matches here.
    /// </summary>
    private static readonly Regex MixedBatchPattern = HeadRegex(@"Team:\s*completed\b.*\bneeds\s+attention\b");

    private static readonly Regex CleanBatchPattern = HeadRegex(@"Team\s+completed\s+\S+\s+features");

    /// <summary>
    /// Also matches every clean batch head, so callers test CleanBatchPattern first to tell "Team
    /// completed 3 features" apart from a single "Team completed «X»".
    /// </summary>
    private static readonly Regex TeamSingleCompletedPattern = HeadRegex(@"Team\s+completed\b");

    private static readonly Regex TeamSingleNeedsAttentionPattern = HeadRegex(@"Team\s+finished\b");

    private static readonly Regex TeamQuestionPattern = HeadRegex(@"Team\s+needs\b");

    /// <summary>
    /// Unanchored count extractors, run only after the kind is already decided; they pull the
    /// numbers out of a head such as "completed 3, needs attention 1".
    /// </summary>
    private static readonly Regex CleanBatchCountPattern = new(@"completed\s+(\d+)\s+features", HeadMatchOptions);

    private static readonly Regex MixedBatchCountsPattern = new(@"completed\s+(\d+),\s*needs\s+attention\s+(\d+)", HeadMatchOptions);

    /// <summary>
    /// Header categories picked by ParseKind; StatementLine, Requester and TriggerNeedsAttention
    /// each switch on the value, so a new kind needs a case in all three or it falls into their
    /// default text.
    /// </summary>
    private enum TriggerKind
    {
        SubChatReview,
        SubChatTaskCompleted,
        SubChatTaskFailed,
        SubChatTaskEnded,
        Escalation,
        EscalationUnanswerable,
        TeamBatchClean,
        TeamBatchMixed,
        TeamCompleted,
        TeamNeedsAttention,
        TeamQuestion,
        GuestQuestion,
        Reminder,
        Generic,
    }

    /// <summary>
    /// A user message always opens a turn; a system message opens one only when the message before
    /// it is not a system message. Assistant messages never open a turn, so they always join the
    /// preceding one.
    /// </summary>
    private static bool IsGroupStart(IReadOnlyList<MessageViewModel> m, int i)
    {
        return (m[i].Role == MessageRole.System && (i == 0 || m[i - 1].Role != MessageRole.System)) || m[i].Role == MessageRole.User;
    }

    /// <summary>
    /// Returns (start, count) pairs in list order that cover every message except assistant
    /// messages before the first start; null gives an empty list. Example roles S,S,A,U,A,S,A give
    /// (0,3), (3,2) and (5,2): the second S joins the first, and the U and the later S each open a
    /// new turn.
    /// </summary>
    public static List<(int Start, int Count)> ComputeGroupRanges(IReadOnlyList<MessageViewModel>? messages)
    {
        List<(int, int)> list = new List<(int, int)>();
        if (messages == null)
        {
            return list;
        }

        int index = 0;
        while (index < messages.Count)
        {
            // Only reached for assistant messages at the head of the list, which are left outside
            // every range.
            if (!IsGroupStart(messages, index))
            {
                index++;
                continue;
            }

            int start = index;
            index++;
            while (index < messages.Count)
            {
                MessageRole role = messages[index].Role;
                // Same start test as IsGroupStart, written inline; index is at least 1 here, so
                // index - 1 is in range.
                if (role == MessageRole.User || (role == MessageRole.System && messages[index - 1].Role != MessageRole.System))
                {
                    break;
                }

                index++;
            }

            list.Add((start, index - start));
        }

        return list;
    }

    /// <summary>
    /// Walks back from the clamped index to the nearest turn start at or before it, stopping at 0
    /// even when message 0 cannot open a turn. Example: roles U,A,A with affectedIndex 2 give 0; an
    /// index past the end is clamped to the last message first.
    /// </summary>
    public static int RecomputeStart(IReadOnlyList<MessageViewModel>? messages, int affectedIndex)
    {
        if (messages == null || messages.Count == 0)
        {
            return 0;
        }

        int index = Math.Clamp(affectedIndex, 0, messages.Count - 1);
        while (index > 0)
        {
            MessageRole role = messages[index].Role;
            if (role == MessageRole.User || (role == MessageRole.System && messages[index - 1].Role != MessageRole.System))
            {
                break;
            }

            index--;
        }

        return index;
    }

    /// <summary>
    /// Rebuilds groups only from the turn containing fromIndex onward; earlier messages keep their
    /// Group and flags. The returned list still holds every group in the whole message list, in
    /// header order.
    /// </summary>
    public static List<MachineTurnGroupViewModel> Reassign(IReadOnlyList<MessageViewModel>? messages, int fromIndex, bool isProcessing)
    {
        List<MachineTurnGroupViewModel> list = new List<MachineTurnGroupViewModel>();
        if (messages == null || messages.Count == 0)
        {
            return list;
        }

        int start = RecomputeStart(messages, fromIndex);
        // Existing groups are remembered by header message before the reset below clears them, so
        // a turn whose header is unchanged keeps the same group object rather than a new one.
        Dictionary<MessageViewModel, MachineTurnGroupViewModel> previousGroups = new Dictionary<MessageViewModel, MachineTurnGroupViewModel>();
        for (int i = start; i < messages.Count; i++)
        {
            MessageViewModel message = messages[i];
            if (message.IsGroupHeader && message.Group != null && !previousGroups.ContainsKey(message))
            {
                previousGroups[message] = message.Group;
            }
        }

        // Every message from start on is reset, so a message that moved to another turn or stopped
        // being a header carries no stale group or flag.
        for (int j = start; j < messages.Count; j++)
        {
            messages[j].Group = null;
            messages[j].IsGroupHeader = false;
            messages[j].IsGroupLastMember = false;
        }

        foreach (var range in ComputeGroupRanges(messages))
        {
            int rangeStart = range.Start;
            int rangeCount = range.Count;
            // Ranges are computed over the whole list, but those before start belong to turns this
            // call left untouched.
            if (rangeStart < start)
            {
                continue;
            }

            MessageViewModel header = messages[rangeStart];
            MachineTurnGroupViewModel group;
            // A reused group is emptied and refilled, so members that left the turn drop out of
            // it.
            if (previousGroups.TryGetValue(header, out group))
            {
                group.Members.Clear();
            }
            else
            {
                group = new MachineTurnGroupViewModel();
            }

            for (int k = rangeStart; k < rangeStart + rangeCount; k++)
            {
                MessageViewModel member = messages[k];
                group.Members.Add(member);
                member.Group = group;
                member.IsGroupLastMember = k == rangeStart + rangeCount - 1;
            }

            header.IsGroupHeader = true;
            PopulateMetadata(group, header);
            // Only the final turn can be live, and only while processing; it counts as the final
            // turn when its range reaches the end of the list.
            bool isLive = isProcessing && rangeStart + rangeCount == messages.Count;
            group.ApplyAutoState(isLive);
        }

        // Collected from the header flags over the full list, so groups from before start are
        // included as well.
        foreach (MessageViewModel message in messages)
        {
            if (message.IsGroupHeader)
            {
                MachineTurnGroupViewModel group = message.Group;
                if (group != null)
                {
                    list.Add(group);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// User turns get fixed texts and never flag attention; every other turn parses its header's
    /// raw text. The status is recomputed only after all metadata fields have been set.
    /// </summary>
    private static void PopulateMetadata(MachineTurnGroupViewModel group, MessageViewModel header)
    {
        group.DurationText = FormatDuration(group);
        group.IsUserTurn = header.Role == MessageRole.User;
        if (group.IsUserTurn)
        {
            group.KindLabel = @"Your request";
            group.StatementLine = UserStatementLine(header.RawText);
            group.RequesterText = @"you";
            group.TriggerNeedsAttention = false;
        }
        else
        {
            group.KindLabel = KindLabel(header.RawText);
            group.StatementLine = StatementLine(header.RawText);
            group.RequesterText = Requester(header.RawText);
            group.TriggerNeedsAttention = TriggerNeedsAttention(header.RawText);
        }

        group.RecomputeStatus();
        group.RaiseMetadataChanged();
    }

    /// <summary>
    /// Uses the first line with carriage returns removed and trimmed; an empty result gives a
    /// placeholder. A 250-character line is cut to 200 characters, trailing spaces trimmed, and an
    /// ellipsis added.
    /// </summary>
    private static string UserStatementLine(string? userText)
    {
        string line = FirstLine(userText ?? string.Empty).Replace("\r", string.Empty).Trim();
        if (line.Length == 0)
        {
            return @"Your message";
        }

        if (line.Length <= UserStatementCap)
        {
            return line;
        }

        return line.Substring(0, UserStatementCap).TrimEnd() + @"…";
    }

    /// <summary>
    /// Measures from the first member's timestamp to the last member's TextAppearedAt, or its
    /// timestamp when that is null; a negative span counts as zero. Under one second gives empty
    /// text, 42.9 s gives "42s", 75 s gives "1m 15s", and 3725 s gives "1h 2m".
    /// </summary>
    private static string FormatDuration(MachineTurnGroupViewModel group)
    {
        if (group.Members.Count == 0)
        {
            return string.Empty;
        }

        DateTime startTime = group.Members[0].Timestamp;
        List<MessageViewModel> members = group.Members;
        MessageViewModel last = members[members.Count - 1];
        TimeSpan elapsed = (last.TextAppearedAt ?? last.Timestamp) - startTime;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        if (elapsed.TotalSeconds < 1.0)
        {
            return string.Empty;
        }

        if (elapsed.TotalMinutes < 1.0)
        {
            return $"{(int)elapsed.TotalSeconds}s";
        }

        if (elapsed.TotalHours < 1.0)
        {
            return $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";
        }

        return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
    }

    /// <summary>
    /// Mirrors the order in ParseKind but merges kinds into broader labels; if one of the two is
    /// changed and not the other, the label and statement of a turn can disagree.
    /// </summary>
    public static string KindLabel(string? triggerText)
    {
        string normalized = Normalize(triggerText);
        if (normalized.Length == 0)
        {
            return @"System notification";
        }

        // The first checks look only at the first line with every «title» removed, so words inside
        // a title, as in "Sub-chat task completed «Team needs review»", cannot change the
        // category.
        string head = HeadWithoutTitle(normalized);
        if (Contains(head, @"guest question"))
        {
            return @"Guest question";
        }

        if (Contains(head, @"review sub-chat completed"))
        {
            return @"Sub-chat review";
        }

        if (Contains(head, @"sub-chat task"))
        {
            return @"Sub-chat task";
        }

        if (IsMixedBatch(normalized) || IsCleanBatch(normalized) || IsTeamSingleCompleted(normalized) || IsTeamSingleNeedsAttention(normalized) || IsTeamQuestion(normalized))
        {
            return @"Team task";
        }

        // Case-insensitive, so "unanswerable" in any case matches.
        if (Contains(head, @"UNANSWERABLE") || Contains(head, @"escalation"))
        {
            return @"Escalation from sub-chat";
        }

        // Fallback team checks scan the whole normalized text, all lines and titles included,
        // unlike the anchored head checks above.
        if (Contains(normalized, @"team completed") || Contains(normalized, @"team finished") || Contains(normalized, @"team needs your input") || Contains(normalized, @"team:") || StartsWith(normalized, @"team "))
        {
            return @"Team task";
        }

        if (Contains(normalized, @"reminder") || Contains(normalized, @"scheduled"))
        {
            return @"Scheduled reminder";
        }

        // A leading warning sign is checked last, so any earlier match wins; the stale banner has
        // already been removed by Normalize.
        if (normalized.StartsWith("⚠", StringComparison.Ordinal))
        {
            return @"Escalation from sub-chat";
        }

        return @"System notification";
    }

    /// <summary>
    /// True only for a failed sub-chat task, a mixed batch, a finished team task, a team question
    /// or a guest question; every other kind, including empty text, gives false.
    /// </summary>
    public static bool TriggerNeedsAttention(string? triggerText)
    {
        switch (ParseKind(Normalize(triggerText)))
        {
            case TriggerKind.SubChatTaskFailed:
            case TriggerKind.TeamBatchMixed:
            case TriggerKind.TeamNeedsAttention:
            case TriggerKind.TeamQuestion:
            case TriggerKind.GuestQuestion:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The live state wins over everything; after that, a group flagged as needing attention wins
    /// over any reply. Otherwise one assistant member with non-blank text makes the turn handled,
    /// and none leaves it unanswered.
    /// </summary>
    public static MachineTurnStatus ClassifyStatus(MachineTurnGroupViewModel group, bool isLive)
    {
        if (isLive)
        {
            return MachineTurnStatus.InProgress;
        }

        if (group.NeedsAttention)
        {
            return MachineTurnStatus.NeedsAttention;
        }

        foreach (MessageViewModel member in group.Members)
        {
            if (member.Role == MessageRole.Assistant && !string.IsNullOrWhiteSpace(member.RawText))
            {
                return MachineTurnStatus.Handled;
            }
        }

        return MachineTurnStatus.Unanswered;
    }

    /// <summary>
    /// Order matters: specific sub-chat phrases come before the generic "sub-chat task", mixed and
    /// clean batches come before single completions, and the anchored head checks come before the
    /// looser whole-text fallbacks. Example: "🔔 Team completed 2 features" is stripped by
    /// Normalize, fails the mixed pattern for want of a colon, and becomes TeamBatchClean.
    /// </summary>
    private static TriggerKind ParseKind(string t)
    {
        if (t.Length == 0)
        {
            return TriggerKind.Generic;
        }

        if (Contains(HeadWithoutTitle(t), @"guest question"))
        {
            return TriggerKind.GuestQuestion;
        }

        if (Contains(HeadWithoutTitle(t), @"review sub-chat completed"))
        {
            return TriggerKind.SubChatReview;
        }

        if (Contains(HeadWithoutTitle(t), @"sub-chat task completed"))
        {
            return TriggerKind.SubChatTaskCompleted;
        }

        if (Contains(HeadWithoutTitle(t), @"sub-chat task failed"))
        {
            return TriggerKind.SubChatTaskFailed;
        }

        if (Contains(HeadWithoutTitle(t), @"sub-chat task"))
        {
            return TriggerKind.SubChatTaskEnded;
        }

        if (IsMixedBatch(t))
        {
            return TriggerKind.TeamBatchMixed;
        }

        if (IsCleanBatch(t))
        {
            return TriggerKind.TeamBatchClean;
        }

        // "Team finished" is tested before "Team completed", so a head reading "Team finished"
        // gives TeamNeedsAttention.
        if (IsTeamSingleNeedsAttention(t))
        {
            return TriggerKind.TeamNeedsAttention;
        }

        if (IsTeamSingleCompleted(t))
        {
            return TriggerKind.TeamCompleted;
        }

        if (IsTeamQuestion(t))
        {
            return TriggerKind.TeamQuestion;
        }

        if (Contains(HeadWithoutTitle(t), @"UNANSWERABLE"))
        {
            return TriggerKind.EscalationUnanswerable;
        }

        if (Contains(HeadWithoutTitle(t), @"escalation"))
        {
            return TriggerKind.Escalation;
        }

        // Whole-text fallbacks are reached only when no head pattern matched, for example when the
        // team phrase appears on a later line.
        if (Contains(t, @"team finished"))
        {
            return TriggerKind.TeamNeedsAttention;
        }

        if (Contains(t, @"team completed"))
        {
            return TriggerKind.TeamCompleted;
        }

        if (Contains(t, @"team needs your input"))
        {
            return TriggerKind.TeamQuestion;
        }

        if (Contains(t, @"team:") || StartsWith(t, @"team "))
        {
            return TriggerKind.TeamCompleted;
        }

        if (Contains(t, @"reminder") || Contains(t, @"scheduled"))
        {
            return TriggerKind.Reminder;
        }

        if (t.StartsWith("⚠", StringComparison.Ordinal))
        {
            return TriggerKind.Escalation;
        }

        return TriggerKind.Generic;
    }

    /// <summary>
    /// Every head pattern is anchored at the start of the string but may follow leading non-letter,
    /// non-digit characters; matching ignores case and culture.
    /// </summary>
    private static Regex HeadRegex(string pattern)
    {
        return new Regex(@"^[^\p{L}\p{N}]*" + pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static bool IsMixedBatch(string t)
    {
        return MixedBatchPattern.IsMatch(HeadWithoutTitle(t));
    }

    private static bool IsCleanBatch(string t)
    {
        return CleanBatchPattern.IsMatch(HeadWithoutTitle(t));
    }

    private static bool IsTeamSingleCompleted(string t)
    {
        return TeamSingleCompletedPattern.IsMatch(HeadWithoutTitle(t));
    }

    private static bool IsTeamSingleNeedsAttention(string t)
    {
        return TeamSingleNeedsAttentionPattern.IsMatch(HeadWithoutTitle(t));
    }

    private static bool IsTeamQuestion(string t)
    {
        return TeamQuestionPattern.IsMatch(HeadWithoutTitle(t));
    }

    /// <summary>
    /// Returns null when there is no match or the digits overflow an int, as in "completed
    /// 99999999999 features"; the caller then uses wording without a number.
    /// </summary>
    private static int? CleanBatchCount(string t)
    {
        Match match = CleanBatchCountPattern.Match(HeadWithoutTitle(t));
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var count))
        {
            return null;
        }

        return count;
    }

    /// <summary>
    /// Both numbers must parse; if either one fails, the result is null and the caller uses wording
    /// without counts.
    /// </summary>
    private static (int Complete, int NeedsAttention)? MixedBatchCounts(string t)
    {
        Match match = MixedBatchCountsPattern.Match(HeadWithoutTitle(t));
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var complete) || !int.TryParse(match.Groups[2].Value, out var needsAttention))
        {
            return null;
        }

        return (complete, needsAttention);
    }

    /// <summary>
    /// Takes the text between the first « and the next » after it, trimmed; a missing bracket or an
    /// all-blank title gives null. It scans the whole string unless the caller passes FirstLine.
    /// </summary>
    private static string? ExtractTitle(string t)
    {
        int open = t.IndexOf('«');
        if (open < 0)
        {
            return null;
        }

        int close = t.IndexOf('»', open + 1);
        if (close < 0)
        {
            return null;
        }

        string title = t.Substring(open + 1, close - open - 1).Trim();
        if (title.Length != 0)
        {
            return title;
        }

        return null;
    }

    /// <summary>
    /// The marker is found case-insensitively, and the value runs until ')', '.', whitespace or the
    /// end of the text, so "(sessionId=abc123)." gives "abc123"; an empty value gives null.
    /// </summary>
    private static string? ExtractSessionId(string t)
    {
        int markerIndex = t.IndexOf(@"sessionId=", StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return null;
        }

        int valueStart = markerIndex + @"sessionId=".Length;
        int valueEnd = valueStart;
        while (valueEnd < t.Length && t[valueEnd] != ')' && t[valueEnd] != '.' && !char.IsWhiteSpace(t[valueEnd]))
        {
            valueEnd++;
        }

        string value = t.Substring(valueStart, valueEnd - valueStart).Trim();
        if (value.Length != 0)
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Cuts at the first '\n' only, so a trailing '\r' from CRLF text stays on the line.
    /// </summary>
    private static string FirstLine(string t)
    {
        int newline = t.IndexOf('\n');
        if (newline >= 0)
        {
            return t.Substring(0, newline);
        }

        return t;
    }

    /// <summary>
    /// Removes each «…» pair from the first line in turn, stopping at a « with no closing bracket
    /// after it. Example: "Guest question «Team needs help» arrived" becomes "Guest question
    /// arrived".
    /// </summary>
    private static string HeadWithoutTitle(string t)
    {
        string head = FirstLine(t);
        int open;
        while ((open = head.IndexOf('«')) >= 0)
        {
            int close = head.IndexOf('»', open + 1);
            if (close < 0)
            {
                break;
            }

            head = head.Remove(open, close - open + 1);
        }

        return head;
    }

    /// <summary>
    /// A session id on the first line is preferred over a title there.
    /// </summary>
    private static string? EscalationSource(string t)
    {
        return ExtractSessionId(FirstLine(t)) ?? ExtractTitle(FirstLine(t));
    }

    public static string StatementLine(string? triggerText)
    {
        string normalized = Normalize(triggerText);
        // The title here is searched in the whole text and is used only by the team kinds; the
        // sub-chat and guest cases below take their title from the first line only.
        string title = ExtractTitle(normalized);
        switch (ParseKind(normalized))
        {
            case TriggerKind.SubChatReview:
            {
                string source = ExtractTitle(FirstLine(normalized));
                return (source != null) ? (@"Sub-chat «" + source + @"» reported its review as complete") : @"Sub-chat reported its review as complete";
            }
            case TriggerKind.SubChatTaskCompleted:
            {
                string source = ExtractTitle(FirstLine(normalized));
                return (source != null) ? (@"Sub-chat «" + source + @"» reported its task as complete") : @"A sub-chat reported its task as complete";
            }
            case TriggerKind.SubChatTaskFailed:
            {
                string source = ExtractTitle(FirstLine(normalized));
                return (source != null) ? (@"Sub-chat «" + source + @"» failed its task") : @"A sub-chat failed its task";
            }
            case TriggerKind.SubChatTaskEnded:
            {
                string source = ExtractTitle(FirstLine(normalized));
                return (source != null) ? (@"Sub-chat «" + source + @"» ended without reporting success") : @"A sub-chat ended without reporting success";
            }
            case TriggerKind.Escalation:
            {
                string source = EscalationSource(normalized);
                return (source != null) ? (@"An escalation arrived from sub-chat «" + source + @"»") : @"An escalation arrived from a sub-chat";
            }
            case TriggerKind.EscalationUnanswerable:
            {
                string source = EscalationSource(normalized);
                return (source != null) ? (@"An unanswerable escalation arrived from sub-chat «" + source + @"» (its session had already ended)") : @"An unanswerable escalation arrived from a sub-chat";
            }
            // Example: a count of 1 gives "1 feature", and a count of 0 or 3 gives the plural.
            case TriggerKind.TeamBatchClean:
            {
                int? count = CleanBatchCount(normalized);
                if (count is int value)
                {
                    return $"The team reported {value} feature{Plural(value)} as complete";
                }

                return @"The team reported several features as complete";
            }
            case TriggerKind.TeamBatchMixed:
            {
                (int Complete, int NeedsAttention)? counts = MixedBatchCounts(normalized);
                if (counts.HasValue)
                {
                    var (complete, needsAttention) = counts.GetValueOrDefault();
                    return $"The team reported {complete} feature{Plural(complete)} complete " + $"and {needsAttention} needing attention";
                }

                return @"The team reported several features complete and some needing attention";
            }
            case TriggerKind.TeamCompleted:
                return (title != null) ? (@"The team reported «" + title + @"» as complete") : @"The team reported its task as complete";
            case TriggerKind.TeamNeedsAttention:
                return (title != null) ? (@"The team finished «" + title + @"», but it needs attention") : @"The team finished its task, but it needs attention";
            case TriggerKind.TeamQuestion:
                return (title != null) ? (@"The team asked a question about «" + title + @"»") : @"The team asked a question";
            case TriggerKind.GuestQuestion:
            {
                string source = ExtractTitle(FirstLine(normalized));
                return (source != null) ? (@"A guest asked a question via «" + source + @"»") : @"A guest asked a question";
            }
            case TriggerKind.Reminder:
                return @"A scheduled reminder fired";
            case TriggerKind.Generic:
                return @"A system notification arrived";
            default:
                return @"A system notification arrived";
        }
    }

    /// <summary>
    /// Only a sub-chat review falls back to a session id when the first line has no title; the
    /// other sub-chat task kinds go straight to the generic text.
    /// </summary>
    public static string Requester(string? triggerText)
    {
        string normalized = Normalize(triggerText);
        return ParseKind(normalized) switch
        {
            TriggerKind.SubChatReview => ExtractTitle(FirstLine(normalized)) ?? ExtractSessionId(FirstLine(normalized)) ?? @"the sub-chat",
            TriggerKind.SubChatTaskCompleted => ExtractTitle(FirstLine(normalized)) ?? @"the sub-chat",
            TriggerKind.SubChatTaskFailed => ExtractTitle(FirstLine(normalized)) ?? @"the sub-chat",
            TriggerKind.SubChatTaskEnded => ExtractTitle(FirstLine(normalized)) ?? @"the sub-chat",
            TriggerKind.Escalation => EscalationSource(normalized) ?? @"the sub-chat",
            TriggerKind.EscalationUnanswerable => EscalationSource(normalized) ?? @"the sub-chat",
            TriggerKind.TeamBatchClean => @"the team",
            TriggerKind.TeamBatchMixed => @"the team",
            TriggerKind.TeamCompleted => @"the team",
            TriggerKind.TeamNeedsAttention => @"the team",
            TriggerKind.TeamQuestion => @"the team",
            TriggerKind.GuestQuestion => @"a guest",
            TriggerKind.Reminder => @"the scheduler",
            TriggerKind.Generic => @"system",
            _ => @"system",
        };
    }

    /// <summary>
    /// Treats the turn as not the user's own.
    /// </summary>
    public static bool? AutoExpandTarget(bool isLive, bool needsAttention, bool userToggled)
    {
        return AutoExpandTarget(isLive, needsAttention, userToggled, isUserTurn: false);
    }

    /// <summary>
    /// Null means leave the expansion as it is: a turn the user toggled and a user's own turn are
    /// never changed automatically. A live turn is expanded; a finished one is expanded only when
    /// it needs attention, and collapsed otherwise.
    /// </summary>
    public static bool? AutoExpandTarget(bool isLive, bool needsAttention, bool userToggled, bool isUserTurn)
    {
        if (userToggled)
        {
            return null;
        }

        if (isUserTurn)
        {
            return null;
        }

        if (isLive)
        {
            return true;
        }

        return needsAttention ? true : false;
    }

    /// <summary>
    /// Only exactly 1 is singular, so 0 gives "0 features".
    /// </summary>
    private static string Plural(int n)
    {
        if (n == 1)
        {
            return "";
        }

        return "s";
    }

    /// <summary>
    /// Both helpers compare ordinally and ignore case, with no culture rules.
    /// </summary>
    private static bool Contains(string s, string sub)
    {
        return s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool StartsWith(string s, string prefix)
    {
        return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes repeated leading bells and the whitespace after each; whitespace before the first
    /// bell stops the loop, so nothing is removed.
    /// </summary>
    private static string StripBell(string text)
    {
        while (text.StartsWith(@"🔔", StringComparison.Ordinal))
        {
            text = text.Substring(@"🔔".Length).TrimStart();
        }

        return text;
    }

    /// <summary>
    /// Text expected at the start of a stale-escalation banner and at its end on the same line; the
    /// method below uses matching literals.
    /// </summary>
    internal const string StaleBannerLead = @"⚠ STALE ESCALATION";

    internal const string StaleBannerEnd = @"Original notice follows.";

    /// <summary>
    /// The lead must begin the text and the end marker must sit on the first line; what follows it
    /// is returned with leading line breaks, spaces and tabs removed. If either marker is missing,
    /// or nothing follows, the text is returned unchanged.
    /// </summary>
    private static string StripStaleEscalationBanner(string text)
    {
        if (!text.StartsWith(@"⚠ STALE ESCALATION", StringComparison.Ordinal))
        {
            return text;
        }

        int endIndex = FirstLine(text).IndexOf(@"Original notice follows.", StringComparison.Ordinal);
        if (endIndex < 0)
        {
            return text;
        }

        string rest = text.Substring(endIndex + @"Original notice follows.".Length).TrimStart(new char[4] { '\r', '\n', ' ', '\t' });
        if (rest.Length != 0)
        {
            return rest;
        }

        return text;
    }

    /// <summary>
    /// Bells are stripped before the banner check, so a banner after leading bells is still found;
    /// null becomes empty text, which every caller treats as a generic notification.
    /// </summary>
    private static string Normalize(string? triggerText)
    {
        return StripStaleEscalationBanner(StripBell(triggerText ?? string.Empty));
    }
}
