using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Enrols this machine with a one-time pairing code: POST /api/mesh/redeem with the code
/// in X-Pairing-Code. The relay is authoritative: it answers <c>{accepted, alreadyEnrolled, token,
/// profileId}</c>, and an accepted answer's token and profile are stored exactly as
/// <see cref="MeshEnrollClient"/> stores them; a refusal is surfaced verbatim.
/// </summary>
public static class MeshRedeemClient
{
    public static async Task<EnrollResult> RedeemAsync(
        string relayUrl,
        string pairingCode,
        MachineIdentity identity,
        MachineTokenStore tokenStore,
        string meshDataDir,
        HttpClient? http = null)
    {
        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/redeem", out var endpoint, out var endpointError))
            return EnrollResult.Fail(endpointError);
        if (string.IsNullOrWhiteSpace(pairingCode))
            return EnrollResult.Fail("pairing code is empty.");

        try
        {
            var json = MeshEnrollClient.BuildRequestBody(identity);

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Headers.Add("X-Pairing-Code", pairingCode.Trim());
            using var response = await MeshHttpClient.SendAsync(http ?? MeshHttpClient.Shared, request, CancellationToken.None)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using var doc = TryParse(body);
            var root = doc?.RootElement;
            var refusal = ReadString(root, "error") ?? ReadString(root, "reason") ?? ReadString(root, "message");
            if (!response.IsSuccessStatusCode)
                return EnrollResult.Fail(refusal ?? $"relay returned HTTP {(int)response.StatusCode}.");
            if (root is not { ValueKind: JsonValueKind.Object } r
                || !r.TryGetProperty("accepted", out var accepted) || accepted.ValueKind != JsonValueKind.True)
                return EnrollResult.Fail(refusal ?? "relay refused the pairing code.");

            var token = ReadString(root, "token");
            var profileId = ReadString(root, "profileId");
            if (string.IsNullOrEmpty(token))
                return EnrollResult.Fail("relay redeem response had no token.");
            if (string.IsNullOrEmpty(profileId))
                return EnrollResult.Fail("relay redeem response had no profileId.");

            tokenStore.Save(token);
            new RelayEnrollment { RelayUrl = relayUrl, ProfileId = profileId }.Save(meshDataDir);
            return EnrollResult.Ok(identity.MachineId, profileId);
        }
        catch (Exception ex)
        {
            return EnrollResult.Fail("redeem request failed: " + ex.GetType().Name + " — " + ex.Message);
        }
    }

    private static JsonDocument? TryParse(string body)
    {
        try { return JsonDocument.Parse(body); }
        catch (JsonException) { return null; }
    }

    private static string? ReadString(JsonElement? root, string name) =>
        root is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
