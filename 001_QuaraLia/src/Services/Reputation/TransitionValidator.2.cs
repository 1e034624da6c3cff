using QuaraLia.Core.Models;
using QuaraLia.Models;

namespace QuaraLia.Services.Reputation;

/// <summary>
/// Result of validating a proposed reputation-profile transition.
/// </summary>
public record TransitionResult(
    bool Allowed,
    string? Reason,
    TransitionApprover RequiredApprover);

/// <summary>
/// Validates proposed reputation-profile transitions.
/// </summary>
public static class TransitionValidator
{
    /// <summary>
    /// Validates whether a profile transition is permitted, returning a structured
    /// <see cref="TransitionResult"/> with the gating approver role and, on refusal,
    /// a human-readable reason. Pure domain logic.
    /// </summary>
    public static TransitionResult ValidateTransition(
        ReputationRecord record,
        TrustProfile targetProfile)
    {
        var current = record.Profile;

        // Identical profiles are refused before the Disqualified rule, so
        // Disqualified→Disqualified is rejected too.
        if (current == targetProfile)
        {
            return new TransitionResult(false,
                "Source and target profiles are identical.",
                TransitionApprover.System);
        }

        // Any profile → Disqualified is always allowed.
        if (targetProfile == TrustProfile.Disqualified)
        {
            return new TransitionResult(
                true, null,
                TransitionApprover.Manager);
        }

        // Each case guard pairs a source with one target; any unlisted pair, such as New→Trusted
        // or Disqualified→Probationary, falls to default, so promotion goes one step at a time.
        switch (current)
        {
            case TrustProfile.New when targetProfile == TrustProfile.Probationary:
                return ValidateNewToProbationary(record);

            case TrustProfile.Probationary when targetProfile == TrustProfile.TrustedExecutor:
                return ValidateProbationaryToTrusted(record);

            case TrustProfile.TrustedExecutor when targetProfile == TrustProfile.Probationary:
            case TrustProfile.TrustedExecutor when targetProfile == TrustProfile.New:
                return new TransitionResult(
                    true, null,
                    TransitionApprover.User);

            case TrustProfile.Probationary when targetProfile == TrustProfile.New:
                return new TransitionResult(
                    true, null,
                    TransitionApprover.User);

            // This is the only way out of Disqualified, and its timestamp becomes the cutoff that
            // later incident checks use.
            case TrustProfile.Disqualified when targetProfile == TrustProfile.New:
                // Manual rehabilitation via the operator surface, approved by the User.
                return new TransitionResult(
                    true, null,
                    TransitionApprover.User);

            default:
                return new TransitionResult(false,
                    $"Transition from {current} to {targetProfile} is not allowed.",
                    TransitionApprover.System);
        }
    }

    /// <summary>
    /// Returns the DateTime of the most recent Disqualified→New transition, or
    /// <see cref="DateTime.MinValue"/> when no rehabilitation occurred.
    /// </summary>
    private static DateTime GetRehabilitationCutoff(ReputationRecord record)
    {
        var rehab = record.Transitions.LastOrDefault(
            t => t.To == TrustProfile.New && t.From == TrustProfile.Disqualified);
        // MinValue as the cutoff makes every incident count when no rehabilitation exists.
        return rehab?.Date ?? DateTime.MinValue;
    }

    /// <summary>
    /// New → Probationary requires TasksSucceeded &gt;= 10 and zero high/critical
    /// incidents after the most recent rehab transition.
    /// </summary>
    private static TransitionResult ValidateNewToProbationary(ReputationRecord record)
    {
        // Counts total succeeded tasks over the identity's whole history, including tasks before a
        // rehabilitation; only incidents are reset by the cutoff.
        if (record.TasksSucceeded < 10)
        {
            return new TransitionResult(false,
                $"Requires at least 10 succeeded tasks (current: {record.TasksSucceeded}).",
                TransitionApprover.Manager);
        }

        var cutoff = GetRehabilitationCutoff(record);
        var recentBad = record.Incidents.Count(i =>
            i.Date > cutoff &&
            (i.Severity == IncidentSeverity.High || i.Severity == IncidentSeverity.Critical));

        if (recentBad > 0)
        {
            return new TransitionResult(false,
                $"Must have zero high/critical incidents (current: {recentBad}).",
                TransitionApprover.Manager);
        }

        return new TransitionResult(true, null, TransitionApprover.Manager);
    }

    /// <summary>
    /// Probationary → Trusted requires TasksSucceeded &gt;= 30 and zero high/critical
    /// incidents after the most recent rehab transition.
    /// </summary>
    private static TransitionResult ValidateProbationaryToTrusted(ReputationRecord record)
    {
        // Example: an identity with 29 successes is refused with "current: 29"; at 30 with no
        // post-rehab high/critical incident it passes.
        if (record.TasksSucceeded < 30)
        {
            return new TransitionResult(false,
                $"Requires at least 30 succeeded tasks (current: {record.TasksSucceeded}).",
                TransitionApprover.User);
        }

        var cutoff = GetRehabilitationCutoff(record);
        var recentBad = record.Incidents.Count(i =>
            i.Date > cutoff &&
            (i.Severity == IncidentSeverity.High || i.Severity == IncidentSeverity.Critical));

        if (recentBad > 0)
        {
            return new TransitionResult(false,
                $"Must have zero high/critical incidents (current: {recentBad}).",
                TransitionApprover.User);
        }

        return new TransitionResult(true, null, TransitionApprover.User);
    }
}
