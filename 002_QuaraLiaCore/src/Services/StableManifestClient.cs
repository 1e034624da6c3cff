using System.Net.Http;
using System.Text.Json;

namespace QuaraLia.Core.Services;

/// <summary>
/// Reads the Stable-channel version manifest (<c>version.json</c>) from the update server. Any
/// failure (network, status, timeout, unparsable body) yields null.
/// </summary>
public sealed class StableManifestClient : IStableManifestSource
{
    private const string ManifestUrl = "https://updates.example/admin/quaralia/version.json";

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public StableManifest? GetStableManifest()
    {
        try
        {
            var json = _http.GetStringAsync(ManifestUrl).GetAwaiter().GetResult();
            return JsonSerializer.Deserialize<StableManifest>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("STABLE_MANIFEST", $"stable manifest unavailable: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
