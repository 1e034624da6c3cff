using System.Diagnostics;
using System.Runtime.InteropServices;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

/// <summary>
/// The full process table for the resource-leak watchdog's orphan signal
/// (<see cref="OrphanProcessDetector"/>): every readable process with its parent pid, image path,
/// start time, CPU time and whether it is an MSBuild node host (an <c>MSBuild</c> process).
/// The parent pid is the per-OS part: one Toolhelp snapshot on Windows, <c>/proc/&lt;pid&gt;/stat</c>
/// elsewhere. A process whose parent cannot be read is left out of the entries (it cannot be
/// proven orphaned) but still counts as live.
/// </summary>
public sealed class DotNetProcessSnapshot : IProcessSnapshotProvider
{
    public ProcessSnapshot Capture()
    {
        var parents = OperatingSystem.IsWindows() ? ReadWindowsParents() : null;
        var entries = new List<ProcessSnapshotEntry>();
        var livePids = new HashSet<int>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var pid = process.Id;
                livePids.Add(pid);
                int? parentPid = parents != null
                    ? (parents.TryGetValue(pid, out var p) ? p : null)
                    : ReadProcParent(pid);
                if (parentPid is not { } parent) continue;
                DateTime? start = null;
                try { start = process.StartTime.ToUniversalTime(); } catch { }
                string? image = null;
                try { image = process.MainModule?.FileName; } catch { }
                var cpu = TimeSpan.Zero;
                try { cpu = process.TotalProcessorTime; } catch { }
                entries.Add(new ProcessSnapshotEntry
                {
                    Pid = pid,
                    ParentPid = parent,
                    ProcessName = process.ProcessName,
                    ImagePath = image,
                    StartTimeUtc = start,
                    TotalProcessorTime = cpu,
                    IsMsBuildNode = string.Equals(process.ProcessName, "MSBuild", StringComparison.OrdinalIgnoreCase),
                });
            }
            catch { /* exited or unreadable: skipped */ }
            finally { process.Dispose(); }
        }
        return new ProcessSnapshot { Entries = entries, LivePids = livePids };
    }

    // The fourth field of /proc/<pid>/stat, after the parenthesised name (which may hold spaces).
    private static int? ReadProcParent(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            return int.Parse(fields[1]);
        }
        catch { return null; }
    }

    private static Dictionary<int, int> ReadWindowsParents()
    {
        var map = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return map;
        try
        {
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var ok = Process32FirstW(snapshot, ref entry); ok; ok = Process32NextW(snapshot, ref entry))
                map[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
        }
        finally { CloseHandle(snapshot); }
        return map;
    }

    private const uint Th32csSnapProcess = 0x00000002;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
