namespace QuaraLia.Core.Services;

/// <summary>
/// Result of pre-checking a rollback source.
/// </summary>
public sealed record RollbackSourceResult(
    RollbackSourceStatus Status,
    RollbackSourceKind? Kind,
    string? ExtractDir,
    string Reason)
{
    /// <summary>
    /// Only Ready sets Kind and ExtractDir; the other factories leave both null, so check Status
    /// before reading them.
    /// </summary>
    public static RollbackSourceResult Ready(RollbackSourceKind kind, string extractDir, string reason) =>
        new(RollbackSourceStatus.Ready, kind, extractDir, reason);

    public static RollbackSourceResult Unavailable(string reason) =>
        new(RollbackSourceStatus.Unavailable, null, null, reason);

    /// <summary>
    /// Differs from Unavailable only in Status, which becomes TransientError; both carry just a
    /// reason.
    /// </summary>
    public static RollbackSourceResult Transient(string reason) =>
        new(RollbackSourceStatus.TransientError, null, null, reason);
}

/// <summary>
/// Result of executing a rollback.
/// </summary>
public sealed record RollbackResult(
    RollbackOutcome Outcome,
    RollbackSourceKind? SourceKind,
    string Reason);

/// <summary>
/// Inputs the rollback swap needs.
/// </summary>
public sealed record RollbackSwapRequest(
    string ExtractDir,
    string TargetVersion,
    string FailedVersion,
    string InstallDir,
    string CurrentExePath);
