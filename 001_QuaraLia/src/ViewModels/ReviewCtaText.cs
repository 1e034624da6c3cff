/*
 * Produces the code-review call-to-action text and decides when that banner folds. ShouldFold is
 * true only while a review is running and the CTA state is Orphaned or WaitingForUser.
 * BuildReviewingText picks one of four states in a fixed order: pausing (paused but not yet held),
 * paused, finishing, then in progress. Each state includes a round counter when max is positive.
 */
namespace QuaraLia.ViewModels;

/// <summary>
/// The code-review banner text, kept static and side-effect-free so the exact
/// text the user sees stays in one place.
/// </summary>
internal static class ReviewCtaText
{
    /// <summary>
    /// True while the banner should stay collapsed.
    /// </summary>
    public static bool ShouldFold(CtaState state, bool isReviewInProgress) =>
        isReviewInProgress && state is CtaState.Orphaned or CtaState.WaitingForUser;

    /// <summary>
    /// pauseHeld matters only when paused is true, and it defaults to true, so paused alone gives
    /// the "paused" text. Example: round 2, max 5, no flags set and hasOrphanedReviews true gives
    /// "Code review in progress (2/5) — the work is not finished yet. You can keep writing to
    /// Claude. Press Escape to cancel."
    /// </summary>
    public static string BuildReviewingText(int round, int max,
        bool hasOrphanedReviews, bool finishing = false,
        bool paused = false, bool pauseHeld = true)
    {
        var text = paused && !pauseHeld
            ? (max > 0
                ? $"Code review is pausing ({round}/{max}) — the round in flight finishes first, then the review " +
                  $"holds. The work is not finished yet."
                : $@"Code review is pausing — the round in flight finishes first, then the review holds. The work is not " +
                  $"finished yet.")
            : paused
                ? (max > 0
                    ? $"Code review is paused ({round}/{max}) — it will not continue until you resume it."
                    : "Code review is paused — it will not continue until you resume it.")
                : finishing
                    ? (max > 0
                        ? $"Code review is finishing ({round}/{max}) — no further rounds will start. You can keep " +
                          $"writing to Claude."
                        : $"Code review is finishing — no further rounds will start. You can keep writing to Claude.")
                    : max > 0
                        ? $"Code review in progress ({round}/{max}) — the work is not finished yet. You can keep " +
                          $"writing to Claude."
                        : "Code review in progress — the work is not finished yet. You can keep writing to Claude.";
        // The Escape hint is added after whichever state text was chosen, with a leading space.
        if (hasOrphanedReviews)
        {
            text += @" Press Escape to cancel.";
        }
        return text;
    }
}
