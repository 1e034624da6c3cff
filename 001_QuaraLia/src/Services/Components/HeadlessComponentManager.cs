using System.Diagnostics;
using System.IO;

namespace QuaraLia.Services.Components;

/// <summary>
/// The headless host (the daemon) as a component: the binary in the <c>headless\</c> folder beside the app,
/// which QuaraLia's own update carries, so its latest version is the one installed. Its row's Manage button
/// opens HeadlessAdminWindow (ComponentsViewModel's ShowManageButton, ComponentsWindow.OnManageRequested).
/// </summary>
public class HeadlessComponentManager : IComponentManager
{
    public string Id          => "headless";
    public string DisplayName => "Headless host";
    public string? InstallPath => File.Exists(HeadlessLifecycleManager.StableSiblingExePath)
        ? Path.GetDirectoryName(HeadlessLifecycleManager.StableSiblingExePath)
        : null;
    public bool RequiresAppRestart => false;

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct)
    {
        var exePath = HeadlessLifecycleManager.StableSiblingExePath;
        if (!File.Exists(exePath)) return Task.FromResult<string?>(null);
        // Build metadata is dropped, e.g. "1.4.2+abc" becomes "1.4.2".
        return Task.FromResult<string?>(Core.Mesh.HeadlessVersion.Normalize(FileVersionInfo.GetVersionInfo(exePath).ProductVersion));
    }

    public Task<string?> GetLatestVersionAsync(CancellationToken ct) => GetInstalledVersionAsync(ct);

    public bool IsNewerVersion(string latest, string installed) => UpdateService.IsNewerVersion(latest, installed);

    public Task<bool> UpdateAsync(IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("The headless host is updated together with QuaraLia.");
        return Task.FromResult(false);
    }

    public void ApplyPendingRestart() => throw new InvalidOperationException("The headless host never requires an app restart.");
}
