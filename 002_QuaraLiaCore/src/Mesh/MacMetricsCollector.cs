/*
 * Gathers macOS machine metrics for the base collector by running short-lived system tools and
 * parsing their text output: top for CPU idle, sysctl and vm_stat for memory, and sysctl for boot
 * time, while disk goes through the shared DriveInfo reader. Every tool call goes through
 * RunAsync, which limits each child to 600 ms and returns null on a start failure, timeout or
 * non-zero exit, so each parser only turns a string into a value or null.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Mac metrics: CPU via top, memory via sysctl/vm_stat, disk via DriveInfo, uptime via sysctl.
/// </summary>
public sealed class MacMetricsCollector : MachineMetricsCollectorBase
{
    /// <summary>
    /// Applies to each child separately and is linked to the caller's token; the base class also
    /// cancels every probe after its own 900 ms budget.
    /// </summary>
    private static readonly TimeSpan ChildTimeout = TimeSpan.FromMilliseconds(600);

    protected override async Task<double?> CollectCpuAsync(TimeSpan window, CancellationToken ct)
    {
        // Two top samples: the last "CPU usage" line is the one used.
        var output = await RunAsync("top", new[] { "-l", "2", "-s", "0", "-n", "0" }, ct).ConfigureAwait(false);
        if (output == null) return null;

        string? idleLine = null;
        foreach (var line in output.Split('\n'))
            if (line.Contains("CPU usage:", StringComparison.Ordinal))
                idleLine = line;

        if (idleLine == null) return null;

        int idleIdx = idleLine.IndexOf("idle", StringComparison.Ordinal);
        if (idleIdx < 0) return null;

        // The '%' just before the first "idle" ends the number; for example, "CPU usage: 5.12%
        // user, 3.40% sys, 91.47% idle" walks back from that '%' over digits and dots to "91.47",
        // giving 8.53; a '%' at index 0 has no digits before it.
        int pct = idleLine.LastIndexOf('%', idleIdx);
        if (pct <= 0) return null;

        int start = pct - 1;
        while (start > 0 && (char.IsDigit(idleLine[start - 1]) || idleLine[start - 1] == '.'))
            start--;

        if (!double.TryParse(idleLine[start..pct], NumberStyles.Float, CultureInfo.InvariantCulture, out double idle)) return null;
        return Math.Clamp(100d - idle, 0, 100);
    }

    protected override async Task<MemReading?> CollectMemAsync(CancellationToken ct)
    {
        var totalRaw = await RunAsync("sysctl", new[] { "-n", "hw.memsize" }, ct).ConfigureAwait(false);
        if (totalRaw == null || !long.TryParse(totalRaw.Trim(), out long total) || total <= 0) return null;

        var vmStat = await RunAsync("vm_stat", Array.Empty<string>(), ct).ConfigureAwait(false);
        if (vmStat == null) return null;

        var available = ParseVmStatAvailableBytes(vmStat);
        if (available is not long free) return null;

        // Available memory is free plus inactive plus speculative pages; for example, 16384-byte
        // pages with 1000+2000+500 pages gives 57,344,000 bytes, and a used value below zero is
        // floored at 0.
        long used = total - free;
        if (used < 0) used = 0;
        return new MemReading(total, used);
    }

    protected override Task<DiskReading?> CollectDiskAsync(string diskPath, CancellationToken ct)
        => Task.FromResult(MachineMetricsDisk.ReadFor(diskPath));

    protected override async Task<long?> CollectUptimeAsync(CancellationToken ct)
    {
        var output = await RunAsync("sysctl", new[] { "-n", "kern.boottime" }, ct).ConfigureAwait(false);
        if (output == null) return null;

        int secIdx = output.IndexOf("sec", StringComparison.Ordinal);
        if (secIdx < 0) return null;

        int eqIdx = output.IndexOf('=', secIdx);
        if (eqIdx < 0) return null;

        // kern.boottime prints a struct such as "{ sec = 1000, usec = 5 }"; the text after the
        // first '=' following "sec" splits on commas, spaces and braces, and the first token,
        // "1000", is the boot time in Unix seconds.
        string right = output.Substring(eqIdx + 1);
        var parts = right.Split(new[] { ',', ' ', '}' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        if (!long.TryParse(parts[0], out long bootSec)) return null;
        long up = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - bootSec;
        // A boot time later than the current clock gives a negative difference, which is reported
        // as unknown.
        return up < 0 ? null : up;
    }

    private static long? ParseVmStatAvailableBytes(string vmStat)
    {
        long pageSize = 0;
        long availPages = 0;
        bool foundPages = false;

        foreach (var rawLine in vmStat.Split('\n'))
        {
            string line = rawLine.Trim();

            // Only the first header line containing "page size of" sets the size, using its first
            // integer token.
            if (pageSize == 0 && line.Contains("page size of", StringComparison.Ordinal))
            {
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    if (long.TryParse(part, out long ps))
                    {
                        pageSize = ps;
                        break;
                    }
                }
                continue;
            }

            if (TryReadPages(line, "Pages free:", out long free)) { availPages += free; foundPages = true; continue; }
            if (TryReadPages(line, "Pages inactive:", out long inactive)) { availPages += inactive; foundPages = true; continue; }
            if (TryReadPages(line, "Pages speculative:", out long speculative)) { availPages += speculative; foundPages = true; continue; }
        }

        // Null unless a page size and at least one of the three page counts were both read.
        if (pageSize <= 0 || !foundPages) return null;
        return availPages * pageSize;
    }

    private static bool TryReadPages(string line, string key, out long pages)
    {
        pages = 0;
        if (!line.StartsWith(key, StringComparison.Ordinal)) return false;
        // vm_stat ends each count with a period, so "Pages free:  1234." yields 1234.
        var remainder = line[key.Length..].Trim().TrimEnd('.');
        return long.TryParse(remainder, NumberStyles.Integer, CultureInfo.InvariantCulture, out pages);
    }

    private static async Task<string?> RunAsync(string fileName, string[] args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo { FileName = fileName, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = new Process { StartInfo = psi };
        try { if (!proc.Start()) return null; }
        catch { return null; }

        using var childCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        childCts.CancelAfter(ChildTimeout);

        try
        {
            // Both pipes are read while waiting for exit so a child that fills either buffer
            // cannot stall; stderr is drained and discarded.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(childCts.Token);
            var stderrTask = proc.StandardError.ReadToEndAsync(childCts.Token);
            await proc.WaitForExitAsync(childCts.Token).ConfigureAwait(false);
            string output = await stdoutTask.ConfigureAwait(false);
            await stderrTask.ConfigureAwait(false);
            // A non-zero exit counts as no answer even when output was produced.
            return proc.ExitCode == 0 ? output : null;
        }
        catch (OperationCanceledException) { TryKill(proc); return null; }
        catch { TryKill(proc); return null; }
    }

    /// <summary>
    /// Exceptions are swallowed because the child can exit between the HasExited check and Kill.
    /// </summary>
    private static void TryKill(Process proc)
    {
        try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
        catch { }
    }
}
