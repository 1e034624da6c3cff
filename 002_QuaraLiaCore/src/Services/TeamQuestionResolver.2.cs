using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public readonly record struct AnswerQuestionOutcome(bool Ok, AnswerQuestionError? Error, string? ErrorMessage, string? Status);

/// <summary>
/// Strategies for resolving a pending question on a feature, depending on
/// whether it was a dev question, a stuck-proposal escalation, or an idle
/// planner question.
/// </summary>
public static class TeamQuestionResolver
{
    /// <summary>
    /// Applies a user answer to a feature currently in AwaitingUser state.
    /// </summary>
    public static AnswerQuestionOutcome ApplyAnswer(
        BacklogService backlog,
        PlannerService planner,
        TeamOrchestratorService? orchestrator,
        string featureId,
        string answer,
        int maxAnswerLength)
    {
        // A feature waiting on a dev question or stuck proposal belongs to the orchestrator and is
        // never eligible for a planner restart.
        bool EligibleForRestart(BacklogFeature f)
        {
            if (f.Status != FeatureStatus.AwaitingUser || !f.NeedsUserInput) return false;
            // Don't restart a planner if the awaiting reason belongs to the orchestrator
            return f.AwaitingReason is not (AwaitingUserReason.DevQuestion or AwaitingUserReason.StuckProposal);
        }

        // Length is checked before any lookup, so an oversized answer is rejected even for an
        // unknown feature.
        if (answer.Length > maxAnswerLength)
            return new(false, AnswerQuestionError.AnswerTooLarge,
                $"Answer too large ({answer.Length} chars, max {maxAnswerLength})", null);

        var feature = backlog.GetFeatureById(featureId);
        // A null feature fails both reason checks and falls through to the NotFound result after
        // the modify step.
        if (feature?.AwaitingReason == AwaitingUserReason.DevQuestion)
        {
            // A null orchestrator counts as not resolved.
            bool orchestratorResolved = orchestrator?.AnswerDevQuestion(featureId, answer) ?? false;
            if (!orchestratorResolved)
                return new(false, AnswerQuestionError.NotAwaitingInput,
                    "Feature is not awaiting a dev question", null);
            return new(true, null, null, "InProgress");
        }

        if (feature?.AwaitingReason == AwaitingUserReason.StuckProposal)
        {
            // The answer text is not passed on here; any answer resolves the stuck proposal.
            bool orchestratorResolved = orchestrator?.ResolveStuckProposal(featureId) ?? false;
            if (!orchestratorResolved)
                return new(false, AnswerQuestionError.NotAwaitingInput,
                    "Feature is not awaiting a stuck proposal", null);
            return new(true, null, null, "InProgress");
        }

        if (orchestrator?.GetActiveFeatureId() == featureId)
            return new(false, AnswerQuestionError.OrchestratorOwns,
                "Feature is currently being processed by orchestrator", null);

        // Clear question and set to Planning state so orchestrator can't grab it after restart
        string? originalQuestion = null;
        AwaitingUserReason? originalReason = null;
        bool applied = false;
        // Eligibility is re-checked inside the callback rather than trusting the earlier read, and
        // the prior question and reason are captured there for rollback.
        backlog.ModifyFeature(featureId, f =>
        {
            if (!EligibleForRestart(f)) return;
            applied = true;
            originalQuestion = f.PlannerQuestion;
            originalReason = f.AwaitingReason;
            f.NeedsUserInput = false;
            f.PlannerQuestion = null;
            f.AwaitingReason = null;
            f.Status = FeatureStatus.Planning;
        });

        feature = backlog.GetFeatureById(featureId);
        if (feature == null)
            return new(false, AnswerQuestionError.NotFound, "Feature not found", null);

        if (!applied)
        {
            // A feature already in NotStarted or Planning was moved on by someone else; any other
            // status was never awaiting input.
            if (feature.Status is not (FeatureStatus.NotStarted or FeatureStatus.Planning))
                return new(false, AnswerQuestionError.NotAwaitingInput,
                    $"Feature is not awaiting user input (status: {feature.Status})", null);
            return new(false, AnswerQuestionError.NotAwaitingInput,
                "Feature was picked up by orchestrator", null);
        }

        string? originalUserContext = null;
        bool contextModified = false;
        try
        {
            // If the existing session cannot be resumed, it is stopped and a fresh session is
            // started with the answer carried in UserContext.
            bool resumed = planner.ResumePlanning(feature, answer);
            if (!resumed)
            {
                planner.StopPlanning(feature.Id);

                // Start a fresh planning session with the answer appended to UserContext.
                backlog.ModifyFeature(featureId, f =>
                {
                    // The original captured here is restored by the catch path.
                    f.PlannerSessionId = null;
                    originalUserContext = f.UserContext;
                    contextModified = true;
                    // For example, UserContext "A" with answer "B" becomes "A\nB"; a null or empty
                    // context becomes just "B".
                    f.UserContext = string.IsNullOrEmpty(f.UserContext)
                        ? answer
                        : f.UserContext + "\n" + answer;
                });

                feature = backlog.GetFeatureById(featureId);
                if (feature == null)
                    return new(false, AnswerQuestionError.NotFound, "Feature not found", null);

                planner.StartPlanning(feature);
            }
            // Both the resumed and the fresh-start paths report "Planning".
            return new(true, null, null, "Planning");
        }
        catch (Exception ex)
        {
            // Any exception from resume, stop, modify or start lands here and puts the feature
            // back to AwaitingUser.
            planner.StopPlanning(featureId);
            // Restore the awaiting state; UserContext is only restored if it was
            // modified, otherwise it would wipe unrelated UserContext.
            backlog.ModifyFeature(featureId, f =>
            {
                f.Status = FeatureStatus.AwaitingUser;
                f.NeedsUserInput = true;
                // Rollback to the state before this call (may be an older question).
                f.PlannerQuestion = originalQuestion;
                f.AwaitingReason = originalReason;
                if (contextModified)
                    f.UserContext = originalUserContext;
            });
            return new(false, AnswerQuestionError.PlanningRestartFailed, ex.Message, null);
        }
    }
}
