namespace QuaraLia.ViewModels;

/// <summary>
/// Pure rule deciding when the main chat transcript shows a reviewer warning
/// banner, and the exact text it carries.
/// </summary>
internal static class ReviewBannerRule
{
    /// <summary>True iff <paramref name="isReviewInProgress"/> and <paramref name="mainTranscriptOnScreen"/>.</summary>
    public static bool ShouldArm(bool isReviewInProgress, bool mainTranscriptOnScreen) =>
        isReviewInProgress && mainTranscriptOnScreen;

    /// <summary>
    /// The banner's standing review-state line (scope + consequence + escape
    /// hatch), rendered while a review is running.
    /// </summary>
    public static string BuildText(int round, int max, bool finishing = false,
        bool paused = false, bool pauseHeld = true) =>
        (paused && !pauseHeld
            ? "Code review is pausing" + RoundSuffix(round, max) + ". The round in flight is finishing first, then " +
              "the review holds — wait for it before committing or closing the app. You can keep chatting meanwhile."
            : paused
                ? "Code review is paused" + RoundSuffix(round, max) + ". It will not continue until you resume it " +
                  "from the review sub-chat. You can keep chatting meanwhile."
                : finishing
                    ? "Code review is finishing" + RoundSuffix(round, max) + ". The team is completing the current " +
                      "round and will then stop — no further rounds will start. You can keep chatting meanwhile."
                    : "Code review is still running" + RoundSuffix(round, max) + ". The team is fixing the work — " +
                      "wait for it to finish before committing or closing the app. You can keep chatting meanwhile.");

    /// <summary>
    /// Returns empty when max is zero or negative, so the text reads "Code review is paused."
    /// instead of "(3/0)". Round 3 with max 5 gives " (3/5)", placed before the sentence's period.
    /// The state order is pausing, then paused, then finishing, then running.
    /// </summary>
    private static string RoundSuffix(int round, int max) =>
        max > 0 ? $" ({round}/{max})" : "";
}
