namespace QuaraLia.Core.Mesh;

/// <summary>
/// Why this node can or cannot run the Team Pipeline, as advertised in its descriptor. Unknown is
/// never the default.
/// </summary>
public enum TeamPipelineReason
{
    Eligible,
    FlagOff,
    NoRunnableCli,
    LockHeldByAnotherHost,
    ConstructionFailed,
    CliInstalledRestartPending,
    Unknown
}
