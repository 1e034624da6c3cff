using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure text-builder for the deploy chat a <c>Deploy</c>-kind gate opens (SELLEVEX23). Never touches
/// IO, git or the network — given the project, the gate-to-gate slice of completed work and any
/// team feedback, it produces the prompt text the chat window pre-fills so a fresh Claude chat can
/// gather that context and finish deploying the project.
/// </summary>
public static class QueueGateDeployPrompt
{
    /// <summary>
    /// Builds the deploy-chat prompt. <paramref name="projectPath"/> names the scope, mentioned in
    /// the opening sentence when non-empty. <paramref name="completedSinceLastGate"/> is the slice
    /// of work this gate covers (the caller computes it via
    /// <see cref="BacklogService.GetFeaturesCompletedSinceLastGate"/>). Notes and reports are
    /// restricted to the ones whose <c>FeatureId</c> is among those completed features.
    /// </summary>
    public static string Build(
        string projectPath,
        IReadOnlyList<BacklogFeature> completedSinceLastGate,
        IReadOnlyList<TeamNote> notes,
        IReadOnlyList<TeamFeedbackReport> reports)
    {
        var sb = new System.Text.StringBuilder();

        // Opening sentence — project path when known.
        sb.Append("Please deploy the project");
        // A whitespace-only path counts as unknown and leaves the sentence as just "Please deploy
        // the project."; otherwise the path is trimmed.
        if (!string.IsNullOrWhiteSpace(projectPath))
            sb.Append(" at ").Append(projectPath.Trim());
        sb.AppendLine(".");
        sb.AppendLine();
        // SELLEVEX23: test before prod. If the repo has a test/staging environment the deploy must target
        // it first and only move to production once the user confirms the test build. The model
        // works this out itself from the project's deploy scripts and contents.
        sb.AppendLine("If the project has a test/staging environment, deploy to test FIRST, wait for the user's confirmation, and only THEN deploy to production. If there is no test version, deploy straight to production. Work out whether a test environment exists yourself from the deploy scripts and the project's contents.");
        sb.AppendLine();

        // "Completed tasks" bullets.
        sb.AppendLine("Tasks completed since the previous gate:");
        // An empty slice still gets the header plus a placeholder bullet, so the model never sees
        // a heading with nothing under it.
        if (completedSinceLastGate.Count == 0)
        {
            sb.AppendLine("- (none recorded)");
        }
        else
        {
            foreach (var f in completedSinceLastGate)
            {
                // A blank title becomes "(untitled)" so each bullet still reads "- {Id}: {title}".
                var title = string.IsNullOrWhiteSpace(f.Title) ? "(untitled)" : f.Title.Trim();
                sb.AppendLine($"- {f.Id}: {title}");
            }
        }
        sb.AppendLine();

        // Filter notes and reports to those tied to a completed task; preserve the caller's order.
        var completedIds = new HashSet<string>(
            completedSinceLastGate.Select(f => f.Id),
            StringComparer.OrdinalIgnoreCase);

        // Notes without a FeatureId are always dropped. Matching is case-insensitive, so a note on
        // "abc" is kept for a completed feature "ABC".
        var keptNotes = notes
            .Where(n => !string.IsNullOrEmpty(n.FeatureId) && completedIds.Contains(n.FeatureId!))
            .ToList();
        var keptReports = reports
            .Where(r => !string.IsNullOrEmpty(r.FeatureId) && completedIds.Contains(r.FeatureId!))
            .ToList();

        sb.AppendLine("Team comments:");
        // The placeholder appears only when both filtered lists are empty. A single kept note or
        // report replaces it.
        if (keptNotes.Count == 0 && keptReports.Count == 0)
        {
            sb.AppendLine("No comments from the team.");
        }
        else
        {
            foreach (var n in keptNotes)
            {
                var who = string.IsNullOrWhiteSpace(n.SourceRole) ? "team" : n.SourceRole.Trim();
                sb.AppendLine($"- [{who}] {n.Message.Trim()}");
            }

            foreach (var r in keptReports)
            {
                // Falling back to FeatureId always gives a non-empty headline, because the filter
                // above kept only reports with a FeatureId.
                var headline = string.IsNullOrWhiteSpace(r.FeatureTitle) ? r.FeatureId : r.FeatureTitle!.Trim();
                sb.AppendLine(
                    $"- Summary for {r.FeatureId} ({headline}): {r.SuccessfulPhases}/{r.TotalPhases} phases succeeded, " +
                    $"{r.FailedPhases} failed, {r.TotalReviewRounds} review rounds, {r.ChangedFilesCount} files changed.");
                // The Issues line is written only when there are issues. It is indented two spaces
                // so it reads as part of the bullet above.
                if (r.Issues.Count > 0)
                    sb.AppendLine($"  Issues: {string.Join("; ", r.Issues)}");
            }
        }

        return sb.ToString();
    }
}
