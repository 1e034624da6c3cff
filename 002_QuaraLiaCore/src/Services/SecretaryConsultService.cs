using System.Security.Cryptography;
using System.Text;

namespace QuaraLia.Core.Services;

/// <summary>
/// One delivered consultation: the resolved target chat, the consulting project,
/// the framed message text, and the deterministic correlation id.
/// </summary>
public sealed record ConsultDelivery(
    string ChatId,
    string ProjectPath,
    string Text,
    string CorrelationId);

/// <summary>
/// Outcome of one <see cref="SecretaryConsultService.Consult"/> run:
/// <c>ItemsConsidered</c> = the actionable items consulted for;
/// <c>Deliveries</c> = target chats a consultation message was sent to;
/// <c>SkippedAsDuplicate</c> = target chats whose delivery was reported as a duplicate.
/// <c>NothingToConsult</c> is the caller's explicit "no actionable items" signal.
/// </summary>
public sealed record ConsultResult(int ItemsConsidered, int Deliveries, int SkippedAsDuplicate)
{
    public bool NothingToConsult => ItemsConsidered == 0;
}

/// <summary>
/// Re-delivers actionable secretary items (proposals / open todos) to the CURRENT
/// target chat and asks the team to re-verify them against present reality: the
/// owner reviews the findings and, with explicit owner approval, the secretary acts
/// through the maintenance commands. It never mutates proposal/todo state itself.
/// </summary>
public sealed class SecretaryConsultService
{
    /// <summary>
    /// Max characters of an item's body shown in the consult message excerpt —
    /// roughly 50–80 words.
    /// </summary>
    private const int BodyExcerptLimit = 400;

    private readonly SystemMessageTargetResolver _resolver;
    private readonly Func<ConsultDelivery, ConsultDeliveryOutcome> _deliver;

    public SecretaryConsultService(
        SystemMessageTargetResolver resolver,
        Func<ConsultDelivery, ConsultDeliveryOutcome> deliver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(deliver);

        _resolver = resolver;
        _deliver = deliver;
    }

    /// <summary>
    /// Groups <c>items</c> by resolved target chat and delivers one consult message
    /// per distinct target, each with a deterministic per-(project, chat, kind)
    /// correlation id. The whole batch for a single target collapses into ONE
    /// message. A target whose delivery is reported as a duplicate counts toward
    /// <c>SkippedAsDuplicate</c> instead of <c>Deliveries</c>.
    /// </summary>
    public ConsultResult Consult(IReadOnlyList<ConsultItem> items)
    {
        // A null or empty list sends nothing and returns (0, 0, 0), which reads as
        // NothingToConsult.
        if (items is null || items.Count == 0)
            return new ConsultResult(0, 0, 0);

        // This list keeps the first-seen order of target chats, so messages go out in input order
        // rather than in dictionary enumeration order.
        var targetChatOrder = new List<string>();
        var itemsByChat = new Dictionary<string, List<ConsultItem>>(StringComparer.Ordinal);

        foreach (var item in items)
        {
            // Each item is resolved on its own. Items from different creator chats can land in one
            // batch when they resolve to the same target.
            var target = _resolver.Resolve(item.CreatedByChatId, item.ProjectPath);

            if (!itemsByChat.TryGetValue(target.ChatId, out var batch))
            {
                batch = [];
                itemsByChat[target.ChatId] = batch;
                targetChatOrder.Add(target.ChatId);
            }

            batch.Add(item);
        }

        var deliveries = 0;
        var skipped = 0;

        foreach (var chatId in targetChatOrder)
        {
            var batch = itemsByChat[chatId];
            // The project path and the kind in the correlation id come from the first item in the
            // batch. Later items in the same chat with another project or kind do not change them.
            var projectPath = batch[0].ProjectPath;
            var correlationId = MakeConsultCorrelationId(projectPath, chatId, batch[0].Kind);
            var text = BuildConsultMessage(chatId, batch);

            var outcome = _deliver(new ConsultDelivery(chatId, projectPath, text, correlationId));
            // Every outcome other than SkippedAsDuplicate counts as a delivery.
            if (outcome == ConsultDeliveryOutcome.SkippedAsDuplicate)
                skipped++;
            else
                deliveries++;
        }

        // ItemsConsidered counts items, not chats. For example, five items resolving to two chats,
        // one of them reported as a duplicate, give (5, 1, 1).
        return new ConsultResult(items.Count, deliveries, skipped);
    }

