namespace QuaraLia.Core.Mesh;

/// <summary>
/// Completed is the zero value, so an unset outcome reads as success.
/// </summary>
public enum NodeExecOutcome
{
    Completed,
    TimedOut,
    WorkingDirectoryMissing,
    WorkingDirectoryRejected,
    SpawnFailed,
    RefusedByConfig
}
