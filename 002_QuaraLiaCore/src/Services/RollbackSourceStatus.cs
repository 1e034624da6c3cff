namespace QuaraLia.Core.Services;

/// <summary>Result of pre-checking a rollback source.</summary>
public enum RollbackSourceStatus
{
    Ready,
    Unavailable,
    TransientError,
}