    /// <summary>
    /// Deterministic per-(project, target chat, item kind) correlation id:
    /// <c>consult-</c> plus the head of the hex SHA-256 of the three inputs.
    /// Same inputs always yield the same id.
    /// </summary>
    public static string MakeConsultCorrelationId(string projectPath, string targetChatId, ConsultItemKind kind)
    {
        // The kind is formatted by its enum name, and "|" separates the fields. Changing either
        // changes every id and breaks duplicate matching against earlier sends.
        var input = $"{projectPath}|{targetChatId}|{kind}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Keeps 16 hex characters (the first 8 bytes of the hash) and lowercases them, so ids are
        // always "consult-" plus 16 characters, 24 in all.
        return $"consult-{Convert.ToHexString(hash)[..16].ToLowerInvariant()}";
    }

    /// <summary>
    /// Builds the framed message for one target chat's batch of items: lays out
    /// each item's kind / id / project path / excerpt with the read command for its
    /// full text, then states the verdict-then-ask-owner-then-act sequence with the
    /// maintenance commands available. The raw <c>Body</c> is shown at a fixed cap
    /// with a uniform truncation marker.
    /// </summary>
    public static string BuildConsultMessage(string targetChatId, IReadOnlyList<ConsultItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var builder = new StringBuilder();
        builder.Append("You are being asked to review the following secretary-flagged item");
        // Only a count of exactly one gives the singular.
        builder.Append(items.Count == 1 ? "" : "s");
        builder.AppendLine(" against the current state of this project. Treat each one as a fresh request — do not rely on anything from earlier in this conversation.");
        builder.AppendLine();

        var index = 1;
        foreach (var item in items)
        {
            var kindLabel = item.Kind == ConsultItemKind.Proposal ? "Proposal" : "Todo";
            var readCommand = item.Kind == ConsultItemKind.Proposal
                ? $"iml-api team.getTask {item.Id}"
                : "iml-api todo.list";
            builder.AppendLine($"{index}. [{kindLabel}] id: {item.Id}");
            builder.AppendLine($"   Project: {item.ProjectPath}");
            var (excerpt, truncated) = Excerpt(item.Body);
            builder.AppendLine($"   Excerpt: {excerpt}");
            if (truncated)
                builder.AppendLine($"   (excerpt truncated — read the full text with `{readCommand}`)");
            else
                builder.AppendLine($"   (read the authoritative current version with `{readCommand}`)");
            builder.AppendLine();
            index++;
        }

        builder.AppendLine("For EACH item above:");
        builder.AppendLine("1. Verify it against the CURRENT project state — inspect the working tree, the backlog, and both already-open and recently-closed tasks. Do NOT decide from conversation memory.");
        builder.AppendLine("2. Give a one-line verdict with a short reason:");
        builder.AppendLine("   - proposals: promote or reject");
        builder.AppendLine("   - todos: still-needed or no-longer-needed");
        builder.AppendLine("3. ASK THE OWNER before acting. Only after the owner confirms may you run:");
        builder.AppendLine("   - `iml-api team.promoteProposal <id>` to promote a proposal");
        builder.AppendLine("   - `iml-api team.cancelTask <id>` to reject a proposal");
        builder.AppendLine("   - `iml-api todo.complete <id>` to close a todo that is no longer needed");

        return builder.ToString();
    }

    /// <summary>
    /// Excerpt ("middle" length, ~50–80 words): collapses internal whitespace to a
    /// single space, then caps at <see cref="BodyExcerptLimit"/> characters with a
    /// "…" marker on truncation (<c>truncated</c> is also returned separately so the
    /// message can name the read command for the authoritative full text).
    /// </summary>
    private static (string Excerpt, bool Truncated) Excerpt(string? body)
    {
        // A null, empty or all-whitespace body shows as "(empty)" and is never marked truncated.
        if (string.IsNullOrWhiteSpace(body))
            return ("(empty)", false);

        // With a null separator, Split breaks on any whitespace. RemoveEmptyEntries drops the
        // empty runs, so the result is also trimmed at both ends.
        var normalized = string.Join(' ', body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Exactly 400 characters still counts as not truncated.
        if (normalized.Length <= BodyExcerptLimit)
            return (normalized, false);

        // TrimEnd drops a space left at the cut, so a truncated excerpt is at most 401 characters
        // including the marker.
        return (normalized[..BodyExcerptLimit].TrimEnd() + "…", true);
    }
};
