using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Headless;

/// <summary>
/// The process snapshot used by the orphan reap, built on <see cref="Process.GetProcessesByName"/>.
///
/// Only THIS app's process names are snapshotted — the reap's matchers only ever act on those, so
/// reading the whole process table would be wasted (and slower) work. GetProcessesByName exposes no
/// parent PID, so ParentPid is always 0 here.
/// </summary>
public sealed class ProcessSnapshotProvider : IProcessSnapshotProvider
{
    private static readonly string[] AppProcessNames = { "QuaraLia", "ClaudeCodeWin" };

    /// <summary>
    /// Captures pid, name, image path (when readable) and UTC start time (when readable) for every
    /// running process with one of this app's names.
    /// </summary>
    public ProcessSnapshot Capture()
    {
        var entries = new List<ProcessSnapshotEntry>();
        var livePids = new HashSet<int>();
        var processes = new List<Process>();
        foreach (var name in AppProcessNames)
        {
            // A failed lookup for one name still lets the other name be read.
            try { processes.AddRange(Process.GetProcessesByName(name)); }
            catch { /* never let the read half throw — a failed name read is just "no live proof" */ }
        }
        foreach (var process in processes)
        {
            try
            {
                var pid = process.Id;
                // The pid is marked live before the optional reads, so a process whose entry later
                // fails to build still counts as live.
                livePids.Add(pid);
                DateTime? startTimeUtc;
                // StartTime is local time; it is converted so entries compare in UTC.
                try { startTimeUtc = process.StartTime.ToUniversalTime(); }
                catch { startTimeUtc = null; /* access-denied: leave identity unstable rather than stop the reap */ }
                string? imagePath = null;
                try { imagePath = process.MainModule?.FileName; }
                catch { /* access-denied: no image path for this entry */ }
                entries.Add(new ProcessSnapshotEntry { Pid = pid, ParentPid = 0, ProcessName = process.ProcessName, ImagePath = imagePath, StartTimeUtc = startTimeUtc });
            }
            catch
            {
                // Process exited between GetProcessesByName and the entry build, or hit access-
                // denied on a name read — skip it, continue with the rest.
            }
            finally
            {
                // Every Process from GetProcessesByName holds a handle, so each one is disposed
                // even when its entry was skipped.
                try { process.Dispose(); }
                catch { /* keep the loop alive */ }
            }
        }

        return new ProcessSnapshot { Entries = entries, LivePids = livePids };
    }
}
