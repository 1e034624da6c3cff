namespace QuaraLia.Services.Components;

/// <summary>
/// Lifecycle contract for one manageable component on the platform.
/// QuaraliaComponentManager wraps the app itself; other managers wrap
/// individual backend components (iml-api, etc.).
/// </summary>
public interface IComponentManager
{
    /// <summary>Stable identifier, e.g. "quaralia", "iml-api".</summary>
    string Id { get; }

    /// <summary>Human-readable name for UI cards.</summary>
    string DisplayName { get; }

    /// <summary>
    /// Absolute directory the component lives in, or null when unknown
    /// (e.g. the component has not been installed yet).
    /// </summary>
    string? InstallPath { get; }

    /// <summary>
    /// True for components whose running bits can't be swapped in-process
    /// (ours) \u2014 they need an app restart after install. False for
    /// components like iml-api that restart themselves during the update.
    /// </summary>
    bool RequiresAppRestart { get; }

    /// <summary>Installed version, or null when not installed / probe failed.</summary>
    Task<string?> GetInstalledVersionAsync(CancellationToken ct);

    /// <summary>Latest published version, or null when the manifest is unreachable.</summary>
    Task<string?> GetLatestVersionAsync(CancellationToken ct);

    /// <summary>True when both versions parse and latest is newer than installed (pre-release aware).</summary>
    bool IsNewerVersion(string? latest, string? installed);

    /// <summary>
    /// Download and install the latest version. Streams progress strings through
    /// <paramref name="progress"/>; returns true on success. Does NOT restart the
    /// app \u2014 the caller checks <see cref="RequiresAppRestart"/> and drives the
    /// UI decision rather than this method forcing process exit on its own.
    /// </summary>
    Task<bool> UpdateAsync(IProgress<string> progress, CancellationToken ct);

    /// <summary>
    /// Only meaningful for <see cref="RequiresAppRestart"/> components:
    /// called after a successful <see cref="UpdateAsync"/> when the user
    /// chooses to apply the update. Throws otherwise.
    /// </summary>
    void ApplyPendingRestart();

    /// <summary>True when the component can be installed on demand. Defaults to false.</summary>
    bool SupportsOnDemandInstall => false;
}
