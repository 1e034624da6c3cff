/*
 * Carries an exported chat's messages, attachments and session metadata in one object, with
 * Version recording its format.
 */
namespace QuaraLia.Core.Models;

/// <summary>
/// Transport envelope for exported conversations — an import-only chat
/// snapshot carrying the messages and their attachments.
/// </summary>
public sealed class ChatExportEnvelope
{
    /// <summary>
    /// Default for Version on every newly constructed envelope.
    /// </summary>
    public const int CurrentVersion = 2;

    public int Version { get; set; } = CurrentVersion;
    public string Title { get; set; } = "";
    public string? ProjectPath { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Defaults to -1, one below the first valid message index.
    /// </summary>
    public int LastSummarizedIndex { get; set; } = -1;
    public string? RunningContextSummary { get; set; }
    public string? ShortDescription { get; set; }
    public long LastAssignedSeq { get; set; }
    public string? TeamRole { get; set; }
    public bool IsGeneral { get; set; }
    public int UnreadSystemCount { get; set; }
    public ExpertiseDigest? Digest { get; set; }
    /// <summary>
    /// Both lists start empty, not null, on a new envelope.
    /// </summary>
    public List<ChatMessage> Messages { get; set; } = [];
    public List<ExportedAttachment> Attachments { get; set; } = [];
}
