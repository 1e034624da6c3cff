/*
 * Implements the component contract for iml-api by reading the installed version from the
 * executable's file version info and the latest version from a JSON manifest fetched over HTTP.
 * Updating delegates to ImlApiUpdateService.EnsureAsync, then re-probes both versions to decide
 * success. Version comparison splits off a pre-release suffix at the first hyphen, compares the
 * numeric part with System.Version, and falls back to a dot-separated pre-release comparison.
 * Probe failures become null rather than exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace QuaraLia.Services.Components;

/// <summary>
/// Generic component manager for iml-api \u2014 wraps the already-existing
/// <see cref="ImlApiUpdateService.EnsureAsync"/> behind the same interface
/// <see cref="QuaraliaComponentManager"/> implements. iml-api does not need
/// an app restart, so RequiresAppRestart = false.
/// </summary>
public class ImlApiComponentManager : IComponentManager
{
    private const string ManifestUrl = "https://updates.example/admin/quaralia/version-iml-api.json";

    /// <summary>
    /// Static, so every instance shares one client and its 30-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Missing JSON properties deserialize as empty strings, and an empty Version is treated as
    /// unknown.
    /// </summary>
    private sealed record ImlApiManifest(string Version = "", string Url = "", string Sha256 = "");

    public string Id => "iml-api";
    public string DisplayName => "iml-api";

    public string? InstallPath
    {
        get
        {
            var exe = ImlApiUpdateService.ExePath;
            return exe == null ? null : Path.GetDirectoryName(exe);
        }
    }

    public bool RequiresAppRestart => false;

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct)
    {
        var exe = ImlApiUpdateService.ExePath;
        if (exe == null || !File.Exists(exe)) return Task.FromResult<string?>(null);
        try
        {
            // Build metadata after '+' is dropped, e.g. "1.4.0+abc123" becomes "1.4.0"; a null
            // ProductVersion yields null.
            var v = FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0];
            return Task.FromResult(string.IsNullOrEmpty(v) ? null : v);
        }
        catch { return Task.FromResult<string?>(null); }
    }

    public async Task<string?> GetLatestVersionAsync(CancellationToken ct)
    {
        try
        {
            // The bare catch turns network, timeout, JSON and cancellation errors alike into a
            // null result.
            var body = await Http.GetStringAsync(ManifestUrl, ct).ConfigureAwait(false);
            var mf = JsonSerializer.Deserialize<ImlApiManifest>(body, JsonOptions);
            return string.IsNullOrEmpty(mf?.Version) ? null : mf.Version;
        }
        catch { return null; }
    }

    public async Task<bool> UpdateAsync(IProgress<string> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        progress?.Report("Updating iml-api…");

        // EnsureAsync receives no token, so cancellation is only checked before and after it.
        await ImlApiUpdateService.EnsureAsync().ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Verify by re-probing, not by assuming success from EnsureAsync's
        // return alone — a restart could have failed mid-install.
        var installed = await GetInstalledVersionAsync(ct).ConfigureAwait(false);
        if (installed == null)
        {
            progress?.Report("Update failed.");
            return false;
        }

        var latest = await GetLatestVersionAsync(ct).ConfigureAwait(false);
        if (latest == null)
        {
            // Manifest unreachable — report it as done-with-warning rather
            // than a hard failure.
            progress?.Report("Updated, but could not verify version.");
            return true;
        }

        // Not newer means installed is equal or ahead, e.g. latest "2.0.0" and installed "2.0.0"
        // match; an unparsable version also counts as a match because CompareVersions returns
        // false.
        var versionsMatch = !IsNewerVersion(latest, installed);
        if (versionsMatch)
        {
            progress?.Report("Update complete.");
            return true;
        }

        progress?.Report("Update failed — version mismatch after install.");
        return false;
    }

    public bool IsNewerVersion(string? latest, string? installed) => CompareVersions(latest, installed);

    public void ApplyPendingRestart()
        => throw new NotSupportedException("iml-api does not require an app restart.");

    private static bool CompareVersions(string? remote, string? local)
    {
        if (remote == null || local == null) return false;
        // Splits only at the first hyphen: "1.2.0-beta.2" gives ["1.2.0", "beta.2"].
        var a = remote.Split('-', 2); var b = local.Split('-', 2);
        if (Version.TryParse(a[0], out var rv) && Version.TryParse(b[0], out var lv))
        {
            if (rv != lv) return rv > lv;
            var remoteHasPre = a.Length > 1; var localHasPre = b.Length > 1;
            // A release outranks a pre-release of the same number: remote "1.2.0" against local
            // "1.2.0-rc.1" returns true, while remote pre-release against local release returns
            // false.
            if (localHasPre && !remoteHasPre) return true;
            if (localHasPre && remoteHasPre) return ComparePreRelease(a[1], b[1]) > 0;
            return false;
        }
        return false;
    }

    private static int ComparePreRelease(string a, string b)
    {
        var pa = a.Split('.'); var pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // A shorter identifier list ranks lower when the shared parts are equal: "beta"
            // against "beta.1" returns -1.
            if (i >= pa.Length) return -1; if (i >= pb.Length) return 1;
            var ai = int.TryParse(pa[i], out var aInt); var bi = int.TryParse(pb[i], out var bInt);
            // Numeric identifiers compare as integers, e.g. "alpha.10" beats "alpha.9", and rank
            // below alphanumeric ones, which compare case-insensitively.
            if (ai && bi) { if (aInt != bInt) return aInt.CompareTo(bInt); }
            else if (ai) return -1; else if (bi) return 1;
            else { var cmp = string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase); if (cmp != 0) return cmp; }
        }
        return 0;
    }
}
