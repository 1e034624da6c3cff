using System.Collections.Generic;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Flat SANITIZED machine-metrics payload: CPU, RAM and disk(s) — answered
/// best-effort per OS, with anything the platform cannot answer named in
/// <see cref="Unavailable"/> instead of faking a 0 (null is an honest
/// "unknown"). Lives under the front's authority so anomaly rules (CPU/RAM/disk
/// thresholds) can evaluate it — the front owns health and anomalies.
/// </summary>
public sealed class MachineMetricsSnapshot
{
    /// <summary>User-mode CPU load, 0..100 — over the sample window, never a point sample.</summary>
    public double? CpuPercent { get; set; }

    /// <summary>RAM in use = total − available (null and named where unmappable).</summary>
    public long? MemUsedBytes { get; set; }

    /// <summary>
    /// Set together with MemUsedBytes. Both stay null when "mem" is listed as unavailable.
    /// </summary>
    public long? MemTotalBytes { get; set; }

    /// <summary>Free bytes of the drive holding the sampled path (per-user accessible space).</summary>
    public long? DiskFreeBytes { get; set; }

    /// <summary>
    /// Total size of the same drive as DiskFreeBytes, and null under the same condition.
    /// </summary>
    public long? DiskTotalBytes { get; set; }

    /// <summary>Machine uptime in seconds.</summary>
    public long? UptimeSeconds { get; set; }

    /// <summary>Path whose drive the disk fields describe; "" when none was sampled.</summary>
    public string DiskPath { get; set; } = "";

    /// <summary>
    /// Families the platform could not answer (subset of cpu/mem/disk/uptime), filled by
    /// the orchestrator from its own nulls — never inferred by individual probes.
    /// </summary>
    public List<string> Unavailable { get; set; } = new();

    /// <summary>ISO-8601 UTC timestamp of the sample.</summary>
    public string SampledAtUtc { get; set; } = "";

    /// <summary>
    /// A family is listed once even if marked twice. The list keeps first-marking order.
    /// </summary>
    public void MarkUnavailable(string key)
    {
        if (!Unavailable.Contains(key)) Unavailable.Add(key);
    }
}
