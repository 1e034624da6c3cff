using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaraLia.Core.Mesh;

namespace QuaraLia;

public readonly record struct MachineMetricsView(
    string CpuText,
    string MemText,
    string DiskText,
    string UptimeText,
    string? Reason);

public static class MachineMetricsFormatter
{
    public const string Dash = "—";
    private const double BytesPerGiB = 1024.0 * 1024.0 * 1024.0;

    // Nullable rather than -1 sentinels: an absent read must be distinguishable
    // from a real zero, and a card must render "—" rather than "0%".
    public static string Percent(double? value)
    {
        if (value is not double v)
            return Dash;
        // Halves round away from zero, so 12.5 gives "13%" and 0.5 gives "1%". Math.Round's
        // default would give 12 and 0.
        return Math.Round(v, MidpointRounding.AwayFromZero)
                    .ToString("0", CultureInfo.InvariantCulture)
               + "%";
    }

    public static string GiB(long? bytes)
    {
        if (bytes is not long b)
            return Dash;
        return GiBNumber(b) + " GiB";
    }

    /// <summary>
    /// Uses binary gibibytes with one decimal. Invariant culture keeps the separator ".", so
    /// 1,610,612,736 bytes gives "1.5".
    /// </summary>
    private static string GiBNumber(long bytes)
        => (bytes / BytesPerGiB).ToString("0.0", CultureInfo.InvariantCulture);

    public static string Uptime(long? seconds)
    {
        // A negative uptime is treated as absent, the same as null.
        if (seconds is not long s || s < 0)
            return Dash;

        long days = s / 86_400;
        s %= 86_400;
        long hours = s / 3_600;
        s %= 3_600;
        long minutes = s / 60;
        long seconds30 = s % 60;

        // Only the two largest units show, and smaller ones are dropped, not rounded. 90,061 s
        // gives "1d 1h", 3,599 s gives "59m", and 0 s gives "0s".
        if (days > 0)
            return $"{days}d {hours}h";
        if (hours > 0)
            return $"{hours}h {minutes}m";
        if (minutes > 0)
            return $"{minutes}m";
        return $"{seconds30}s";
    }

    // The machine answer's `unavailable` list carries family tokens; turn a
    // known family into a readable reason, and pass anything else through.
    public static string ReasonFor(string family) => family switch
    {
        "cpu"    => "CPU load unavailable",
        "mem"    => "Memory unavailable",
        "disk"   => "Disk space unavailable",
        "uptime" => "Uptime unavailable",
        _ => family + " unavailable",
    };

    public static MachineMetricsView Build(MachineMetricsSnapshot snapshot)
    {
        // Memory needs both halves: one missing value dashes the whole figure. 2,147,483,648 used
        // of 8,589,934,592 gives "RAM: 2.0 / 8.0 GiB".
        string mem = (snapshot.MemUsedBytes, snapshot.MemTotalBytes) is (long u, long t)
            ? GiBNumber(u) + " / " + GiBNumber(t) + " GiB"
            : Dash;
        // Disk shows free space first, not used space, hence the trailing "free".
        string disk = (snapshot.DiskFreeBytes, snapshot.DiskTotalBytes) is (long f, long total)
            ? GiBNumber(f) + " / " + GiBNumber(total) + " GiB free"
            : Dash;
        return new MachineMetricsView(
            "CPU: " + Percent(snapshot.CpuPercent),
            "RAM: " + mem,
            "Disk: " + disk,
            "Uptime: " + Uptime(snapshot.UptimeSeconds),
            BuildReason(snapshot.Unavailable));
    }

    // All four lines dashed, carrying the given reason.
    public static MachineMetricsView Unavailable(string reason)
        => new("CPU: " + Dash, "RAM: " + Dash, "Disk: " + Dash, "Uptime: " + Dash, reason);

    // Fixed "; " separator so the line is deterministic; a missing or empty
    // list yields no reason.
    private static string? BuildReason(IReadOnlyList<string> unavailable)
        => unavailable is null || unavailable.Count == 0
            ? null
            : string.Join("; ", unavailable.Select(ReasonFor));
}
