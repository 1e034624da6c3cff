using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Outcome of a user answer attempt. Transport hosts map the categorical
/// error to their own status codes (IPC: int codes; MCP: HTTP 404/409/500;
/// WebUI: inline).
/// </summary>
public readonly record struct AnswerQuestionOutcome(
	bool Ok,
	AnswerQuestionError? Error,
	string? ErrorMessage,
	string? Status);

/// <summary>
/// Shared logic for resolving a user answer to a feature awaiting input.
/// Transport-agnostic — called by IPC (TeamService), MCP (ExecutionApi), and WebUI.
///
/// Covers these cases:
///   1. Dev question / stuck proposal. The answer is routed to the orchestrator,
///      which owns these questions.
///   2. If the orchestrator pipeline currently owns the feature, the answer is rejected
///      and the orchestrator resumes on its next cycle.
///   3. Any other awaited input (e.g. planner question, post-iCPO confirmation). The
///      planner session is resumed, or restarted with the answer appended to the user
///      context; on failure the previous awaiting state is restored.
///
/// One resolver instead of two code paths that condition differently for the same bug.
/// </summary>
public static class TeamQuestionResolver
{
	/// <summary>
	/// Apply a user answer to a feature awaiting input.
	/// </summary>
	public static AnswerQuestionOutcome ApplyAnswer(
		BacklogService backlog,
		PlannerService planner,
		TeamOrchestratorService? orchestrator,
		string featureId,
		string answer,
		int maxAnswerLength)
	{
		// Checked before any lookup so that an oversized answer never touches backlog state.
		if (answer.Length > maxAnswerLength)
		{
			return new AnswerQuestionOutcome(false, AnswerQuestionError.AnswerTooLarge,
				$"Answer too large ({answer.Length} chars, max {maxAnswerLength})", null);
		}

		// Read outside the modify lock only to pick a route. If the feature is missing, this falls
		// through to the NotFound result below.
		var preCheck = backlog.GetFeatureById(featureId);
		if (preCheck != null && preCheck.AwaitingReason == AwaitingUserReason.DevQuestion)
		{
			// With no orchestrator, routed is false and the caller gets NotAwaitingInput.
			var routed = orchestrator?.AnswerDevQuestion(featureId, answer) == true;
			return routed
				? new AnswerQuestionOutcome(true, null, null, "InProgress")
				: new AnswerQuestionOutcome(false, AnswerQuestionError.NotAwaitingInput,
					"Feature is not awaiting a dev question", null);
		}

		if (preCheck != null && preCheck.AwaitingReason == AwaitingUserReason.StuckProposal)
		{
			// A stuck proposal is resolved by feature id alone, so the answer text is not passed
			// on.
			var routed = orchestrator?.ResolveStuckProposal(featureId) == true;
			return routed
				? new AnswerQuestionOutcome(true, null, null, "InProgress")
				: new AnswerQuestionOutcome(false, AnswerQuestionError.NotAwaitingInput,
					"Feature is not awaiting a stuck proposal", null);
		}

		if (orchestrator?.GetActiveFeatureId() == featureId)
		{
			return new AnswerQuestionOutcome(false, AnswerQuestionError.OrchestratorOwns,
				"Feature is currently being processed by orchestrator", null);
		}

		string? originalQuestion = null;
		AwaitingUserReason? originalReason = null;
		var applied = false;
		// The state is re-checked inside the modify, because it may change after the pre-check.
		// The original question and reason are captured so the catch block can restore them.
		backlog.ModifyFeature(featureId, f =>
		{
			if (f.Status != FeatureStatus.AwaitingUser || !f.NeedsUserInput)
				return;
			if (f.AwaitingReason is AwaitingUserReason.DevQuestion or AwaitingUserReason.StuckProposal)
				return;
			applied = true;
			originalQuestion = f.PlannerQuestion;
			originalReason = f.AwaitingReason;
			f.NeedsUserInput = false;
			f.PlannerQuestion = null;
			f.AwaitingReason = null;
			f.Status = FeatureStatus.Planning;
		});

		var feature = backlog.GetFeatureById(featureId);
		if (feature == null)
		{
			return new AnswerQuestionOutcome(false, AnswerQuestionError.NotFound,
				"Feature not found", null);
		}

		// Both results carry NotAwaitingInput. Only the message differs, depending on whether the
		// status still looks like an input cycle.
		if (!applied)
		{
			if (feature.Status != FeatureStatus.AwaitingUser &&
				feature.Status != FeatureStatus.Planning)
			{
				return new AnswerQuestionOutcome(false, AnswerQuestionError.NotAwaitingInput,
					$"Feature is not awaiting user input (status: {feature.Status})", null);
			}
			return new AnswerQuestionOutcome(false, AnswerQuestionError.NotAwaitingInput,
				"Feature was picked up by orchestrator", null);
		}

		string? originalUserContext = null;
		var contextModified = false;
		try
		{
			// A false return means the session could not be resumed. Planning then restarts
			// without a session id, and the answer is appended to UserContext, e.g. "A" plus
			// answer "B" gives "A\nB".
			if (!planner.ResumePlanning(feature, answer))
			{
				planner.StopPlanning(feature.Id);

				backlog.ModifyFeature(featureId, f =>
				{
					f.PlannerSessionId = null;
					originalUserContext = f.UserContext;
					// Lets the catch block restore UserContext only when this step actually
					// changed it.
					contextModified = true;
					f.UserContext = string.IsNullOrEmpty(f.UserContext)
						? answer
						: f.UserContext + "\n" + answer;
				});

				// Re-read so that StartPlanning sees the cleared session id and the extended
				// context.
				feature = backlog.GetFeatureById(featureId);
				if (feature == null)
				{
					return new AnswerQuestionOutcome(false, AnswerQuestionError.NotFound,
						"Feature not found", null);
				}

				planner.StartPlanning(feature, null);
			}

			return new AnswerQuestionOutcome(true, null, null, "Planning");
		}
		catch (Exception ex)
		{
			// Puts the feature back into its awaiting state with the captured question, so the
			// user can answer again.
			planner.StopPlanning(featureId);

			backlog.ModifyFeature(featureId, f =>
			{
				f.Status = FeatureStatus.AwaitingUser;
				f.NeedsUserInput = true;
				f.PlannerQuestion = originalQuestion;
				f.AwaitingReason = originalReason;
				if (contextModified)
				{
					f.UserContext = originalUserContext;
				}
			});

			return new AnswerQuestionOutcome(false, AnswerQuestionError.PlanningRestartFailed,
				ex.Message, null);
		}
	}
}
