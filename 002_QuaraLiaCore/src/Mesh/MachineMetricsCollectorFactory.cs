/*
 * Picks a metrics collector: Windows and macOS get their own collectors, and any other system
 * falls back to the Linux collector.
 */
using System;

namespace QuaraLia.Core.Mesh;

/// <summary>Picks the metrics collector for the running (or requested) operating system.</summary>
public static class MachineMetricsCollectorFactory
{
    public static OsKind CurrentOs()
    {
        if (OperatingSystem.IsWindows()) return OsKind.Windows;
        if (OperatingSystem.IsMacOS()) return OsKind.Mac;
        return OsKind.Linux;
    }

    public static IMachineMetricsCollector Create(OsKind? os = null)
    {
        // An explicit os overrides detection of the running system.
        return (os ?? CurrentOs()) switch
        {
            OsKind.Windows => new WindowsMetricsCollector(),
            OsKind.Mac => new MacMetricsCollector(),
            _ => new LinuxMetricsCollector(),
        };
    }
}
