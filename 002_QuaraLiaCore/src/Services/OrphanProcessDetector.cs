using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure correlation logic for the <see cref="ResourceLeakSignal.OrphanedProcess"/>
/// signal. Kept pure + static-free for one reason: it needs to be
/// unit-testable without spawning anything, and without a per-OS branch leaking
/// into the test — the per-OS differences all live in
/// <see cref="DotNetProcessSnapshot"/>, not here.
/// </summary>
public sealed class OrphanProcessDetector
{
    /// <summary>
    /// Detects orphaned candidates in a snapshot. A candidate qualifies when:
    /// <list type="bullet">
    ///   <item>its immediate parent is no longer running, OR the pid recorded as
    ///         its parent was recycled after this child started (the exact Windows
    ///         pid-reuse false-negative risk); and</item>
    ///   <item>its start time is known and it has outlived its kind's expected age,
    ///         see <see cref="OrphanWatchSet.MinimumAgeFor"/>; and</item>
    ///   <item>it matches <see cref="OrphanWatchSet"/>.</item>
    /// </list>
    /// Pure function of inputs — <paramref name="nowUtc"/> is injected so a test
    /// can pin time without reaching for a clock abstraction it didn't otherwise need.
    /// </summary>
    public IReadOnlyList<ResourceLeakFinding> Detect(ProcessSnapshot snapshot, DateTime nowUtc)
    {
        // An empty snapshot yields an empty list; the result is never null.
        var findings = new List<ResourceLeakFinding>();

        // pid → start time (UTC) for every process that HAS a known start time,
        // used to detect Windows pid recycling below. A process whose start time
        // is unreadable simply isn't in this table.
        var startByPid = new Dictionary<int, DateTime>();
        // TryAdd keeps the first entry seen for a pid, so a duplicate pid in the snapshot cannot
        // overwrite an earlier start time.
        foreach (var entry in snapshot.Entries)
            if (entry.StartTimeUtc is { } start)
                startByPid.TryAdd(entry.Pid, start);

        foreach (var entry in snapshot.Entries)
        {
            if (ParentIsAlive(entry, snapshot, startByPid)) continue;
            // Entries whose parent pid is gone also reach this line. Without a start time the age
            // threshold cannot be applied, so they are never reported.
            if (entry.StartTimeUtc is not { } startTimeUtc) continue; // can't measure age

            var totalAge = nowUtc - startTimeUtc;
            // The comparison is strict, so an age equal to the minimum is not flagged. For
            // example, with a 5-minute minimum, a process started at 10:00 is skipped at 10:05 and
            // qualifies one tick later.
            if (totalAge <= OrphanWatchSet.MinimumAgeFor(entry)) continue;
            if (!OrphanWatchSet.Matches(entry)) continue;

            // ProjectPath and ProjectName are empty because this finding is matched by process
            // alone and carries no project.
            findings.Add(new ResourceLeakFinding
            {
                Signal = ResourceLeakSignal.OrphanedProcess,
                ProjectPath = string.Empty,
                ProjectName = string.Empty,
                Pid = entry.Pid,
                ProcessName = entry.ProcessName,
                Age = totalAge,
                CpuSeconds = entry.TotalProcessorTime.TotalSeconds,
                Detail = $"Orphaned '{entry.ProcessName}' (pid {entry.Pid}), " +
                         $"parent {entry.ParentPid} gone, age {totalAge:hh\\:mm\\:ss}, " +
                         $"cpu {entry.TotalProcessorTime.TotalSeconds:0.0}s"
            });
        }

        return findings;
    }

    /// <summary>
    /// Is the entry's parent meaningfully "alive" — present as a live pid whose
    /// own start time does not postdate this child's (so it's genuinely the same
    /// parent, not a recycled pid)?
    /// </summary>
    private static bool ParentIsAlive(
        ProcessSnapshotEntry entry,
        ProcessSnapshot snapshot,
        IReadOnlyDictionary<int, DateTime> startByPid)
    {
        // Only membership in LivePids decides this step; a snapshot entry for the parent pid is
        // not required.
        if (!snapshot.LivePids.Contains(entry.ParentPid))
            return false; // the recorded pid isn't running at all — definitely orphaned

        // A pid is present — but is it the SAME parent, or has Windows recycled
        // that pid for an unrelated, newer process? Compare start times when both
        // are known (the exact false-negative risk).
        if (startByPid.TryGetValue(entry.ParentPid, out var parentStart) &&
            entry.StartTimeUtc is { } childStart)
        {
            // A process demonstrably cannot have started before its parent. If the
            // current holder of the recorded parent pid started AFTER this child,
            // the real parent is gone and this pid is a recycle — the entry IS orphaned.
            return parentStart <= childStart;
        }

        // Start time unknown somewhere — can't disprove parenthood; assume alive.
        return true;
    }

    /// <summary>Number of orphaned-process findings.</summary>
    public static int AggregateCount(IReadOnlyList<ResourceLeakFinding> findings)
        => findings.Count(f => f.Signal == ResourceLeakSignal.OrphanedProcess);

    /// <summary>Total CPU-seconds burned across all orphans — the feature's reason to exist.</summary>
    public static double TotalCpuSeconds(IReadOnlyList<ResourceLeakFinding> findings)
        => findings
            .Where(f => f.Signal == ResourceLeakSignal.OrphanedProcess)
            .Sum(f => f.CpuSeconds ?? 0);
}
