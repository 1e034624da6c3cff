namespace QuaraLia.Core.Services;

/// <summary>Outcome of assigning a project's home machine (see <see cref="SetHomeResult"/>).</summary>
public enum SetHomeOutcome
{
    /// <summary>The home was assigned or replaced.</summary>
    Ok,
    /// <summary>The project already had this home.</summary>
    Unchanged,
    /// <summary>The project is homed to another machine and force was not set.</summary>
    RefusedConflict,
    /// <summary>The target is not known.</summary>
    RefusedUnknown,
}
