/*
 * Decides whether a process recorded at startup is still running by looking for a snapshot entry
 * with the same pid, an accepted image name and a start time within tolerance of the recorded one.
 * Checking the start time keeps a reused pid from counting as the same process. IsGone is the
 * plain negation, so a null record or snapshot counts as gone.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class ProcessLivenessChecker
{
    public static bool IsAlive(StartupStateRecord? record, ProcessSnapshot snapshot, DateTime nowUtc, TimeSpan startTimeTolerance)
    {
        if (record is null || snapshot?.Entries is null) return false;
        // A negative tolerance is clamped to zero, which demands an exact start-time match. An
        // entry with no start time never matches.
        var tol = startTimeTolerance < TimeSpan.Zero ? TimeSpan.Zero : startTimeTolerance;

        foreach (var entry in snapshot.Entries)
        {
            if (entry.Pid != record.Pid) continue;
            if (!IsAppImage(entry.ProcessName)) continue;
            if (entry.StartTimeUtc is { } started &&
                (started - RecordProcessStart(record)).Duration() <= tol)
                return true;
        }
        return false;
    }

    public static bool IsGone(StartupStateRecord? record, ProcessSnapshot snapshot, DateTime nowUtc, TimeSpan startTimeTolerance) =>
        !IsAlive(record, snapshot, nowUtc, startTimeTolerance);

    /// <summary>
    /// A ProcessStartUtc left at default falls back to StartedUtc.
    /// </summary>
    private static DateTime RecordProcessStart(StartupStateRecord record) =>
        record.ProcessStartUtc == default ? record.StartedUtc : record.ProcessStartUtc;

    /// <summary>
    /// Trims the name and compares it, ignoring case, against four fixed names, each with and
    /// without ".exe".
    /// </summary>
    public static bool IsAppImage(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        var n = processName.Trim();
        return string.Equals(n, "QuaraLia", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(n, "QuaraLia.exe", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(n, "ClaudeCodeWin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(n, "ClaudeCodeWin.exe", StringComparison.OrdinalIgnoreCase);
    }
}
