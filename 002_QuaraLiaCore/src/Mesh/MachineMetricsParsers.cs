using System;
using System.Globalization;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Pure text parsers for the OS-native metric beacons (RSA point 2 / HARDNESS.md).
/// Deterministic, no I/O, no Process — unit-tested offline against captured samples.
/// </summary>
public static class MachineMetricsParsers
{
    /// <summary>First /proc/stat "cpu" line, summed: total ticks and idle ticks (idle + iowait).</summary>
    public static MachineMetricsParsers.CpuTimes? ParseProcStat(string? content)
    {
        if (string.IsNullOrEmpty(content)) return null;

        foreach (var raw in content.Split('\n'))
        {
            string line = raw.Trim();
            // Only the aggregate line matches. Per-core lines such as "cpu0" have no space after
            // "cpu".
            if (!line.StartsWith("cpu ", StringComparison.Ordinal) && line != "cpu") continue;

            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A label plus at least four counters is needed so that idle (index 4) exists. When
            // iowait (index 5) is absent, only idle counts as idle.
            if (parts.Length < 5) return null;

            long total = 0;
            long idle = 0;
            for (int i = 1; i < parts.Length; i++)
            {
                // One non-numeric column rejects the whole line. Columns after index 8 are still
                // validated but not summed.
                if (!long.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
                    return null;
                if (i <= 8) total += ticks; // user nice system idle iowait irq softirq steal
                if (i == 4 || i == 5) idle += ticks; // idle + iowait
            }

            // The first aggregate line wins, and any later lines are ignored.
            return new MachineMetricsParsers.CpuTimes(total, idle);
        }

        return null;
    }

    /// <summary>
    /// CPU busy % between two samples; null when the total did not advance (or went backwards).
    /// </summary>
    public static double? ComputeCpuPercent(MachineMetricsParsers.CpuTimes first, MachineMetricsParsers.CpuTimes second)
    {
        long totalDelta = second.Total - first.Total;
        long idleDelta = second.Idle - first.Idle;
        // A total that did not advance or went backwards gives null. Example: total 1000→1200 and
        // idle 800→950 give busy 50, so 25%.
        if (totalDelta <= 0) return null;

        long busyDelta = totalDelta - idleDelta;
        // If idle advanced more than total, busy is clamped to 0 rather than going negative.
        if (busyDelta < 0) busyDelta = 0;
        return busyDelta * 100d / totalDelta;
    }

    /// <summary>
    /// /proc/meminfo MemTotal / MemAvailable, converted kB → bytes. Null when either
    /// line is missing or MemAvailable is unusable (RSA §31: no free/cache double counting).
    /// </summary>
    public static MemReading? ParseMemInfo(string? content)
    {
        if (string.IsNullOrEmpty(content)) return null;

        long? totalKb = null;
        long? availKb = null;

        foreach (var raw in content.Split('\n'))
        {
            string line = raw.Trim();
            if (TryReadKbLine(line, "MemTotal:", out long total)) totalKb = total;
            else if (TryReadKbLine(line, "MemAvailable:", out long avail)) availKb = avail;
            // Scanning stops once both keys are found. If a key repeats before that, its last
            // value wins.
            if (totalKb is not null && availKb is not null) break;
        }

        if (totalKb is not long t || availKb is not long a) return null;

        // Example: MemTotal 16000000 kB and MemAvailable 6000000 kB give 10000000 kB used, i.e.
        // 10240000000 bytes.
        long used = t - a;
        if (used < 0) used = 0;
        return new MemReading(t * 1024L, used * 1024L);
    }

    /// <summary>/proc/uptime leading seconds field; null when unreadable.</summary>
    public static long? ParseUptime(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        var parts = content.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        // The fraction is truncated, so "12345.67 ..." gives 12345. A negative or non-numeric
        // first field gives null.
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double s)) return null;
        if (s < 0) return null;
        return (long)s;
    }

    private static bool TryReadKbLine(string line, string key, out long kb)
    {
        kb = 0;
        // The key includes its colon, so only that exact field name matches.
        if (!line.StartsWith(key, StringComparison.Ordinal)) return false;
        var parts = line[key.Length..].Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        return long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out kb);
    }

    public readonly record struct CpuTimes(long Total, long Idle);
}
