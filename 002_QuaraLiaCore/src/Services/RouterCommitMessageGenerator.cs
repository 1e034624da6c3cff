using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed class RouterCommitMessageGenerator : ICommitMessageGenerator
{
    private readonly LlmRoleRouter? _router;
    private readonly string _featureTitle;
    // Optional Claude one-shot fallback, used when the routed model fails or exceeds its budget.
    private readonly Func<string, string?, CancellationToken, Task<string>>? _claudeOneShot;
    // Optional activity tracker so the generation shows up alongside other running work.
    private readonly CommitMessageActivityTracker? _tracker;
    // Resolves a machine id to a display name for activity labels.
    private readonly Func<string, string?>? _machineNameResolver;

    public RouterCommitMessageGenerator(LlmRoleRouter? router, string featureTitle,
        Func<string, string?, CancellationToken, Task<string>>? claudeOneShot = null,
        CommitMessageActivityTracker? tracker = null,
        Func<string, string?>? machineNameResolver = null)
    {
        _router = router;
        _featureTitle = featureTitle;
        _claudeOneShot = claudeOneShot;
        _tracker = tracker;
        _machineNameResolver = machineNameResolver;
    }

    // Without a router: the deterministic template. With a router: the model's message, or null
    // when the model yields nothing or fails.
    public async Task<string?> GenerateAsync(string workingDir, string stagedDiff, CancellationToken ct)
    {
        // Without a router the template is returned, and no activity is tracked.
        if (_router is null) return DeterministicFallback(stagedDiff);
        // Disposing at method exit keeps the activity open through any Claude fallback.
        using var activity = _tracker?.BeginGeneration(GenerationLabel(workingDir));
        // These are set inside the fallback lambda. It runs only if the router actually invokes
        // the fallback.
        var fellBack = false;
        var fellBackReason = "";
        try
        {
            var prompt = BuildPrompt(stagedDiff);
            string? message;
            try
            {
                // Budgeted: a model that hangs at generation start no longer costs its full
                // network timeout per commit. The Claude fallback on budget overrun runs
                // OUTSIDE the budget.
                message = await RoleBudgets.RunWithBudgetAsync(_router, RoleKind.Changelog, prompt,
                    TimeSpan.FromSeconds(60), ct,
                    tok => _router.GenerateWithFallbackAsync(RoleKind.Changelog, prompt, null,
                        _claudeOneShot is null ? null : () => { fellBack = true; fellBackReason = "offline / breaker open or model-side"; return _claudeOneShot(prompt, null, tok); }, tok));
            }
            catch (RoleBudgetExceededException) when (_claudeOneShot is not null && !ct.IsCancellationRequested)
            {
                // Budget exceeded: fall back to Claude with its own 60-second limit.
                CoreDiagnostics.Log("LLM_ROUTER", $"Role '{RoleKind.Changelog}' exceeded its budget — falling back to Claude for {workingDir}");
                // The linked token makes caller cancellation still stop the Claude call, on top of
                // its own 60-second limit.
                using var claudeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                claudeCts.CancelAfter(TimeSpan.FromSeconds(60));
                message = await _claudeOneShot(prompt, null, claudeCts.Token);
                fellBack = true;
                fellBackReason = "budget exceeded";
            }
            if (string.IsNullOrWhiteSpace(message)) return null;   // empty result
            message = message.Trim();
            // Record the fallback only AFTER a non-empty result actually came back.
            if (fellBack) CoreDiagnostics.Log("LLM_ROUTER", GenerationLabel(workingDir, fellBackToClaude: true, fallbackReason: fellBackReason));
            // Append the truncation disclosure to the body when the diff would be truncated.
            if (SweepDisclosure.WouldTruncate(stagedDiff))
                message += "\n\n" + SweepDisclosure.BuildBodyDisclosureLine(SweepDisclosure.CountFilesInDiff(stagedDiff));
            return message;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Reached by any failure, including the Claude call timing out on its own 60-second
            // limit. Transport failures are told apart only by the exception message text.
            var kind = NodeTransportFailureClassifier.IsTransportFailure(ex.Message) ? "offline / breaker open" : "failed (model-side)";
            string nodeLabel;
            try
            {
                // Resolution can itself throw, so it is guarded and falls back to the role label.
                var ownerId = _router.ResolveTarget(RoleKind.Changelog).MachineId;
                nodeLabel = !string.IsNullOrEmpty(ownerId) ? "node " + ownerId : "role '" + RoleKind.Changelog + "'";
            }
            catch { nodeLabel = "role '" + RoleKind.Changelog + "'"; }
            // Surface the cause so a missing commit message is diagnosable.
            CoreDiagnostics.Log("LLM_ROUTER", $"{nodeLabel} {kind} -> commit message for {workingDir} degraded to null: {ex.Message}");
            return null;
        }
    }

    // Used when no router is configured: a template subject from the feature title, plus the
    // truncation disclosure line as the body when the diff would be truncated.
    private string DeterministicFallback(string stagedDiff)
    {
        // A blank feature title becomes "backlog task", giving "Complete: backlog task".
        var title = string.IsNullOrWhiteSpace(_featureTitle) ? "backlog task" : _featureTitle.Trim();
        var message = "Complete: " + title;
        if (SweepDisclosure.WouldTruncate(stagedDiff))
            message += "\n\n" + SweepDisclosure.BuildBodyDisclosureLine(SweepDisclosure.CountFilesInDiff(stagedDiff));
        return message;
    }

    // Subject label: the working dir's leaf folder, else the feature title, else a placeholder.
    private string SubjectLabel(string workingDir)
    {
        if (!string.IsNullOrWhiteSpace(workingDir))
        {
            // Trailing separators are trimmed first, so "C:\work\repo\" gives "repo". A root-only
            // path trims to empty and falls through to the title.
            var trimmed = workingDir.TrimEnd('\\', '/');
            var slash = trimmed.LastIndexOfAny(new[] { '/', '\\' });
            var leaf = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
            if (!string.IsNullOrWhiteSpace(leaf)) return leaf;
        }
        if (!string.IsNullOrWhiteSpace(_featureTitle)) return _featureTitle.Trim();
        return "commit message";
    }

    // Activity label for the tracker and the fallback log: the subject, described with the
    // resolved changelog target. Without a router, or when resolution fails, just the subject.
    private string GenerationLabel(string workingDir, bool fellBackToClaude = false, string? fallbackReason = null)
    {
        var subject = SubjectLabel(workingDir);
        if (_router is null) return subject;
        try
        {
            var target = _router.ResolveTarget(RoleKind.Changelog);
            var cognit = _router.ResolveCognit(RoleKind.Changelog);
            return CognitActivityTracker.DescribeGeneration(subject, RoleKind.Changelog, target, cognit, fellBackToClaude, fallbackReason, _machineNameResolver);
        }
        catch { return subject; }
    }

    private static string BuildPrompt(string diff)
    {
        // Count files BEFORE the two truncation passes below (line-count, then char-count) run.
        var truncatedFiles = SweepDisclosure.CountFilesInDiff(diff);
        // Both values come from the untruncated diff, so the notice reports the full file count.
        var diffTruncated = SweepDisclosure.WouldTruncate(diff);
        var lines = diff.Split('\n');
        // Both passes can apply. A 300-line diff keeps 200 lines and a marker, and is then
        // char-cut at 20000 if still longer.
        if (lines.Length > 200) diff = string.Join('\n', lines.Take(200)) + "\n... (truncated)";
        if (diff.Length > 20000) diff = diff[..OpenAiCompatibleService.SafeCutLength(diff, 20000)] + "\n... (truncated)";
        // One line, placed before the diff.
        var disclosure = diffTruncated
            ? SweepDisclosure.BuildPromptTruncationNotice(truncatedFiles) + "\n"
            : "";
        // The disclosure line, when present, sits after the instructions and before the blank line
        // and diff.
        return "Generate a concise git commit message for the following staged diff.\n" +
               "Output ONLY the commit message — no explanations, no markdown fences.\n" +
               "Use an imperative subject line under 72 characters; add a short body only if needed.\n" +
               disclosure + "\n" + diff;
    }
}
