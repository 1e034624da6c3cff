namespace QuaraLia.Core.Services;

/// <summary>Outcome of one idle-gated update attempt (see <see cref="MacNodeIdleGatedUpdater"/>).</summary>
public enum UpdateApplyOutcome
{
    /// <summary>No newer version, or the check failed: nothing to apply.</summary>
    NotNeeded,
    /// <summary>The node was busy; the retry timer will try again.</summary>
    Deferred,
    /// <summary>The installer was launched.</summary>
    Applied,
    /// <summary>The installer could not be launched.</summary>
    Failed,
}
