namespace QuaraLia.Core.Services;

/// <summary>The verdict of <see cref="MacNodeRollbackDecider.Decide"/>.</summary>
public enum MacRollbackVerdict
{
    /// <summary>Not crash-looping and not banned: nothing to do.</summary>
    NotLooping,
    /// <summary>Looping or banned, but no usable .rollback stash: refuse.</summary>
    NoUsableStash,
    RollBack,
}
