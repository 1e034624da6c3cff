namespace QuaraLia.ViewModels;

/// <summary>
/// Colour of one sub-chat's chip on the main-chat "sub-chat(s) in progress" strip.
/// Mirrors the amber States.Escalation palette the tab header <c>⚑</c> flag uses, so
/// the chip's amber stays in one family.
/// </summary>
public enum SubChatChipFill
{
    /// <summary>Default — grey-blue background + steel border (running or user-task).</summary>
    Default = 0,
    /// <summary>WAITING chip — amber background + amber border.</summary>
    Escalation = 1,
    /// <summary>Convergence-review sub-chat, actively reviewing — blue background + blue border + blue ▶r.</summary>
    Reviewing = 2,
}

/// <summary>
/// Pure decision of which colour a sub-chat's chip paints. Amber-on-escalation
/// (reusing the existing <c>SolidColorBrush.Escalation</c>) wins over the review blue
/// so a stuck review sub-chat — blue base, amber <c>⚑</c> — reads as "stuck" without
/// introducing a new colour. Review-blue requires the review to be running.
/// </summary>
public static class SubChatChipFillDecider
{
    public static SubChatChipFill Decide(bool needsEscalation, bool isReview, bool isRunning)
    {
        // Escalation is tested first. A review that is both running and escalating therefore
        // paints amber, not blue.
        if (needsEscalation)
            return SubChatChipFill.Escalation;
        // A review that is not running falls through to Default. A non-review chip is always
        // Default unless it escalates.
        if (isReview && isRunning)
            return SubChatChipFill.Reviewing;
        return SubChatChipFill.Default;
    }
}
