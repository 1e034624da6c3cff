namespace QuaraLia;

/// <summary>
/// Pure validation/resolution logic for <see cref="SendLaterResult"/> — split
/// out so it's unit-testable without instantiating the dialog window.
/// </summary>
internal static class SendLaterScheduling
{
    /// <summary>
    /// Up to 30 days ahead and at least ten seconds out.
    /// </summary>
    public const int MinDelaySeconds = 10;
    /// <summary>
    /// 30 × 24 × 3600 = 2,592,000 seconds.
    /// </summary>
    public const int MaxDelaySeconds = 30 * 24 * 3600;

    /// <summary>
    /// Resolves a picked mode into the right ScheduleEntry trigger, or
    /// returns a user-facing reason it can't be scheduled yet (null = valid,
    /// fill <paramref name="waitForLimitRecovery"/> /
    /// <paramref name="delaySeconds"/> from the result).
    /// </summary>
    public static string? TryResolve(
        SendLaterResult result,
        DateTime nowUtc,
        out bool waitForLimitRecovery,
        out int? delaySeconds)
    {
        // Both out values are set before the switch, so every error return leaves them false and
        // null.
        waitForLimitRecovery = false;
        delaySeconds = null;

        switch (result.Kind)
        {
            case SendLaterKind.WhenLimitsRecover:
                waitForLimitRecovery = true;
                return null;
            case SendLaterKind.In:
            {
                // A missing delay and one under ten seconds are rejected with the same message.
                if (result.RelativeSeconds is not { } seconds || seconds < MinDelaySeconds)
                    return "Choose how long to wait.";
                if (seconds > MaxDelaySeconds)
                    return "That's more than 30 days away — pick a sooner time.";
                delaySeconds = seconds;
                return null;
            }
            case SendLaterKind.At:
            {
                if (result.AbsoluteUtc is not { } at)
                    return "Choose a time.";
                // Rounded, not cast-truncated, so a delta right at the
                // minimum doesn't pass or fail depending on a few microseconds.
                int computed = (int)Math.Round((at - nowUtc).TotalSeconds);
                // This is tested before the minimum so a past time gets its own message.
                // Math.Round rounds halves to even: 9.5 s becomes 10 and is accepted, 9.4 s
                // becomes 9 and is rejected.
                if (computed < 0)
                    return "That time is in the past — pick a moment in the future.";
                if (computed < MinDelaySeconds)
                    return "That's too soon — pick a moment at least a minute from now.";
                if (computed > MaxDelaySeconds)
                    return "That's more than 30 days away — pick a sooner time.";
                delaySeconds = computed;
                return null;
            }
            // Any Kind not listed above is treated as no choice made.
            default:
                return "Choose an option.";
        }
    }
}
