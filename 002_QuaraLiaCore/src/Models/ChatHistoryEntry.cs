namespace QuaraLia.Core.Models;

/// <summary>
/// One persisted chat: its metadata, the running context summary with the index of the last message
/// it covers, and the transcript.
/// </summary>
public class ChatHistoryEntry
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? ProjectPath { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? RunningContextSummary { get; set; }
    /// <summary>
    /// Index of the last message the summary covers; -1 when none does, and
    /// <see cref="DetachedSummaryIndex"/> for a summary that stands without the messages it came from.
    /// </summary>
    public int LastSummarizedIndex { get; set; } = -1;
    public string? ShortDescription { get; set; }
    /// <summary>A question or permission request the chat was waiting on when it was saved.</summary>
    public PendingControlRequest? PendingControl { get; set; }
    public long LastAssignedSeq { get; set; }
    public string? TeamRole { get; set; }
    public bool IsGeneral { get; set; }
    public int UnreadSystemCount { get; set; }
    public List<ChatMessage> Messages { get; set; } = [];

    /// <summary>Set by a loader that could read only part of the transcript; never stored.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPartial { get; set; }

    /// <summary>Marks a summary kept without its messages (distilled expertise).</summary>
    public const int DetachedSummaryIndex = -2;

    public static bool IsDetachedSummary(string? runningContextSummary, int lastSummarizedIndex) =>
        lastSummarizedIndex == DetachedSummaryIndex && !string.IsNullOrWhiteSpace(runningContextSummary);
}
