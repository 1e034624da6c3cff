namespace QuaraLia.Services.Components;

/// <summary>
/// Contract for one updatable component in the Components window. Each maps to one panel row.
/// </summary>
public interface IComponentManager
{
    /// <summary>Stable id, e.g. "quaralia" or "iml-api".</summary>
    string Id { get; }
    /// <summary>Row label in the UI.</summary>
    string DisplayName { get; }
    /// <summary>Install path for uninstall; null if the component has no installable path.</summary>
    string? InstallPath { get; }

    /// <summary>True if this component's update cannot complete without restarting the full app.</summary>
    bool RequiresAppRestart { get; }

    /// <summary>True if the component can be installed on demand from the panel when not present on the
    /// machine. When false the panel can only update — never install — the component.</summary>
    bool SupportsOnDemandInstall => false;

    /// <summary>Installed version for display; null if unknown.</summary>
    Task<string?> GetInstalledVersionAsync(CancellationToken ct);
    /// <summary>Latest version (a cheap remote version check, no download); null if the check fails.</summary>
    Task<string?> GetLatestVersionAsync(CancellationToken ct);
    /// <summary>True if remote <paramref name="latest"/> is strictly newer than <paramref name="installed"/>.</summary>
    bool IsNewerVersion(string latest, string installed);
    /// <summary>Download + verify + stage the update; returns true if the component is now loaded /
    /// in place (or staged for restart), false on failure. Reports progress via <paramref name="progress"/>.</summary>
    Task<bool> UpdateAsync(IProgress<string>? progress, CancellationToken ct);
    /// <summary>Finish a restart-required update. Throws if there is no pending restart-required
    /// update, or if the component never requires an app restart.</summary>
    void ApplyPendingRestart();
}
