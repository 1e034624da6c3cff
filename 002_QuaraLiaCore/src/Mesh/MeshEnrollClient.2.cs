/*
 * Enrolls this machine with a relay. It checks the relay URL and the enrollment JWT, reads the
 * profile id from the JWT, POSTs the machine id, display name, OS and version with the JWT as a
 * bearer token, and on success stores the returned machine token and a RelayEnrollment record.
 * Every failure, including exceptions, comes back as an EnrollResult with Success false and a
 * message instead of being thrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// A success carries MachineId and ProfileId with a null Error; a failure carries only Error.
/// </summary>
public sealed record EnrollResult(bool Success, string? MachineId, string? ProfileId, string? Error)
{
    public static EnrollResult Ok(string machineId, string profileId) => new(true, machineId, profileId, null);

    public static EnrollResult Fail(string error) => new(false, null, null, error);
}

/// <summary>
/// POSTs the enrollment JWT to the relay's /api/mesh/enroll endpoint, saves the returned
/// machine token in the token store and records the enrollment (profile and relay URL)
/// in the mesh data directory.
/// </summary>
public static class MeshEnrollClient
{
    public static async Task<EnrollResult> EnrollAsync(
        string relayUrl,
        string jwt,
        MachineIdentity identity,
        MachineTokenStore tokenStore,
        string meshDataDir,
        HttpClient? http = null)
    {
        if (string.IsNullOrWhiteSpace(relayUrl))
        {
            return EnrollResult.Fail("relay url is empty.");
        }
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return EnrollResult.Fail("enrollment token is empty.");
        }

        // The profile id is read before any network call, so a JWT without one fails without
        // contacting the relay.
        var profileId = EnrollmentJwt.ExtractProfileId(jwt);
        if (string.IsNullOrWhiteSpace(profileId))
        {
            return EnrollResult.Fail("enrollment token has no profile claim (nameid/sub).");
        }

        // A client passed in by the caller is left open; only a client created here is disposed in
        // the finally.
        var ownsHttp = http is null;
        http ??= new HttpClient();
        try
        {
            var descriptor = identity.BuildDescriptor(Array.Empty<string>());
            var body = JsonSerializer.Serialize(
                new
                {
                    machineId = identity.MachineId,
                    displayName = identity.DisplayName,
                    os = descriptor.Os,
                    headlessVersion = descriptor.HeadlessVersion
                },
                JsonDefaults.CompactOptions);

            // Example: a relay URL ending in "//" loses both slashes before the path is appended,
            // so the endpoint never contains a doubled slash.
            var endpoint = relayUrl.TrimEnd('/') + "/api/mesh/enroll";
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return EnrollResult.Fail($"relay returned HTTP {(int)response.StatusCode}.");
            }

            var responseJson = await response.Content.ReadAsStringAsync();
            var token = ParseToken(responseJson);
            if (string.IsNullOrEmpty(token))
            {
                return EnrollResult.Fail("relay enroll response had no token.");
            }

            // Runs only after a non-empty token has been parsed, so a non-success status or a
            // malformed reply leaves the token store unchanged.
            tokenStore.Save(token!);

            var enrollment = new RelayEnrollment
            {
                ProfileId = profileId,
                RelayUrl = relayUrl,
                // The raw enrollment JWT is not persisted.
            };
            // RelayUrl is stored as given, without the trailing-slash trimming used to build the
            // endpoint.
            enrollment.Save(meshDataDir);

            return EnrollResult.Ok(identity.MachineId, profileId);
        }
        catch (Exception ex)
        {
            return EnrollResult.Fail($"enroll request failed: {ex.GetType().Name} — {ex.Message}");
        }
        finally
        {
            if (ownsHttp)
            {
                http.Dispose();
            }
        }
    }

    /// <summary>
    /// Yields the string property "token" of a JSON object reply; a non-object root, a missing or
    /// non-string token, or invalid JSON gives null.
    /// </summary>
    private static string? ParseToken(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("token", out var tokenEl)
                   && tokenEl.ValueKind == JsonValueKind.String
                ? tokenEl.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
