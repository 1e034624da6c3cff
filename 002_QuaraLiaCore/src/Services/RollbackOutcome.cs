namespace QuaraLia.Core.Services;

/// <summary>Outcome of executing a rollback (see <see cref="RollbackExecutor"/>).</summary>
public enum RollbackOutcome
{
    Swapped,
    InvalidRequest,
    PlatformUnsupported,
    SourceUnavailable,
    SourceTransient,
    MarkerWriteFailed,
    SwapLaunchFailed,
    VersionMismatch,
    ChecksumMismatch,
    RestoredPrevious,
    Failed,
}
