namespace QuaraLia.Core.Services;

/// <summary>
/// Decides from the startup-state record, the crash-guard marker and the health ledger whether to
/// roll back. The current time comes in as nowUtc, so the same inputs always give the same
/// decision.
/// </summary>
public static class StartupFailureDetector
{
    public static readonly TimeSpan StartingStuckThreshold = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan PreMarkerDeathThreshold = TimeSpan.FromMinutes(10);

    public const int MinFailedLaunchesForRollback = 2;

    /// <summary>
    /// Proposes rollback only when a trigger fires, the ladder is not mid-run, the ledger holds at
    /// least 2 failed launches for this version, and the last failure is newer than the ledger's
    /// healthy threshold. Every other path returns ShouldRollback false.
    /// </summary>
    public static StartupFailureDecision Evaluate(
        string installedVersion,
        Models.StartupStateRecord? record,
        Abstractions.ProcessSnapshot snapshot,
        string? startupGuardMarkerContent,
        VersionHealthLedger ledger,
        DateTime nowUtc,
        DateTime firstSeenInstalledUtc,
        TimeSpan processStartTimeTolerance)
    {
        ArgumentNullException.ThrowIfNull(ledger);

        if (!Infrastructure.VersionString.TryNormalize(installedVersion, out var installed))
        {
            return StartupFailureDecision.NoAction("Installed version failed validation; detector inert.");
        }

        var trigger = DetermineTrigger(
            installed,
            record,
            snapshot,
            nowUtc,
            firstSeenInstalledUtc,
            processStartTimeTolerance);

        if (trigger == StartupFailureTrigger.None)
        {
            return StartupFailureDecision.NoAction("No startup-death signature for the installed version.");
        }

        // Checked after the trigger is found, so a deferred decision still reports which trigger
        // fired.
        if (!LadderIsNotMidRun(startupGuardMarkerContent))
        {
            return new StartupFailureDecision
            {
                ShouldRollback = false,
                FiredTrigger = trigger,
                Reason = $"Trigger {trigger} fired, but crash-guard ladder is mid-run; deferring to crash-guard.",
            };
        }

        // Yields (0, 0) when no ledger entry matches, so the count check below rejects it before
        // the staleness check is reached.
        var (failedLaunches, minutesSinceLastFailure) = FailureStateFor(ledger, installed);
        if (failedLaunches < MinFailedLaunchesForRollback)
        {
            return new StartupFailureDecision
            {
                ShouldRollback = false,
                FiredTrigger = trigger,
                Reason = $"Trigger {trigger} fired, but installed version has only {failedLaunches} failed " +
                         $"launch(es) (< {MinFailedLaunchesForRollback}); deferring to crash-guard.",
            };
        }

        var healthyThresholdMinutes = ledger.HealthyThresholdMinutes;
        if (minutesSinceLastFailure >= healthyThresholdMinutes)
        {
            // The ledger entry is old: the installed version has been running
            // continuously for longer than the ledger's own healthy threshold
            // since it last failed, which means the recorded failures are stale
            // history from a past install of this same version string rather than
            // evidence of a current, live-firing failure (e.g. an old entry left
            // over from a previous install attempt of this version). Treat this
            // identically to the FailedLaunches < MinFailedLaunchesForRollback
            // arm above: inert, defer to crash-guard.
            return new StartupFailureDecision
            {
                ShouldRollback = false,
                FiredTrigger = trigger,
                Reason = $"Trigger {trigger} fired, but the installed version has run {minutesSinceLastFailure} " +
                         $"minute(s) since its last failed launch (>= {healthyThresholdMinutes}); its {failedLaunches} " +
                         "lifetime failure(s) are stale, deferring to crash-guard.",
            };
        }

        return new StartupFailureDecision
        {
            ShouldRollback = true,
            FiredTrigger = trigger,
            Reason = $"Trigger {trigger} fired; ladder not mid-run and {failedLaunches} failed launches " +
                     $"(>= {MinFailedLaunchesForRollback}); proposing rollback.",
        };
    }

