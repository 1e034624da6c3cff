namespace QuaraLia.Core.Mesh;

/// <summary>
/// Ready is the zero value, so an unset verdict reads as ready; Unknown comes last and must be
/// assigned explicitly.
/// </summary>
public enum PreflightVerdict
{
    Ready,
    Stale,
    Dirty,
    Conflicted,
    NotARepo,
    Missing,
    Unknown
}
