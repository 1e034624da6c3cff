using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// On success MachineId and ProfileId are set and Error is null. On failure only Error is set.
/// </summary>
public sealed record EnrollResult(bool Success, string? MachineId, string? ProfileId, string? Error)
{
    public static EnrollResult Ok(string machineId, string profileId) => new(true, machineId, profileId, null);

    public static EnrollResult Fail(string error) => new(false, null, null, error);
}

/// <summary>
/// Claims a slot with the relay using an enrollment token. On success the relay returns a
/// device token, which this stores together with the relay URL and profile so that later
/// connects can use it.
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
        // These checks run before any network call, so a bad URL, an empty token or a missing
        // profile claim never reaches the relay.
        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/enroll", out var endpoint, out var endpointError))
            return EnrollResult.Fail(endpointError);
        if (string.IsNullOrWhiteSpace(jwt))
            return EnrollResult.Fail("enrollment token is empty.");

        var profileId = EnrollmentJwt.ExtractProfileId(jwt);
        if (string.IsNullOrWhiteSpace(profileId))
            return EnrollResult.Fail("enrollment token has no profile claim (nameid/sub).");

        // Only a client created here is disposed. A caller-supplied HttpClient stays open.
        var ownsHttp = http is null;
        var client = http ?? new HttpClient();
        try
        {
            var json = BuildRequestBody(identity);

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            using var response = await client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
                return EnrollResult.Fail($"relay returned HTTP {(int)response.StatusCode}.");

            var body = await response.Content.ReadAsStringAsync();
            var token = ParseToken(body);
            if (string.IsNullOrEmpty(token))
                return EnrollResult.Fail("relay enroll response had no token.");

            // The device token is saved before the relay URL and profile record.
            tokenStore.Save(token);

            // Record where this machine points and under which profile, so a restart knows
            // how to reconnect and which profile it now represents. Persisted as a unit so
            // the restart reads a complete pair (see RelayEnrollment).
            new RelayEnrollment { RelayUrl = relayUrl, ProfileId = profileId }.Save(meshDataDir);

            return EnrollResult.Ok(identity.MachineId, profileId);
        }
        catch (Exception ex)
        {
            // Only the exception type and message are returned, never a stack trace.
            return EnrollResult.Fail("enroll request failed: " + ex.GetType().Name + " — " + ex.Message);
        }
        finally
        {
            if (ownsHttp) client.Dispose();
        }
    }

    /// <summary>The enrollment request's body: the machine's id, name, OS and daemon version.</summary>
    internal static string BuildRequestBody(MachineIdentity identity)
    {
        var descriptor = identity.BuildDescriptor([], false, null, null, null, null, null, null);
        return JsonSerializer.Serialize(
            new { machineId = identity.MachineId, displayName = identity.DisplayName,
                  os = descriptor.Os, headlessVersion = descriptor.HeadlessVersion },
            JsonDefaults.CompactOptions);
    }

    /// <summary>
    /// Returns null for malformed JSON, a non-object root, or a missing or non-string "token". The
    /// caller treats null and empty the same way.
    /// </summary>
    private static string? ParseToken(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("token", out var t)
                   && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
