namespace QuaraLia.Core.Models;

/// <summary>
/// One queued, not yet delivered inbox notification as the inbox lists it. <see cref="ChatId"/> is
/// the chat it waits for ("" for an unaddressed item); <see cref="CreatedAt"/> is round-trip ("o") text.
/// </summary>
public sealed record InboxItem(
    string Id,
    string Kind,
    string? SourceKind,
    string? FeatureId,
    string? EscalationCorrelationId,
    string Preview,
    string CreatedAt,
    bool Handled,
    string ChatId,
    string Text)
{
    private const int PreviewLength = 160;

    public string PreviewText => Preview;

    /// <summary>Whether delivering the item starts a model turn (the notifier's TriggersClaudeTurn).</summary>
    public bool TriggersTurn { get; init; }

    /// <summary>The source layer ("team", "subchat"), as the inbox panel reads <see cref="Kind"/>.</summary>
    public string Layer => Kind;

    /// <summary>The first line of the text, cut to a short preview with an ellipsis.</summary>
    public static string MakePreview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var line = text.Trim().Split('\n')[0].Trim();
        return line.Length <= PreviewLength ? line : line[..PreviewLength] + "…";
    }
}
