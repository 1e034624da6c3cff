namespace QuaraLia.Core.Services;

/// <summary>Sync action for per-chat timestamp comparison.</summary>
public enum ChatSyncAction
{
    /// <summary>
    /// Chosen by comparing per-chat timestamps; Conflict covers the cases where neither side simply
    /// wins.
    /// </summary>
    Push,    // local > remote
    Pull,    // remote > local
    Conflict,
    Skip,
}
