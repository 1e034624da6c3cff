using System;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Result of <see cref="ProfileCatalogService.TrySetProviderHome"/>. Carries an
/// outcome discriminator (so the API endpoint can map to the right HTTP status)
/// plus the resulting home assignment (so the endpoint response can show the
/// new state without a second roundtrip).
/// </summary>
public record SetHomeResult(
    SetHomeOutcome Outcome,
    bool Changed,
    string? HomeMachineId,
    string? HomeMachineName,
    DateTime? AssignedAtUtc)
{
    /// <summary>
    /// One shared instance serves every unknown-target refusal. The record has only init-only
    /// positional properties, so callers cannot alter it, and all home fields are null because
    /// nothing was assigned.
    /// </summary>
    public static SetHomeResult RefusedUnknown { get; } =
        new(SetHomeOutcome.RefusedUnknown, Changed: false,
            HomeMachineId: null, HomeMachineName: null, AssignedAtUtc: null);
}
