/*
 * Represents the result of a machine enrollment attempt as an outcome plus optional detail text,
 * built through static factories that decide which outcomes carry detail.
 */
namespace QuaraLia.Services;

/// <summary>Outcome and optional detail of a machine enrollment attempt.</summary>
public readonly record struct MachineEnrollmentResult(
    MachineEnrollmentOutcome Outcome,
    string? Detail)
{
    public static MachineEnrollmentResult NotAuthenticated() =>
        new(MachineEnrollmentOutcome.NotAuthenticated, null);

    public static MachineEnrollmentResult AlreadyEnrolled() =>
        new(MachineEnrollmentOutcome.AlreadyEnrolled, null);

    public static MachineEnrollmentResult Enrolled(string? detail = null) =>
        new(MachineEnrollmentOutcome.Enrolled, detail);

    /// <summary>
    /// Failed is the only factory that requires detail; NotAuthenticated and AlreadyEnrolled always
    /// pass null.
    /// </summary>
    public static MachineEnrollmentResult Failed(string detail) =>
        new(MachineEnrollmentOutcome.Failed, detail);
}
