/*
 * Decides whether a reputation record may move from its current trust profile to a target one. The
 * result says whether the move is allowed, gives a reason when it is refused, and names which
 * approver owns the decision. ValidateTransition first handles identical profiles and quarantine
 * targets, then matches explicit profile pairs. Promotions go to helpers that check a
 * succeeded-task threshold and then count high or critical incidents since the last release from
 * quarantine. Any pair not listed is refused by the system.
 */
using System;
using System.Linq;
using QuaraLia.Models;

namespace QuaraLia.Services.Reputation;

public static class TransitionValidator
{
    public static TransitionResult ValidateTransition(ReputationRecord record, QuaraLia.Core.Models.TrustProfile targetProfile)
    {
        var current = record.Profile;
        // This check runs before the quarantine rule, so Quarantined to Quarantined is refused
        // rather than approved.
        if (current == targetProfile)
            return new TransitionResult(false, "Source and target profiles are identical.", TransitionApprover.System);

        // Any other profile may be moved into quarantine, and only a manager's approval is needed.
        if (targetProfile == QuaraLia.Core.Models.TrustProfile.Quarantined)
            return new TransitionResult(true, null, TransitionApprover.Manager);

        if ((current == QuaraLia.Core.Models.TrustProfile.New
                && targetProfile == QuaraLia.Core.Models.TrustProfile.Probationary))
        {
            return ValidateNewToProbationary(record);
        }
        if ((current == QuaraLia.Core.Models.TrustProfile.Probationary
                && targetProfile == QuaraLia.Core.Models.TrustProfile.Trusted))
        {
            return ValidateProbationaryToTrusted(record);
        }
        // Leaving quarantine only leads back to New, and the date of this transition later becomes
        // the rehabilitation cutoff.
        if ((current == QuaraLia.Core.Models.TrustProfile.Quarantined
                && targetProfile == QuaraLia.Core.Models.TrustProfile.New))
        {
            return new TransitionResult(true, null, TransitionApprover.User);
        }
        if ((current == QuaraLia.Core.Models.TrustProfile.Probationary
                && targetProfile == QuaraLia.Core.Models.TrustProfile.New))
        {
            return new TransitionResult(true, null, TransitionApprover.User);
        }
        if ((current == QuaraLia.Core.Models.TrustProfile.Trusted
                && targetProfile == QuaraLia.Core.Models.TrustProfile.Probationary))
        {
            return new TransitionResult(true, null, TransitionApprover.User);
        }
        if ((current == QuaraLia.Core.Models.TrustProfile.Trusted
                && targetProfile == QuaraLia.Core.Models.TrustProfile.New))
        {
            return new TransitionResult(true, null, TransitionApprover.User);
        }

        // Pairs not listed above, such as New to Trusted or Quarantined to Probationary, are
        // refused here, so promotions take one step at a time.
        return new TransitionResult(false,
            $"Transition from {current} to {targetProfile} is not allowed.",
            TransitionApprover.System);
    }

    private static DateTime GetRehabilitationCutoff(ReputationRecord record)
    {
        // LastOrDefault takes the last matching entry in list order, not the latest by date, so
        // the result is the most recent exit only if Transitions are stored in time order.
        var lastQuarantineExit = record.Transitions
            .Where(t => t.To == QuaraLia.Core.Models.TrustProfile.New
                     && t.From == QuaraLia.Core.Models.TrustProfile.Quarantined)
            .LastOrDefault();

        // With no quarantine exit on record, MinValue makes every incident count. An incident
        // dated exactly at the cutoff is excluded because the comparison is strict.
        return lastQuarantineExit?.Date ?? DateTime.MinValue;
    }

    private static TransitionResult ValidateNewToProbationary(ReputationRecord record)
    {
        // The task count is checked first, so a record with 9 successes is refused with "current:
        // 9" even if it also has incidents.
        if (record.TasksSucceeded < 10)
            return new TransitionResult(false,
                $"Requires at least 10 succeeded tasks (current: {record.TasksSucceeded}).",
                TransitionApprover.Manager);

        var cutoff = GetRehabilitationCutoff(record);
        var highCriticalCount = record.Incidents
            .Count(i => i.Date > cutoff
                     && (i.Severity == IncidentSeverity.High || i.Severity == IncidentSeverity.Critical));
        if (highCriticalCount > 0)
            return new TransitionResult(false,
                $"Must have zero high/critical incidents (current: {highCriticalCount}).",
                TransitionApprover.Manager);

        return new TransitionResult(true, null, TransitionApprover.Manager);
    }

    private static TransitionResult ValidateProbationaryToTrusted(ReputationRecord record)
    {
        // This follows the same rules as the New to Probationary check, but the threshold is 30
        // and the user is the approver.
        if (record.TasksSucceeded < 30)
            return new TransitionResult(false,
                $"Requires at least 30 succeeded tasks (current: {record.TasksSucceeded}).",
                TransitionApprover.User);

        var cutoff = GetRehabilitationCutoff(record);
        var highCriticalCount = record.Incidents
            .Count(i => i.Date > cutoff
                     && (i.Severity == IncidentSeverity.High || i.Severity == IncidentSeverity.Critical));
        if (highCriticalCount > 0)
            return new TransitionResult(false,
                $"Must have zero high/critical incidents (current: {highCriticalCount}).",
                TransitionApprover.User);

        return new TransitionResult(true, null, TransitionApprover.User);
    }
}
