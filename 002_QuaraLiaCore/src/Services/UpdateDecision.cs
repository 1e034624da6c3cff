namespace QuaraLia.Core.Services;

/// <summary>What an update check found (see <see cref="MacNodeUpdateChecker"/>).</summary>
public enum UpdateDecision
{
    UpToDate,
    NewerAvailable,
    /// <summary>The check could not prove a newer version (fetch, parse or blank version).</summary>
    CheckFailed,
}
