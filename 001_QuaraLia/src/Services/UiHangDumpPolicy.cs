namespace QuaraLia.Services;

/// <summary>
/// The governor of the episode minidump: off when disabled, never at or above the private-memory
/// ceiling (a near-OOM process is not dumped into a larger OOM), and at most one attempt per
/// cooldown.
/// </summary>
public static class UiHangDumpPolicy
{
    public static UiHangDumpDecision Decide(
        bool enabled, long privateMb, int maxPrivateMb,
        DateTime? lastAttemptUtc, DateTime nowUtc, TimeSpan cooldown)
    {
        if (!enabled) return UiHangDumpDecision.Skipped;
        if (privateMb >= maxPrivateMb) return UiHangDumpDecision.SkippedMemory;
        if (lastAttemptUtc is { } last && nowUtc - last < cooldown) return UiHangDumpDecision.SkippedCooldown;
        return UiHangDumpDecision.Write;
    }

    /// <summary>The hang-log note for a dump that was not written.</summary>
    public static string DescribeSkip(UiHangDumpDecision decision, long privateMb) => decision switch
    {
        UiHangDumpDecision.Skipped => "dump=skipped(disabled)",
        UiHangDumpDecision.SkippedFailure => "dump=skipped(probe-failed)",
        UiHangDumpDecision.SkippedMemory => $"dump=skipped(private={privateMb}MB)",
        UiHangDumpDecision.SkippedCooldown => "dump=skipped(cooldown)",
        _ => "dump=skipped",
    };
}
