using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// One span of a chat the secretary has not read, for status replies: a skipped span the cold
/// catch-up disclosed, or the remainder <c>(ExaminedToSeq, TargetMaxSeq]</c> of a walk still in
/// progress (reason Incomplete).
/// </summary>
public sealed record SecretaryUnexaminedSpanDto(string ChatId, long FromSeq, long ToSeq, string Reason)
{
    /// <summary>The unexamined spans of every chat (or only <paramref name="chatId"/>), by chat then sequence.</summary>
    public static IReadOnlyList<SecretaryUnexaminedSpanDto> Project(
        IReadOnlyDictionary<string, SecretaryColdCatchUpEntry> entries, string? chatId = null)
    {
        var spans = new List<SecretaryUnexaminedSpanDto>();
        foreach (var (id, entry) in entries.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (chatId != null && !string.Equals(id, chatId, StringComparison.Ordinal)) continue;
            foreach (var s in entry.SkippedSpans.OrderBy(s => s.FromSeq))
                spans.Add(new SecretaryUnexaminedSpanDto(id, s.FromSeq, s.ToSeq, s.Reason.ToString()));
            if (entry.InProgress && entry.ExaminedToSeq < entry.TargetMaxSeq)
                spans.Add(new SecretaryUnexaminedSpanDto(id, entry.ExaminedToSeq, entry.TargetMaxSeq,
                    SecretaryColdSpanReason.Incomplete.ToString()));
        }
        return spans;
    }
}
