namespace QuaraLia.Core.Mesh;

/// <summary>
/// Lightweight per-session summary: id, title, working directory,
/// processing state, message count and time of the last user message.
/// </summary>
public sealed record MeshSessionSummary(
    string SessionId,
    string Title,
    string WorkingDirectory,
    bool IsProcessing,
    int MessageCount,
    string LastUserAt);
