using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The desktop rollback target ladder,
/// evaluated after retry-in-place is exhausted policy-wide:
/// newest healthy version older than the one that failed first, else the last
/// activated `Stable`-channel manifest's version, else a proposed full
/// reinstall when a setup installer exists for the failed version.
///
/// Candidates the current incident has already attempted (rollback
/// attempt tracking) and versions the release-server banned list enforces
/// are both skipped and never selected twice.
/// </summary>
public static class RollbackTargetSelector
{
    /// <summary>
    /// The first rung that yields a target wins; each later rung runs only when the earlier ones
    /// gave nothing.
    /// </summary>
    public static RollbackTarget Select(
        string failedVersion,
        RollbackIncident incident,
        VersionHealthLedger ledger,
        IStableManifestSource stableSource,
        IReadOnlyCollection<string>? bannedVersions = null)
    {
        ArgumentNullException.ThrowIfNull(incident);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(stableSource);

        // This is checked first, so a declined incident gets no target even with an invalid
        // version or an unreadable ledger.
        if (incident.UserDeclined)
        {
            return RollbackTarget.NoTarget(
                "User declined this incident; selector suppressed.");
        }

        if (!VersionString.IsValid(failedVersion))
        {
            return RollbackTarget.NoTarget(
                "Failed version failed validation; no rollback target.");
        }

        // Null lists count as empty, so no candidate is skipped as attempted or banned.
        var attempted = incident.Attempted ?? new List<string>();
        var banned = bannedVersions ?? Array.Empty<string>();

        // An unreadable ledger returns here instead of dropping to the stable rung, so the
        // decision waits for a later pass.
        if (!ledger.TryGetHealthyVersionsOlderThan(
                failedVersion, out var healthyOlder))
        {
            return RollbackTarget.NoTarget(
                "Ledger unreadable this pass; deferring rollback decision.");
        }

        // 1. Newest healthy version older than the failure, not yet attempted.
        foreach (var record in healthyOlder)
        {
            // Unnormalizable versions are skipped. The first remaining record is returned, so the
            // ledger's ordering decides which version is picked.
            if (!VersionString.TryNormalize(record.Version, out var normalized))
            {
                continue;
            }

            if (IsAttempted(normalized, attempted) || IsBanned(normalized, banned))
            {
                continue;
            }

            return RollbackTarget.LocalOrNetwork(
                normalized!,
                $"Newest healthy version older than {failedVersion}, not yet attempted.");
        }

        // 2. Latest Stable-channel manifest's version.
        var stable = stableSource.GetStableManifest();
        var stableVersion = stable?.Version;
        // The stable version only has to differ from the failed one. It is not required to be
        // older.
        if (VersionString.IsValid(stableVersion)
            && !IsAttempted(stableVersion, attempted)
            && !IsBanned(stableVersion, banned)
            && VersionHealthLedger.CompareVersions(stableVersion, failedVersion) != 0)
        {
            return RollbackTarget.LocalOrNetwork(
                stableVersion!,
                "Healthy ladder exhausted; falling back to the stable-manifest version.");
        }

        // 3. Propose a full reinstall from the setup installer, if one exists.
        var installerUrl = stable?.SetupInstallerUrl;
        // Only an absolute https URL qualifies. This rung does not consult the attempted or banned
        // lists.
        if (IsHttpsUrl(installerUrl))
        {
            return RollbackTarget.Reinstall(
                installerUrl!,
                "Stable exhausted/attempted; proposing a full reinstall from the setup installer.");
        }

        return RollbackTarget.NoTarget(
            "No healthy older version, no usable stable version, and no reinstall installer URL.");
    }

    private static bool IsHttpsUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Versions are matched with CompareVersions, not with string equality.
    /// </summary>
    private static bool IsAttempted(string candidate, List<string> attempted) =>
        attempted.Any(a => VersionHealthLedger.CompareVersions(a, candidate) == 0);

    /// <summary>
    /// Blank banned entries are ignored rather than compared.
    /// </summary>
    private static bool IsBanned(string candidate, IReadOnlyCollection<string> banned) =>
        banned.Any(b => !string.IsNullOrWhiteSpace(b)
                        && VersionHealthLedger.CompareVersions(b, candidate) == 0);
}
