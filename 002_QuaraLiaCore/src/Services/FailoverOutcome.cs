namespace QuaraLia.Core.Services;

/// <summary>Result of an attempt to fail over to another model.</summary>
public enum FailoverOutcome
{
    /// <summary>
    /// Anything other than Switched means the session stays on its current model.
    /// </summary>
    Switched,
    AllModelsDead,
    NoLadderMatch,
    CapReached,
}
