using System;
using System.IO;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Cross-platform free/total bytes for the drive that holds a path, via
/// <see cref="DriveInfo"/>.
///
/// WHERE: <c>DriveInfo</c> free space is the bytes available to the *current* user
/// (it accounts for per-user quotas), which for an QuaraLia user is the number that
/// actually decides whether a store / pack job fits — that is exactly the signal
/// <c>storage_low</c> anomalies wait on. The hardness work flags the
/// wrong-root hazard for storage: reporting *system* free space instead would mask a
/// per-user quota and clear a storage alert while the user is still blocked.
///
/// Null = no plausible answer (no resolvable path, or no ready drive matches it).
/// </summary>
public static class MachineMetricsDisk
{
    /// <summary>Drive holding <paramref name="path"/> and its bytes; null when unanswerable.</summary>
    public static DiskReading? ReadFor(string? path)
    {
        // A null or blank path returns null before GetFullPath, which would throw on it.
        if (string.IsNullOrWhiteSpace(path)) return null;

        try
        {
            // Normalize to an absolute path so ".." and relative input do not confuse the
            // longest-matching-root selection below.
            string full = Path.GetFullPath(path);

            // bestLen starts at -1 so the first matching root of any length is accepted.
            DriveInfo? best = null;
            int bestLen = -1;
            foreach (var d in DriveInfo.GetDrives())
            {
                if (!d.IsReady) continue;
                string root = d.RootDirectory.FullName;
                // The match ignores case on every platform, including case-sensitive file systems.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;

                // Prefix-match must land on a directory boundary so "C:\Foo" never claims
                // "C:\FooBar" — and the longest root wins so a mount nested under another
                // drive reports the right volume.
                bool boundary = root.EndsWith(Path.DirectorySeparatorChar)
                                || full.Length == root.Length
                                || full[root.Length] == Path.DirectorySeparatorChar;
                // The strict comparison keeps the earlier drive when two roots are the same
                // length. With roots "/" and "/mnt/data", the path "/mnt/data/x" picks
                // "/mnt/data", while "/mnt/data2/x" fails the boundary test and falls back to "/".
                if (!boundary || root.Length <= bestLen) continue;

                best = d;
                bestLen = root.Length;
            }

            // AvailableFreeSpace is the per-user figure described above, not TotalFreeSpace.
            return best is null ? null : new DiskReading(best.AvailableFreeSpace, best.TotalSize);
        }
        catch
        {
            // Any exception yields null, e.g. an invalid path or a drive that goes away between
            // IsReady and the size read.
            return null;
        }
    }
}
