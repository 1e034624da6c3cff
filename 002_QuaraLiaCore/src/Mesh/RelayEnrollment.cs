using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Desired state of an optional outbound connection to a relay, persisted next to the engine
/// data. Secrets never live here.
/// </summary>
public sealed class RelayEnrollment
{
    public string ProfileId { get; set; } = "";
    public string RelayUrl { get; set; } = "";
    /// <summary>
    /// The default also applies when a saved file omits the field.
    /// </summary>
    public string ApprovalStatus { get; set; } = "Approved";

    /// <summary>
    /// Validate the relay base URL and build a full endpoint from <paramref name="relativeEndpoint"/>
    /// (a fixed server route, starting with '/'). Rejects anything but an absolute http/https URL with
    /// no query or fragment, and refuses cleartext http to a remote host — a relay URL is a credential
    /// boundary.
    /// </summary>
    public static bool TryBuildEndpoint(string relayUrl, string relativeEndpoint, out string endpoint, out string? error)
    {
        endpoint = "";
        if (string.IsNullOrWhiteSpace(relayUrl)) { error = "relay url is empty."; return false; }
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out var baseUri))
        {
            error = "relay url is not an absolute url: " + relayUrl;
            return false;
        }
        if (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp)
        {
            error = "relay url must be http or https, not '" + baseUri.Scheme + "'.";
            return false;
        }
        // IsLoopback is true for localhost, 127.x.x.x and ::1, so only a relay on this machine may
        // use plain http.
        if (baseUri.Scheme == Uri.UriSchemeHttp && !baseUri.IsLoopback)
        {
            error = "relay url must be https — refusing to send credentials over plaintext http to a remote host.";
            return false;
        }
        if (!string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment))
        {
            error = "relay url must not carry a query or fragment.";
            return false;
        }
        endpoint = baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + relativeEndpoint;
        error = null;
        return true;
    }

    private static string PathFor(string meshDataDir) => Path.Combine(meshDataDir, "relay.json");

    /// <summary>Load the saved enrollment, or null when absent/unreadable/incomplete. A corrupt file
    /// is treated as "no saved connection" rather than crashing the caller.</summary>
    public static RelayEnrollment? LoadOrNull(string meshDataDir)
    {
        var path = PathFor(meshDataDir);
        if (!File.Exists(path)) return null;
        try
        {
            var loaded = JsonSerializer.Deserialize<RelayEnrollment>(File.ReadAllText(path), JsonDefaults.ReadOptions);
            // A file without a profileId counts as no enrollment, even when its other fields are
            // set.
            if (!string.IsNullOrWhiteSpace(loaded?.ProfileId)) return loaded;
            CoreDiagnostics.Log("MESH", "relay.json has no profileId; ignoring enrollment.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are absorbed; any other exception reaches the
            // caller.
            CoreDiagnostics.Log("MESH", "relay.json unreadable, ignoring enrollment: " + ex.Message);
        }
        return null;
    }

    public void Save(string meshDataDir)
    {
        // The directory is created first so a first save works on a fresh profile.
        Directory.CreateDirectory(meshDataDir);
        FileHelper.AtomicWrite(PathFor(meshDataDir), JsonSerializer.Serialize(this, JsonDefaults.Options));
    }

    public static void Clear(string meshDataDir)
    {
        var path = PathFor(meshDataDir);
        if (File.Exists(path)) File.Delete(path);
    }
}
