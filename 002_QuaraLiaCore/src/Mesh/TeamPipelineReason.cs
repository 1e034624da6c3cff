namespace QuaraLia.Core.Mesh;

/// <summary>
/// Up is the zero value; Unknown comes last and is never the default.
/// </summary>
public enum TeamPipelineReason
{
    Up,
    FlagOff,
    NoRunnableCli,
    LockHeldByAnotherHost,
    ConstructionFailed,
    CliInstalledRestartPending,
    Unknown
}
