using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Orchestrates the four metric probes with an overall budget so a slow CPU sample
/// never delays the whole report. Each field the platform
/// cannot answer ends up in <see cref="MachineMetricsSnapshot.Unavailable"/>; the report
/// itself never fails. Subclasses own the platform-specific probes.
/// </summary>
public abstract class MachineMetricsCollectorBase : IMachineMetricsCollector
{
    /// <summary>
    /// User-mode CPU sample over <paramref name="window"/> (a stats delta, never an
    /// instantaneous point sample).
    /// Null when unanswerable.
    /// </summary>
    protected abstract Task<double?> CollectCpuAsync(TimeSpan window, CancellationToken ct);

    /// <summary>Total/used RAM in bytes. Null when unanswerable.</summary>
    protected abstract Task<MemReading?> CollectMemAsync(CancellationToken ct);

    /// <summary>Free/total bytes of the drive holding <paramref name="diskPath"/>. Null when unanswerable.</summary>
    protected abstract Task<DiskReading?> CollectDiskAsync(string diskPath, CancellationToken ct);

    /// <summary>Uptime in seconds. Null when unanswerable.</summary>
    protected abstract Task<long?> CollectUptimeAsync(CancellationToken ct);

    /// <summary>Length of the CPU measurement window. Overridable so tests stay fast.</summary>
    protected virtual TimeSpan CpuSampleWindow => TimeSpan.FromMilliseconds(300);

    /// <summary>Wall-clock cap for a metrics run.</summary>
    protected virtual TimeSpan Budget => TimeSpan.FromMilliseconds(900);

    public async Task<MachineMetricsSnapshot> CollectAsync(string diskPath, CancellationToken ct)
    {
        // The timestamp is taken before any probe starts, so it marks the start of the run, not
        // when the results arrived.
        var snapshot = new MachineMetricsSnapshot { DiskPath = diskPath, SampledAtUtc = DateTime.UtcNow.ToString("o") };

        // Cancelling either the caller's token or the budget cancels every probe. The source is
        // disposed when this method returns, even if some probes are still running.
        using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budgetCts.CancelAfter(Budget);
        var budgetToken = budgetCts.Token;

        // Task.Run keeps a probe that blocks before its first await from holding up the other
        // probes or the budget wait.
        var cpuTask = Task.Run(() => RunAsync("cpu", () => CollectCpuAsync(CpuSampleWindow, budgetToken)));
        var memTask = Task.Run(() => RunAsync("mem", () => CollectMemAsync(budgetToken)));
        var diskTask = Task.Run(() => RunAsync("disk", () => CollectDiskAsync(diskPath, budgetToken)));
        var uptimeTask = Task.Run(() => RunAsync("uptime", () => CollectUptimeAsync(budgetToken)));

        var all = new Task[] { cpuTask, memTask, diskTask, uptimeTask };
        // The Delay branch returns once the budget is spent, even if a probe ignores its token.
        // WhenAny never rethrows, and RunAsync has already turned faults into nulls.
        await Task.WhenAny(Task.WhenAll(all), Task.Delay(Budget)).ConfigureAwait(false);

        // A probe still running at this point counts as unavailable, and its late result is
        // dropped.
        ApplyCpu(snapshot, Completed(cpuTask));
        ApplyMem(snapshot, Completed(memTask));
        ApplyDisk(snapshot, Completed(diskTask));
        ApplyUptime(snapshot, Completed(uptimeTask));

        return snapshot;
    }

    private static void ApplyCpu(MachineMetricsSnapshot s, double? cpu)
    {
        // Out-of-range samples are clamped, e.g. 103.2 becomes 100 and -0.5 becomes 0.
        if (cpu is double v) s.CpuPercent = Math.Clamp(v, 0d, 100d);
        else s.MarkUnavailable("cpu");
    }

    private static void ApplyMem(MachineMetricsSnapshot s, MemReading? mem)
    {
        if (mem is MemReading m)
        {
            s.MemTotalBytes = m.TotalBytes;
            s.MemUsedBytes = m.UsedBytes;
        }
        else s.MarkUnavailable("mem");
    }

    private static void ApplyDisk(MachineMetricsSnapshot s, DiskReading? disk)
    {
        if (disk is DiskReading d)
        {
            s.DiskFreeBytes = d.FreeBytes;
            s.DiskTotalBytes = d.TotalBytes;
        }
        else s.MarkUnavailable("disk");
    }

    private static void ApplyUptime(MachineMetricsSnapshot s, long? uptime)
    {
        if (uptime is long u) s.UptimeSeconds = u;
        else s.MarkUnavailable("uptime");
    }

    /// <summary>Result of an already-completed probe task, or null if it did not finish in time.</summary>
    private static T? Completed<T>(Task<T?> task) where T : struct =>
        task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? task.Result : null;

    /// <summary>
    /// Every exception, including cancellation when the budget expires, becomes null. Only that
    /// family is then marked unavailable, and the report still goes out.
    /// </summary>
    private async Task<T?> RunAsync<T>(string family, Func<Task<T?>> probe) where T : struct
    {
        try { return await probe().ConfigureAwait(false); }
        catch (Exception ex)
        {
            // Defense-in-depth: subclasses are expected to translate command-not-found etc.
            // into normal nulls, but a stray exception must not take the whole report down.
            CoreDiagnostics.Log("METRICS", $"{GetType().Name}: {family} probe failed: {ex.Message}");
            return null;
        }
    }
}
