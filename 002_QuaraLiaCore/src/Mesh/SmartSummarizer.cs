using System.Text;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The chat history summarizer (context-summarization contract): builds a one-shot prompt that folds
/// the messages after the last summarized index into the running summary, and checks what comes back.
/// The newest messages always stay verbatim; a long backlog is folded in chunks, one pass each.
/// </summary>
public static class SmartSummarizer
{
    /// <summary>A pass waits until at least this many messages are unsummarized.</summary>
    public const int MinNewMessages = 10;
    /// <summary>The newest messages, never summarized.</summary>
    public const int KeepRecentMessages = 4;
    /// <summary>Most messages one pass folds in.</summary>
    public const int MaxMessagesPerPass = 40;
    /// <summary>Cap of one message's text inside the prompt.</summary>
    public const int MaxMessageChars = 2000;
    /// <summary>Cap of the summary kept.</summary>
    public const int MaxSummaryChars = 6000;

    public sealed record UaMessage(string Role, string Text);

    /// <param name="Prompt">The one-shot prompt.</param>
    /// <param name="NewLastIndex">Index of the last message the summary covers once applied.</param>
    public sealed record SummarizationRequest(string Prompt, int NewLastIndex);

    /// <summary>
    /// Null while fewer than <see cref="MinNewMessages"/> messages lie between
    /// <paramref name="lastIndex"/> and the kept recent tail.
    /// </summary>
    public static SummarizationRequest? TryBuild(IReadOnlyList<UaMessage> messages, int lastIndex, string? summary)
    {
        var first = Math.Max(lastIndex + 1, 0);
        var end = messages.Count - KeepRecentMessages;
        if (end - first < MinNewMessages) return null;
        end = Math.Min(end, first + MaxMessagesPerPass);

        var sb = new StringBuilder();
        sb.Append("Update the running summary of a coding chat so that it also covers the new messages below. ")
          .Append("Keep it factual and compact; do not invent anything. Answer with the summary only, in exactly two sections:\n")
          .Append("## Active\n(goals, open tasks, decisions and facts still in force, files and commands that matter)\n")
          .Append("## Resolved\n(what was finished or settled, in one line each)\n\n");
        sb.Append("<previous-summary>\n").Append(string.IsNullOrWhiteSpace(summary) ? "(none)" : summary.Trim()).Append("\n</previous-summary>\n\n");
        sb.Append("<new-messages>\n");
        for (var i = first; i < end; i++)
        {
            var text = messages[i].Text;
            if (text.Length > MaxMessageChars) text = text[..MaxMessageChars] + " …[truncated]";
            sb.Append('[').Append(messages[i].Role).Append("] ").Append(text).Append('\n');
        }
        sb.Append("</new-messages>");
        return new SummarizationRequest(sb.ToString(), end - 1);
    }

    /// <summary>
    /// The model's answer made safe to keep: a wrapping code fence and control characters (other than
    /// newline and tab) removed, trimmed, and cut at a line end within <see cref="MaxSummaryChars"/>.
    /// </summary>
    public static string SanitizeAndClampSummary(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var s = text.Replace("\r\n", "\n").Trim();
        if (s.StartsWith("```"))
        {
            var firstLineEnd = s.IndexOf('\n');
            s = firstLineEnd < 0 ? "" : s[(firstLineEnd + 1)..];
            if (s.EndsWith("```")) s = s[..^3];
        }
        s = new string(s.Where(c => c == '\n' || c == '\t' || !char.IsControl(c)).ToArray()).Trim();
        if (s.Length > MaxSummaryChars)
        {
            var cut = s.LastIndexOf('\n', MaxSummaryChars);
            s = s[..(cut > 0 ? cut : MaxSummaryChars)].TrimEnd();
        }
        return s;
    }

    /// <summary>True when the summary holds both an "Active" and a "Resolved" heading line.</summary>
    public static bool HasRequiredSections(string summary)
    {
        bool active = false, resolved = false;
        foreach (var line in summary.Split('\n'))
        {
            var heading = line.Trim().TrimStart('#').Trim().TrimEnd(':');
            active |= line.TrimStart().StartsWith('#') && heading.Equals("Active", StringComparison.OrdinalIgnoreCase);
            resolved |= line.TrimStart().StartsWith('#') && heading.Equals("Resolved", StringComparison.OrdinalIgnoreCase);
        }
        return active && resolved;
    }
}
