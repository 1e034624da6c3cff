namespace QuaraLia.Services;
/// <summary>What happened when the one-time "add this Mac" check ran.</summary>
public enum MachineEnrollmentOutcome
{
    /// <summary>Nobody is signed in, so there was nothing to do.</summary>
    NotAuthenticated,
    /// <summary>This Mac was already reported to the Boss.</summary>
    AlreadyEnrolled,
    /// <summary>This Mac was just added to the signed-in account.</summary>
    Enrolled,
    /// <summary>The check ran but could not be completed.</summary>
    Failed
}
