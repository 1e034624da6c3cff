using System.Runtime.InteropServices;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Windows <c>machine.metrics</c> collector: CPU as the busy share of two <c>GetSystemTimes</c>
/// samples <c>window</c> apart, memory from <c>GlobalMemoryStatusEx</c>, disk via the shared
/// <see cref="MachineMetricsDisk"/>, uptime from the tick count. Each figure is null when its probe fails.
/// </summary>
public sealed class WindowsMetricsCollector : MachineMetricsCollectorBase
{
    protected override async Task<double?> CollectCpuAsync(TimeSpan window, CancellationToken ct)
    {
        if (!GetSystemTimes(out var idle1, out var kernel1, out var user1)) return null;
        await Task.Delay(window, ct).ConfigureAwait(false);
        if (!GetSystemTimes(out var idle2, out var kernel2, out var user2)) return null;
        // Kernel time includes idle time, so the total is kernel + user.
        double total = (kernel2 - kernel1) + (user2 - user1);
        if (total <= 0) return null;
        var busy = 100d * (total - (idle2 - idle1)) / total;
        return Math.Round(Math.Clamp(busy, 0, 100), 1);
    }

    protected override Task<MemReading?> CollectMemAsync(CancellationToken ct)
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0) return Task.FromResult<MemReading?>(null);
        return Task.FromResult<MemReading?>(new MemReading((long)status.TotalPhys, (long)(status.TotalPhys - status.AvailPhys)));
    }

    protected override Task<DiskReading?> CollectDiskAsync(string diskPath, CancellationToken ct) =>
        Task.FromResult(MachineMetricsDisk.ReadFor(diskPath));

    protected override Task<long?> CollectUptimeAsync(CancellationToken ct) =>
        Task.FromResult<long?>(Environment.TickCount64 / 1000);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
