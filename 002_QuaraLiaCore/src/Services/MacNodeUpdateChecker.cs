using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// <para>The headless-mode update CHECKER: GET the pinned mac-node manifest,
/// parse <c>{ "version": "..." }</c>, and compare it to this daemon's own version with the
/// daemon's numeric component compare (<see cref="VersionHealthLedger.CompareVersions"/>).
/// It NEVER launches anything or replaces the daemon - it only reports whether a newer
/// version is available; the idle gate (<see cref="MacNodeIdleGatedUpdater"/>) decides
/// when the installer is allowed to actually run.</para>
/// <para>The fetch seam is an injected function, so routing and failure behavior are
/// unit-testable without a real network.</para>
/// <para>FAIL-OPEN STANCE: evidence that could not prove a newer version (manifest
/// absent - e.g. a 403 because the bucket lacks the manifest, or any other fetch /
/// parse failure, or a blank version) yields <see cref="UpdateDecision.CheckFailed"/> and
/// NEVER a launch. Unknown never launches the installer.</para>
/// </summary>
public sealed class MacNodeUpdateChecker
{
    /// <summary>The pinned mac-node update manifest.</summary>
    public const string ManifestUrl =
        "https://downloads.example/admin/quaralia/version-macos-node.json";

    /// <summary>The installer the launcher runs on apply.</summary>
    public const string InstallScriptUrl =
        "https://downloads.example/admin/quaralia/macos/install.sh";

    /// <summary>Recommended cadence for the background check loop. The loop wiring lives
    /// in the app host, not here.</summary>
    public static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromHours(6);

    private const string LogCategory = "HEADLESS_UPDATE";
    private const int MaxManifestBytes = 10 * 1024; // a manifest is a few hundred bytes; cap hostile bodies

    /// <summary>
    /// <para>The manifest shape. Only <c>version</c> participates in the decision; <c>url</c>
    /// and <c>sha256</c> are never read here. Unknown or extra properties are ignored.</para>
    /// </summary>
    public sealed record MacNodeManifest(
        [property: JsonPropertyName("version")] string Version = "",
        [property: JsonPropertyName("url")] string Url = "",
        [property: JsonPropertyName("sha256")] string Sha256 = "");

    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
    // Provider of the versions recorded as failed: a banned manifest version is NOT
    // treated as newer even if the version compare would otherwise call it newer.
    // Null provider = no ledger wired.
    private readonly Func<IReadOnlyCollection<string>>? _bannedVersions;

    public MacNodeUpdateChecker(
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        Func<IReadOnlyCollection<string>>? bannedVersions = null)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _bannedVersions = bannedVersions;
    }

    /// <summary>Check the pinned manifest against <paramref name="ownVersion"/>. Never
    /// throws: every failure is folded into <see cref="UpdateDecision.CheckFailed"/>
    /// (fail-open, see class comment) and logged.</summary>
    public async Task<UpdateDecision> CheckAsync(
        string ownVersion,
        CancellationToken cancellationToken = default)
    {
        MacNodeManifest? manifest;
        try
        {
            // Cancellation is an Exception too and lands in this catch, so CheckAsync reports
            // CheckFailed instead of rethrowing.
            manifest = await FetchAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Covers a 403 from the route (bucket still lacks the manifest), a transport
            // error, a timeout, a non-2xx status, or an unparsable body. All fail open.
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }

        // A JSON null body gives a null manifest, a missing "version" keeps the "" default and an
        // explicit null is caught by the whitespace test; all three fail.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            return Fail("manifest missing or has no version");

        return Evaluate(ownVersion, manifest.Version);
    }

    /// <summary>Fetch + parse the manifest. Public for diagnostics/tests that want the
    /// raw record; <see cref="CheckAsync"/> is the normal entry point.</summary>
    public async Task<MacNodeManifest?> FetchAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        using var response = await _send(request, cancellationToken).ConfigureAwait(false);
        // A non-2xx status throws here, and CheckAsync folds that into CheckFailed.
        response.EnsureSuccessStatusCode();

        // The declared length rejects an oversized body before any read. With no Content-Length
        // the bounded read below still caps it.
        if (response.Content.Headers.ContentLength is { } length && length > MaxManifestBytes)
            throw new InvalidDataException($"manifest Content-Length exceeds {MaxManifestBytes} bytes");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // One byte over the cap, so an oversized body can be seen: reading 10,241 bytes proves the
        // body is longer than 10,240.
        var buffer = new byte[MaxManifestBytes + 1];
        int total = 0, read;
        // Stops at end of stream or when the buffer is full, so at most 10,241 bytes are read
        // however large the body is.
        while (total < buffer.Length &&
               (read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken).ConfigureAwait(false)) > 0)
            total += read;
        if (total > MaxManifestBytes)
            throw new InvalidDataException($"manifest exceeds {MaxManifestBytes} bytes");
        // A leading UTF-8 byte-order mark decodes to U+FEFF and is trimmed before parsing.
        var json = Encoding.UTF8.GetString(buffer, 0, total).TrimStart('\uFEFF');
        return JsonSerializer.Deserialize<MacNodeManifest>(json, JsonDefaults.ReadOptions);
    }

    /// <summary>
    /// The pure decision, no I/O: a banned manifest version → <see cref="UpdateDecision.UpToDate"/>;
    /// manifest strictly ahead of own per the daemon's numeric component compare →
    /// <see cref="UpdateDecision.NewerAvailable"/>; equal or behind →
    /// <see cref="UpdateDecision.UpToDate"/>; a blank version on either side →
    /// <see cref="UpdateDecision.CheckFailed"/>. Every outcome is logged.
    /// </summary>
    public UpdateDecision Evaluate(string ownVersion, string manifestVersion)
    {
        // Blank versions are rejected before the ban check and the compare, so neither ever sees a
        // blank.
        if (string.IsNullOrWhiteSpace(ownVersion) || string.IsNullOrWhiteSpace(manifestVersion))
            return Fail("blank version (own or manifest)");

        // The ban is checked before the compare: own 1.4 with a banned manifest 1.5 reports
        // UpToDate, so a build recorded as failed is not re-applied.
        if (IsBanned(manifestVersion))
        {
            CoreDiagnostics.Log(LogCategory,
                "manifest version " + manifestVersion +
                " is banned (recorded as failed) — treating as up to date; not re-applying");
            return UpdateDecision.UpToDate;
        }

        // Only a strictly greater manifest counts as newer; an equal or older one, including a
        // downgrade, reports UpToDate.
        if (VersionHealthLedger.CompareVersions(manifestVersion, ownVersion) > 0)
        {
            CoreDiagnostics.Log(LogCategory, "newer node available " + manifestVersion + " > " + ownVersion);
            return UpdateDecision.NewerAvailable;
        }

        CoreDiagnostics.Log(LogCategory, $"up to date {ownVersion} (manifest {manifestVersion})");
        return UpdateDecision.UpToDate;
    }

    private static UpdateDecision Fail(string reason)
    {
        CoreDiagnostics.Log(LogCategory, "check failed (" + reason + ")");
        return UpdateDecision.CheckFailed;
    }

    private bool IsBanned(string candidate)
    {
        if (_bannedVersions is null || string.IsNullOrWhiteSpace(candidate)) return false;
        IReadOnlyCollection<string> banned;
        // A provider that throws or returns null is read as "no bans", and the version compare
        // then decides on its own.
        try { banned = _bannedVersions() ?? Array.Empty<string>(); }
        catch { return false; }
        foreach (var entry in banned)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            if (VersionHealthLedger.CompareVersions(entry, candidate) == 0) return true;
        }
        return false;
    }
}