    /// <summary>
    /// Triggers are tried in order A, B, C, and the first match wins. A record that matches and
    /// says "failed" yields A even if it would also satisfy B.
    /// </summary>
    private static StartupFailureTrigger DetermineTrigger(
        string installedVersion,
        Models.StartupStateRecord? record,
        Abstractions.ProcessSnapshot snapshot,
        DateTime nowUtc,
        DateTime firstSeenInstalledUtc,
        TimeSpan tolerance)
    {
        // An unparseable record version counts as not matching, which leaves only trigger C open.
        var recordMatchesInstalled = record != null
            && Infrastructure.VersionString.TryNormalize(record.Version, out var recordVersion)
            && SameVersion(recordVersion, installedVersion);

        if (recordMatchesInstalled && record!.Phase == "failed" && !record.StartupCompleted)
        {
            return StartupFailureTrigger.A;
        }

        // The liveness probe runs only once phase and age both qualify. The age runs from phase
        // entry, e.g. entered 100 s ago gives 100 > 90, so B can fire if the process is gone.
        if (recordMatchesInstalled
            && record!.Phase == "starting"
            && nowUtc - PhaseSince(record!) > StartingStuckThreshold
            && ProcessLivenessChecker.IsGone(record!, snapshot, nowUtc, tolerance))
        {
            return StartupFailureTrigger.B;
        }

        // Covers no record, or a record from another version. E.g. installed version first seen 11
        // minutes ago with no matching record gives C.
        if (!recordMatchesInstalled && nowUtc - firstSeenInstalledUtc > PreMarkerDeathThreshold)
        {
            return StartupFailureTrigger.C;
        }

        return StartupFailureTrigger.None;
    }

    /// <summary>
    /// When DATA-6B2 (PhaseEnteredUtc) is populated, the "starting" grace period
    /// runs from phase entry -- so a long-running legitimate launch (e.g. migrating
    /// a multi-day-old AppData tree) can no longer get its still-live marker stomped
    /// merely because StartedUtc was older than the threshold. When absent (a record
    /// written before DATA-6B2), degrade to StartedUtc rather than "infinite" age.
    /// </summary>
    private static DateTime PhaseSince(Models.StartupStateRecord record)
        => record.PhaseEnteredUtc == default ? record.StartedUtc : record.PhaseEnteredUtc;

    /// <summary>
    /// The old install wrote "attempt:0" before main() — a legitimate Trigger A
    /// re-install that has not run the crash ladder yet. A NUMERIC count (0, 1, 2, 3)
    /// is the ladder mid-run and must defer to crash-guard rollback instead.
    /// </summary>
    private static bool LadderIsNotMidRun(string? guardContent)
    {
        // Null or blank guard content counts as not mid-run.
        if (string.IsNullOrWhiteSpace(guardContent))
        {
            return true;
        }

        var trimmed = guardContent.Trim();
        // Only treat an unset sentinel that never went numeric as "not mid-run."
        if (!trimmed.StartsWith("attempt:", StringComparison.Ordinal))
        {
            return false; // treat as mid-run conservatively
        }

        // AsSpan(8) skips the 8-character "attempt:" prefix. "attempt:0" gives true, while
        // "attempt:2" or "attempt:x" gives false.
        return int.TryParse(trimmed.AsSpan(8), out var n) && n == 0;
    }

    private static (int FailedLaunches, int MinutesSinceLastFailure) FailureStateFor(
        VersionHealthLedger ledger,
        string installedVersion)
    {
        // The first matching ledger entry wins, and later duplicates for the same version are
        // ignored.
        foreach (var record in ledger.GetAll())
        {
            if (Infrastructure.VersionString.TryNormalize(record.Version, out var normalized)
                && SameVersion(normalized, installedVersion))
            {
                return (record.FailedLaunches, record.MinutesSinceLastFailure);
            }
        }

        return (0, 0);
    }

    /// <summary>
    /// Equality goes through the ledger's version comparer, not string equality.
    /// </summary>
    private static bool SameVersion(string a, string b) => VersionHealthLedger.CompareVersions(a, b) == 0;
}
