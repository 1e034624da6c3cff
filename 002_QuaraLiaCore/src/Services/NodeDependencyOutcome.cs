namespace QuaraLia.Core.Services;

/// <summary>Outcome of installing or updating a node dependency.</summary>
public enum NodeDependencyOutcome
{
    Unknown,
    Installed,
    Updated,
    AlreadyUpToDate,
    Unsupported,
    Failed,
}
