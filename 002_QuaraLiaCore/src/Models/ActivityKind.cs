namespace QuaraLia.Core.Models;

public enum ActivityKind
{
    Chat,
    PendingQuestion,
    SubChat,
    TeamPhase,
    ProjectReview,
    Background,
    Planning,
    CommitMessage,
    Cognit,
    Compaction
}
