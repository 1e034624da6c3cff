namespace QuaraLia.Core.Mesh;

/// <summary>
/// Real headless (Linux) <c>machine.metrics</c> collector.
/// CPU is a delta of two <c>/proc/stat</c> aggregate-line samples <c>window</c> apart (clamped,
/// rounded to 1 dp) — never an instantaneous value; memory comes
/// from <c>/proc/meminfo</c>'s <c>MemTotal</c> − <c>MemAvailable</c> (not
/// <c>MemFree</c>); disk via the shared <see cref="MachineMetricsDisk"/>; uptime from
/// <c>/proc/uptime</c>. Each figure independently nullable on read failure. All inputs are
/// fixed paths on the node's own filesystem — nothing is derived from the caller.
/// </summary>
public sealed class LinuxMetricsCollector : MachineMetricsCollectorBase
{
    const string ProcStat = "/proc/stat";
    const string ProcMeminfo = "/proc/meminfo";
    const string ProcUptime = "/proc/uptime";

    protected override async Task<double?> CollectCpuAsync(TimeSpan window, CancellationToken ct)
    {
        // window <= 2_500ms at every call site, so blocking in-task is safe.
        var first = MachineMetricsParsers.ParseProcStat(await File.ReadAllTextAsync(ProcStat, ct).ConfigureAwait(false));
        // If the first sample does not parse, return null before the wait, so a broken stat file
        // costs no window.
        if (first is not { } start) return null;
        // Waiting between the two reads is what makes the figure a delta. If ct is cancelled
        // during the wait, this throws instead of returning null.
        await Task.Delay(window, ct).ConfigureAwait(false);
        var second = MachineMetricsParsers.ParseProcStat(await File.ReadAllTextAsync(ProcStat, ct).ConfigureAwait(false));
        // Both samples are needed. A bad second sample drops only the CPU figure, not memory, disk
        // or uptime.
        if (second is not { } end) return null;
        return MachineMetricsParsers.ComputeCpuPercent(start, end);
    }

    protected override async Task<MemReading?> CollectMemAsync(CancellationToken ct)
    {
        return MachineMetricsParsers.ParseMemInfo(await File.ReadAllTextAsync(ProcMeminfo, ct).ConfigureAwait(false));
    }

    protected override Task<DiskReading?> CollectDiskAsync(string diskPath, CancellationToken ct)
    {
        // MachineMetricsDisk already catches its own failures and returns null.
        return Task.FromResult(MachineMetricsDisk.ReadFor(diskPath));
    }

    protected override async Task<long?> CollectUptimeAsync(CancellationToken ct)
    {
        return MachineMetricsParsers.ParseUptime(await File.ReadAllTextAsync(ProcUptime, ct).ConfigureAwait(false));
    }
}
