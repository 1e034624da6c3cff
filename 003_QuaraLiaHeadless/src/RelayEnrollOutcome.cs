using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// Outcome of a <c>machine.enroll</c> invocation, returned by <see cref="RelayLinkController"/>.
/// </summary>
public sealed record RelayEnrollOutcome(string? ProfileId, string? MachineId, string? Error)
{
    /// <summary>
    /// Success depends only on Error being null. Ok never sets an error and Fail always does, so
    /// ids are present exactly when Success is true.
    /// </summary>
    public bool Success => Error is null;

    public static RelayEnrollOutcome Ok(string profileId, string machineId) => new(profileId, machineId, null);
    public static RelayEnrollOutcome Fail(string error) => new(null, null, error);
}
