namespace QuaraLia.Core.Models;

/// <summary>An open chat tab saved in settings so it is reopened on the next start.</summary>
public class ChatTabEntry
{
    public string? TabId { get; set; }

    /// <summary>Project path of the tab; null or empty for a tab without a project.</summary>
    public string? Path { get; set; }

    /// <summary>Chat the tab was bound to; null when cleared or never bound.</summary>
    public string? ChatId { get; set; }
}
