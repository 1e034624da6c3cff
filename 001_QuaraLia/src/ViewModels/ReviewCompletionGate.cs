namespace QuaraLia.ViewModels
{
    /// <summary>
    /// Pure predicate deciding whether a review tab's <c>end_turn</c>
    /// notification fires: only once a file was written or handoff
    /// instructions were produced.
    /// </summary>
    internal static class ReviewCompletionGate
    {
        public static bool ShouldNotify(int fileWriteToolUseCount, string handoffInstructions)
        {
            // Whitespace-only instructions do not count: 0 writes and "  " give no notification.
            return fileWriteToolUseCount > 0
                || !string.IsNullOrWhiteSpace(handoffInstructions);
        }
    }
}
