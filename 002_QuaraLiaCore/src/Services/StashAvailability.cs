namespace QuaraLia.Core.Services;

/// <summary>Whether the .rollback stash can be restored.</summary>
public enum StashAvailability
{
    Absent,
    /// <summary>Present but stamped as already restored.</summary>
    Consumed,
    Usable,
}
