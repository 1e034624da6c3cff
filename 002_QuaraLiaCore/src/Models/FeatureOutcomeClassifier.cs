namespace QuaraLia.Core.Models;

/// <summary>
/// Derives a user-visible <see cref="FeatureOutcome"/> from a feature's recorded
/// status + phase statuses. Pure functions over the model; no I/O.
/// </summary>
public static class FeatureOutcomeClassifier
{
    public static FeatureOutcome Classify(BacklogFeature f)
    {
        // Cancelled is checked before any phase, so a cancelled feature with failed phases still
        // reads Cancelled.
        if (f.Status == FeatureStatus.Cancelled)
            return FeatureOutcome.Cancelled;

        var phases = f.Phases;
        if (phases is not null)
        {
            bool reviewCap = false;
            foreach (var ph in phases)
            {
                // Returning at the first Failed phase lets failure outrank a review cap seen
                // earlier or later in the list.
                if (ph.Status == PhaseStatus.Failed)
                    return FeatureOutcome.PartiallyFailed;
                if (ph.Status == PhaseStatus.MaxReviewReached)
                    reviewCap = true;
            }
            if (reviewCap)
                return FeatureOutcome.ReviewCapReached;
        }

        return FeatureOutcome.CleanSuccess;
    }

    /// <summary>
    /// Envelope classification for an epic. An epic has no execution of its own;
    /// its outcome is derived from its children. Empty children → falls back to
    /// the epic's own classification. The most severe child outcome wins:
    /// PartiallyFailed > ReviewCapReached > Cancelled > CleanSuccess.
    /// </summary>
    public static FeatureOutcome ClassifyEpic(BacklogFeature epic, IReadOnlyList<BacklogFeature> children)
    {
        if (children == null || children.Count == 0)
            return Classify(epic);

        // Starting at CleanSuccess with a strict greater-than keeps the first child seen on ties.
        // The epic's own status is ignored once it has children.
        var worst = FeatureOutcome.CleanSuccess;
        foreach (var child in children)
        {
            var c = Classify(child);
            if (Severity(c) > Severity(worst))
                worst = c;
        }
        return worst;
    }

    /// <summary>
    /// Any outcome not listed ranks 0, so it can never replace the starting CleanSuccess.
    /// </summary>
    private static int Severity(FeatureOutcome o) => o switch
    {
        FeatureOutcome.PartiallyFailed  => 3,
        FeatureOutcome.ReviewCapReached => 2,
        FeatureOutcome.Cancelled        => 1,
        _                                => 0,
    };

    /// <summary>True when the outcome should surface attention (red/amber band).</summary>
    public static bool NeedsAttention(FeatureOutcome o)
        => o is FeatureOutcome.PartiallyFailed or FeatureOutcome.ReviewCapReached;

    /// <summary>
    /// Auto-commit must not run on a non-clean outcome: true for every outcome
    /// other than a clean success.
    /// </summary>
    public static bool BlocksAutoCommit(FeatureOutcome o) => o != FeatureOutcome.CleanSuccess;

    /// <summary>Count of phases with a specific status. Null-safe.</summary>
    public static int CountPhases(BacklogFeature f, PhaseStatus s)
    {
        var phases = f.Phases;
        if (phases is null) return 0;
        int n = 0;
        foreach (var ph in phases)
            if (ph.Status == s) n++;
        return n;
    }

    /// <summary>
    /// Phases that need the user's attention — Failed, or review-capped
    /// (MaxReviewReached). Each carries a short Title (the phase's specific
    /// scope) and Reason so the Needs-attention panel can show exactly WHICH
    /// phase went wrong and why, not just a bare count.
    /// </summary>
    public static List<(string Title, string Reason, PhaseStatus Status)> GetAttentionPhases(BacklogFeature f)
    {
        var result = new List<(string, string, PhaseStatus)>();
        var phases = f.Phases;
        if (phases is null) return result;

        foreach (var ph in phases)
        {
            if (ph!.Status is PhaseStatus.Failed or PhaseStatus.MaxReviewReached)
            {
                // Reason priority: the phase's own error, then the feature's ErrorSummary, then a
                // fixed text chosen by status.
                var reason = !string.IsNullOrWhiteSpace(ph.ErrorMessage)
                    ? ph.ErrorMessage
                    : !string.IsNullOrWhiteSpace(f.ErrorSummary)
                        ? f.ErrorSummary!
                        : ph.Status == PhaseStatus.MaxReviewReached
                            ? "Maximum re-review reached"
                            : "Phase failed";
                var title = string.IsNullOrWhiteSpace(ph.Title) ? "(untitled phase)" : ph.Title!.Trim();
                // Title and reason are both capped at 120 characters. A 200-character reason
                // becomes its first 117 characters plus "...", exactly 120.
                result.Add((Truncate(title), Truncate(reason.Trim()), ph.Status));
            }
        }
        return result;
    }

    /// <summary>Human-readable project label from a feature's ProjectPath.</summary>
    public static string ProjectLabel(BacklogFeature f)
    {
        if (string.IsNullOrEmpty(f.ProjectPath)) return "";
        // Trailing separators are trimmed first, otherwise "C:\src\app\" would give an empty name
        // instead of "app". A bare root such as "/" trims to empty, so the raw path is returned.
        var name = Path.GetFileName(f.ProjectPath.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(name) ? f.ProjectPath : name;
    }

    private static string Truncate(string text)
        => text.Length <= 120 ? text : text[..117] + "...";
}
