/*
 * Chooses which extract- cache directories to delete; neither method deletes anything itself, each
 * returns the directory strings to remove. Both parse a version from each folder name, treat
 * unparseable names as deletable, and order the rest highest first by
 * VersionHealthLedger.CompareVersions. ComputeHardCapDeleteSet keeps a fixed count of the highest
 * versions. ComputeDeleteSet keeps the installed version, its nearest neighbours above and below,
 * and one version the health ledger reports as healthy.
 */
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

public static class ExtractCacheRetentionPolicy
{
    private const string Prefix = "extract-";

    public const int MaxHealthyKept = 1;

    public const int MaxKeptTotal = 4;

    public static IReadOnlyList<string> ComputeHardCapDeleteSet(IEnumerable<string>? extractDirs, string? incomingVersion = null)
    {
        string incoming;
        List<(string d, string? version)> entries = (from d in extractDirs ?? Array.Empty<string>()
                                                     where !string.IsNullOrWhiteSpace(d)
                                                     select (d: d, version: ParseVersion(d))).ToList();
        if (entries.Count == 0)
        {
            return Array.Empty<string>();
        }

        List<string> deletes = (from p in entries
                                where p.version == null
                                select p.d).ToList();
        List<(string d, string? version)> versioned = entries
            .Where(p => !(p.version == null))
            .OrderByDescending(p => p.version, Comparer<string?>.Create(VersionHealthLedger.CompareVersions))
            .ToList();
        // Reserves one slot when the incoming version is valid and not already on disk, leaving
        // room for its directory. Example: six versioned directories and an absent incoming
        // version give allowed = 3, so the three lowest versions are deleted along with any
        // unparseable names. If incoming already has a directory, allowed = 4 and two are deleted.
        int reservations = 0;
        if (VersionString.TryNormalize(incomingVersion, out incoming) && !versioned.Any(((string d, string? version) p) => VersionHealthLedger.CompareVersions(p.version, incoming) == 0))
        {
            reservations = 1;
        }

        int allowed = Math.Max(1, 4 - reservations);
        deletes.AddRange(from p in versioned.Skip(allowed)
                         select p.d);
        return deletes;
    }

    public static IReadOnlyList<string> ComputeDeleteSet(string? installedVersion, VersionHealthLedger ledger, int healthyThresholdMinutes, IEnumerable<string>? extractDirs)
    {
        ArgumentNullException.ThrowIfNull(ledger, "ledger");
        List<string> dirs = (extractDirs ?? Array.Empty<string>()).Where((string d) => !string.IsNullOrWhiteSpace(d)).ToList();
        if (dirs.Count == 0)
        {
            return Array.Empty<string>();
        }

        // When the ledger cannot be read, an empty set is returned, so no directory is removed
        // while health is unknown.
        List<QuaraLia.Core.Models.VersionHealthRecord> allRecords;
        if (!ledger.TryGetAll(out allRecords))
        {
            return Array.Empty<string>();
        }

        // A threshold of zero or below is treated as one minute.
        int threshold = Math.Max(1, healthyThresholdMinutes);
        string? installed;
        installed = (VersionString.TryNormalize(installedVersion, out var inst) ? inst : null);
        List<(string d, string? version)> entries = (from d in dirs
                                                     select (d: d, version: ParseVersion(d))).ToList();
        List<(string d, string? version)> versioned = entries
            .Where(p => !(p.version == null))
            .OrderByDescending(p => p.version, Comparer<string?>.Create(VersionHealthLedger.CompareVersions))
            .ToList();
        // pendingKept is the highest version on disk, and only when it is above the installed one.
        string? pendingKept = null;
        if (installed != null && versioned.Count > 0 && VersionHealthLedger.CompareVersions(versioned[0].version, installed) > 0)
        {
            pendingKept = versioned[0].version;
        }

        // previousKept is the highest version below installed, the first match in the descending
        // list.
        string? previousKept = null;
        if (installed != null)
        {
            previousKept = versioned.Select(((string d, string? version) p) => p.version).FirstOrDefault((string? v) => VersionHealthLedger.CompareVersions(v, installed) < 0);
        }

        // Filled by the loop below; IsReserved reads it, so the final filter must run after the
        // loop.
        List<string?> healthyKept = new List<string?>();

        bool IsReserved(string? version)
        {
            if (version == null)
            {
                return false;
            }

            if (installed != null && VersionHealthLedger.CompareVersions(version, installed) == 0)
            {
                return true;
            }

            if (pendingKept != null && VersionHealthLedger.CompareVersions(pendingKept, version) == 0)
            {
                return true;
            }

            if (previousKept != null && VersionHealthLedger.CompareVersions(previousKept, version) == 0)
            {
                return true;
            }

            return healthyKept.Any((string? k) => VersionHealthLedger.CompareVersions(k, version) == 0);
        }

        // A version is healthy when any ledger record normalizes to it and has at least threshold
        // total minutes; records with invalid versions are ignored.
        bool IsHealthy(string? version)
        {
            return allRecords.Any(delegate (QuaraLia.Core.Models.VersionHealthRecord r)
            {
                string normalized;
                return VersionString.TryNormalize(r.Version, out normalized) && r.TotalMinutes >= threshold && VersionHealthLedger.CompareVersions(normalized, version) == 0;
            });
        }

        // Walks from the highest version and keeps the first healthy one that is not already the
        // installed, pending or previous version, then stops after one.
        foreach ((string _, string? candidate) in versioned)
        {
            if ((installed != null && VersionHealthLedger.CompareVersions(candidate, installed) == 0) || (pendingKept != null && VersionHealthLedger.CompareVersions(pendingKept, candidate) == 0) || (previousKept != null && VersionHealthLedger.CompareVersions(previousKept, candidate) == 0) || !IsHealthy(candidate) || healthyKept.Any((string? k) => VersionHealthLedger.CompareVersions(k, candidate) == 0))
            {
                continue;
            }

            healthyKept.Add(candidate);
            if (healthyKept.Count >= 1)
            {
                break;
            }
        }

        // Everything not reserved is returned, including unparseable names, since IsReserved(null)
        // is false. Example: with directories 1.0 to 1.3 and 1.2 installed, 1.3 is kept as pending
        // and 1.1 as previous. 1.0 is kept only if the ledger shows it healthy, and is otherwise
        // returned. With no valid installed version, only a healthy version is kept.
        return (from p in entries
                where !IsReserved(p.version)
                select p.d).ToList();
    }

    /// <summary>
    /// Trims trailing slashes so "extract-1.2/" still yields a name. The prefix match ignores case,
    /// and the version text is returned as written, not normalized.
    /// </summary>
    internal static string? ParseVersion(string dir)
    {
        string name = Path.GetFileName(dir.TrimEnd(new char[2] { '/', '\\' }));
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (!name.StartsWith("extract-", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string candidate = name.Substring("extract-".Length);
        if (!VersionString.IsValid(candidate))
        {
            return null;
        }

        return candidate;
    }
}
