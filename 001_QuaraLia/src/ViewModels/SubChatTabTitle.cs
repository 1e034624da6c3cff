using System;

namespace QuaraLia.ViewModels;

/// <summary>
/// Canonical sub-chat tab/drawer title (e.g. "Subchat - Review paused (2/3)"),
/// kept in one place.
/// </summary>
public static class SubChatTabTitle
{
    public static string Format(string title)
    {
        // Blank or whitespace-only titles become the bare "Subchat".
        if (string.IsNullOrWhiteSpace(title))
            return "Subchat";
        var t = title.Trim();
        // Titles already prefixed are kept, so formatting twice never doubles it: "Fix tests"
        // becomes "Subchat - Fix tests", and that result stays unchanged.
        if (t.StartsWith("Subchat - ", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Sub-chat - ", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Subchat", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Sub-chat", StringComparison.OrdinalIgnoreCase))
            return t;
        return "Subchat - " + t;
    }

    /// <summary>
    /// Round-aware title so the header reflects the live review state during
    /// running reviews. Needs-escalation is checked FIRST so it always falls
    /// back to the plain title.
    /// </summary>
    public static string Format(string title, int reviewRound, int reviewMaxRounds, bool isReview, bool isRunning, bool needsEscalation, bool softStopped = false, bool paused = false)
    {
        // Escalation overrides every round title, even paused or soft-stopped.
        if (needsEscalation)
            return Format(title);
        // A paused running review wins over the soft-stop/default-running titles.
        if (paused && isReview && isRunning && reviewRound > 0 && reviewMaxRounds > 0)
            return $"Subchat - Review paused ({reviewRound}/{reviewMaxRounds})";
        // A round or max of 0 skips all round titles, so "(0/3)" is never shown.
        if (softStopped && isReview && isRunning && reviewRound > 0 && reviewMaxRounds > 0)
            return $"Subchat - Team is finishing the current round ({reviewRound}/{reviewMaxRounds})";
        if (isReview && isRunning && reviewRound > 0 && reviewMaxRounds > 0)
            return $"Subchat - Team is reviewing the work ({reviewRound}/{reviewMaxRounds})";
        return Format(title);
    }
}
