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
    string Text,
    bool TriggersClaudeTurn = false)
{
    private const int PreviewLength = 160;

    public string PreviewText => Preview;

    /// <summary>Whether delivering the item starts a Claude turn (the team notifier's flag).</summary>
    public bool TriggersTurn => TriggersClaudeTurn;

    /// <summary>The notifier the item comes from (<see cref="Kind"/>: "team", "subchat").</summary>
    public string Layer => Kind;

    /// <summary>The first line of the text, cut to a short preview with an ellipsis.</summary>
    public static string MakePreview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var line = text.Trim().Split('\n')[0].Trim();
        return line.Length <= PreviewLength ? line : line[..PreviewLength] + "…";
    }
}
