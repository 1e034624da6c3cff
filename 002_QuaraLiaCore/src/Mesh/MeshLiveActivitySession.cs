/*
 * Immutable snapshot of one session's live activity, compared by value.
 */
namespace QuaraLia.Core.Mesh;

/// <summary>
/// Title is optional and stays null when not supplied.
/// </summary>
public sealed record MeshLiveActivitySession(
    string SessionId,
    string WorkingDirectory,
    bool InFlight,
    bool IsTeamInternal,
    string? Title = null);
