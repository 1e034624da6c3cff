/*
 * Reports the iml-api version from the executable's product version and fetches the latest version
 * from a small JSON manifest, capped at 10 KiB and read through one shared HttpClient. UpdateAsync
 * hands the install to ImlApiUpdateService.EnsureAsync, then checks the result by re-reading the
 * installed version and comparing it with the manifest. IsNewerVersion and that check both go
 * through CompareVersions, which falls back to ComparePreRelease when the numeric cores are equal.
 * The update never needs an app restart, so ApplyPendingRestart always throws.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaraLia.Services.Components;

/// <summary>
/// iml-api as a component — version read from the <c>ImlApiUpdateService.ExePath</c> binary's
/// <c>FileVersionInfo.ProductVersion</c>; update via <c>ImlApiUpdateService.EnsureAsync</c>.
/// </summary>
public class ImlApiComponentManager : IComponentManager
{
    /// <summary>
    /// Static and shared by every instance; the handler recycles pooled connections after ten
    /// minutes, and every request times out after thirty seconds.
    /// </summary>
    private static readonly HttpClient _http;
    private static readonly JsonSerializerOptions _jsonOptions;

    static ImlApiComponentManager()
    {
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }

    public string Id          => "iml-api";
    public string DisplayName => "iml-api";
    public string? InstallPath => Path.GetDirectoryName(ImlApiUpdateService.ExePath);
    public bool RequiresAppRestart => false;

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct)
    {
        var exePath = ImlApiUpdateService.ExePath;
        if (exePath == null || !File.Exists(exePath)) return Task.FromResult<string?>(null);
        try
        {
            // Drops build metadata after '+', so "1.4.2+abc" becomes "1.4.2". An empty or missing
            // product version yields null.
            var pv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).ProductVersion?.Split('+')[0];
            return Task.FromResult<string?>(string.IsNullOrEmpty(pv) ? null : pv);
        }
        catch { return Task.FromResult<string?>(null); }
    }

    public async Task<string?> GetLatestVersionAsync(CancellationToken ct)
    {
        const string ManifestUrl = "https://downloads.example/admin/quaralia/version-iml-api.json";
        try
        {
            using var resp = await _http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            const int MaxManifestBytes = 10 * 1024;
            // A declared length over the cap is rejected before any body is read.
            if (resp.Content.Headers.ContentLength is { } len and > MaxManifestBytes) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The buffer is one byte over the cap, so an oversized body without Content-Length
            // fills it to 10241 bytes and fails the check below.
            var buffer = new byte[MaxManifestBytes + 1];
            int total = 0, read;
            while (total < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct).ConfigureAwait(false)) > 0)
                total += read;
            if (total > MaxManifestBytes) return null;
            // Removes a leading byte-order mark so the JSON parses.
            var json = Encoding.UTF8.GetString(buffer, 0, total).TrimStart('\uFEFF');
            var manifest = JsonSerializer.Deserialize<ImlApiManifest>(json, _jsonOptions);
            // Any exception above, including a bad status, malformed JSON or cancellation, also
            // ends in null.
            return manifest == null || string.IsNullOrEmpty(manifest.Version) ? null : manifest.Version;
        }
        catch { return null; }
    }

    public async Task<bool> UpdateAsync(IProgress<string>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        progress?.Report("Updating iml-api…");
        // EnsureAsync takes no token, so cancellation is only checked before and after it.
        await ImlApiUpdateService.EnsureAsync().ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // Verify the binary actually landed — don't trust a latest-manifest version string alone.
        var installed = await GetInstalledVersionAsync(ct).ConfigureAwait(false);
        if (installed == null) { progress?.Report("Update failed."); return false; }
        var latest = await GetLatestVersionAsync(ct).ConfigureAwait(false);
        // A manifest that cannot be read is not treated as failure once a binary is present.
        if (latest is null)                  { progress?.Report("Updated, but could not verify version."); return true; }
        // Passes unless the manifest is strictly newer; for example latest "1.3.0" against
        // installed "1.2.9" reports a mismatch.
        if (!CompareVersions(latest, installed)) { progress?.Report("Update complete."); return true; }
        progress?.Report("Update failed — version mismatch after install.");
        return false;
    }

    public bool IsNewerVersion(string latest, string installed) => CompareVersions(latest, installed);

    public void ApplyPendingRestart() => throw new NotSupportedException("iml-api does not require an app restart.");

    /// <summary>SemVer-prefix compare: major.minor.patch numerically, then a release outranks its own
    /// pre-release, then pre-release identifiers dot-segment by dot-segment.</summary>
    private static bool CompareVersions(string remote, string local)
    {
        // Splitting on the first '-' only keeps later hyphens inside the pre-release part.
        // Version.TryParse needs at least major.minor, so "2" fails and the method returns false.
        var r = remote.Split('-', 2);
        var l = local.Split('-', 2);
        if (Version.TryParse(r[0], out var rv) && Version.TryParse(l[0], out var lv))
        {
            if (rv != lv) return rv > lv;
            var rHasPre = r.Length > 1;
            var lHasPre = l.Length > 1;
            // A release outranks its own pre-release: "1.2.0" against local "1.2.0-rc.1" returns
            // true, while the reverse returns false.
            if (lHasPre && !rHasPre) return true;
            // Dot-segment comparison per SemVer §11: purely numeric identifiers compare by value and
            // sort below alphanumeric ones; alphanumeric identifiers compare case-insensitively by
            // ordinal, so "beta10" sorts below "beta2".
            return rHasPre && lHasPre && ComparePreRelease(r[1], l[1]) > 0;
        }
        return false;
    }

    private static int ComparePreRelease(string a, string b)
    {
        var ap = a.Split('.');
        var bp = b.Split('.');
        // Runs to the longer list so a shared prefix is settled by length: "rc.1" against "rc.1.2"
        // returns -1 at index 2.
        var n = Math.Max(ap.Length, bp.Length);
        for (int i = 0; i < n; i++)
        {
            if (i >= ap.Length) return -1;   // a is the shorter pre-release — sorts LOWER (SemVer §11)
            if (i >= bp.Length) return  1;   // b is the shorter pre-release — a sorts HIGHER
            // Digit strings too large for int fail TryParse and are compared as alphanumeric.
            var aNum = int.TryParse(ap[i], out var na);
            var bNum = int.TryParse(bp[i], out var nb);
            if (aNum && bNum) { if (na != nb) return na.CompareTo(nb); }
            else if (aNum)    return -1;     // numeric < alphanumeric
            else if (bNum)    return  1;
            else { var cmp = string.Compare(ap[i], bp[i], StringComparison.OrdinalIgnoreCase); if (cmp != 0) return cmp; }
        }
        // All identifiers equal, so neither pre-release is newer.
        return 0;
    }

    // Deserialized manifest type. Only .Version is consumed here.
    private sealed record ImlApiManifest(string Version = "", string Url = "", string Sha256 = "");
}
