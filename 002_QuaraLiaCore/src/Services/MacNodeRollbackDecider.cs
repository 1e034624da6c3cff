using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The <b>decision core</b> for the mac-node auto-rollback daemon's spawn pre-pass.
///
/// <para>This is deliberately a <b>pure</b> function over the loop detector
/// (<see cref="ShortLaunchLoopDetector.Evaluate"/>), an already-computed stash availability
/// and an optional list of banned versions. It does NO I/O, reads NO file, and has NO side
/// effect, so it is directly unit-testable with plain collections.</para>
///
/// <para><b>Safety doctrine:</b> rollback requires a <i>usable</i> stash. A looping or banned
/// version with no usable stash <b>decides against</b> rollback (the trigger-vs-eligibility
/// split).</para>
/// </summary>
public static class MacNodeRollbackDecider
{
    /// <summary>
    /// Decide whether the spawn pre-pass should roll back. All inputs are observed facts the
    /// caller already computed: the launch history, the current wall-clock time, the detector
    /// thresholds, the current process's launch id, the stash availability and the banned
    /// versions.
    ///
    /// <para><b>Decision (three cases):</b>
    /// <list type="bullet">
    /// <item><description><b>no-loop</b> &#8212; the detector's
    /// <see cref="ShortLaunchLoopResult.ShouldShowPicker"/> does not fire <b>and</b> the current
    /// version is not banned: nothing to do.</description></item>
    /// <item><description><b>loop, no usable stash</b> &#8212; the loop fires or the version is
    /// banned <b>but</b> the stash is not <see cref="StashAvailability.Usable"/>: <b>do not roll
    /// back</b> (<c>Verdict = NoUsableStash</c>).</description></item>
    /// <item><description><b>loop, usable stash</b> &#8212; the loop fires or the version is
    /// banned <b>and</b> the stash is usable: roll back.</description></item>
    /// </list></para>
    /// </summary>
    public static MacNodeRollbackDecision Decide(
        string? currentVersion,
        IReadOnlyList<LaunchHistoryRecord> launchHistory,
        DateTime nowUtc,
        TimeSpan window,
        TimeSpan shortSessionThreshold,
        int minShortLaunches,
        Guid currentLaunchId,
        StashAvailability stash,
        IReadOnlyCollection<string>? bannedVersions = null)
    {
        // A null history is replaced with an empty list before it reaches the detector.
        var detector = ShortLaunchLoopDetector.Evaluate(
            launchHistory ?? Array.Empty<LaunchHistoryRecord>(),
            nowUtc,
            window,
            shortSessionThreshold,
            minShortLaunches,
            currentLaunchId,
            currentVersion);

        // A banned build triggers the pre-pass on its own, even when the detector's
        // short-launch gate reads no loop.
        var currentBanned = CurrentVersionIsBanned(currentVersion, bannedVersions);

        // Either trigger alone is enough to go on to the stash check; a loop without a ban and a
        // ban without a loop take the same path below.
        if (!detector.ShouldShowPicker && !currentBanned)
        {
            return new MacNodeRollbackDecision
            {
                ShouldRollBack = false,
                Verdict = MacRollbackVerdict.NotLooping,
                Reason = $"Current version not crash-looping ({detector.Reason}) and not banned; no rollback."
            };
        }

        // This only shapes the Reason text; the verdict depends on the triggers and the stash
        // alone. A banned build that is not looping reads "banned (recorded as failed)".
        var loopDescriptor = currentBanned
            ? (detector.ShouldShowPicker
                ? $"crash-looping ({detector.Reason}) and banned"
                : "banned (recorded as failed)")
            : $"crash-looping ({detector.Reason})";

        // Absent and Consumed both refuse; only Usable lets a triggered build roll back.
        if (stash != StashAvailability.Usable)
        {
            return new MacNodeRollbackDecision
            {
                ShouldRollBack = false,
                Verdict = MacRollbackVerdict.NoUsableStash,
                // A looping-or-banned version with no usable stash never rolls back.
                Reason = $"Current version {loopDescriptor}, but no usable .rollback stash ({stash}); refusing rollback."
            };
        }

        return new MacNodeRollbackDecision
        {
            ShouldRollBack = true,
            Verdict = MacRollbackVerdict.RollBack,
            Reason = $"Current version {loopDescriptor} and a usable .rollback stash exists; rolling back."
        };
    }

    // Exact match of the running build against the banned list, using the ledger's version compare.
    private static bool CurrentVersionIsBanned(
        string? currentVersion,
        IReadOnlyCollection<string>? bannedVersions)
    {
        // A blank current version is never banned, and a null or empty list bans nothing.
        if (string.IsNullOrWhiteSpace(currentVersion) || bannedVersions == null || bannedVersions.Count == 0)
            return false;
        foreach (var banned in bannedVersions)
        {
            // Blank entries are skipped rather than matched.
            if (string.IsNullOrWhiteSpace(banned)) continue;
            // Equality follows CompareVersions == 0, not string equality, so any pair that compare
            // treats as equal counts as banned.
            if (VersionHealthLedger.CompareVersions(banned, currentVersion) == 0) return true;
        }
        return false;
    }
}
