/*
 * Rotates this machine's token with a single POST to the relay and sorts every outcome into one of
 * three kinds: success with a new token, already rotated, or transient error. The current token is
 * the only credential sent. An empty body goes out and a JSON body comes back, from which only the
 * string "token" property is read. Every failure is returned as a RotateResult, never thrown, so
 * callers branch on Kind alone.
 */
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// One-shot machine-token rotation against the relay: presents the OLD token, gets a new one.
/// A 401 means the token was ALREADY rotated, which this machine never asked for, so the token may have
/// been stolen and the machine must re-pair instead of adopting a new one.
/// </summary>
public static class MeshRotateTokenClient
{
    public const string AlreadyRotatedMessage =
        "this machine's key was already rotated elsewhere: possible theft — re-pair this machine.";

    public static async Task<RotateResult> RotateAsync(
        string relayUrl, string currentToken, HttpClient? http = null, CancellationToken ct = default)
    {
        // A bad relay URL is reported before the token check, so it shows even on an unenrolled
        // machine.
        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/rotate-token", out var url, out var err))
            return RotateResult.Transient(err!);
        if (string.IsNullOrWhiteSpace(currentToken))
            return RotateResult.Transient("this machine is not enrolled — no machine token to rotate.");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new("Bearer", currentToken);
            request.Content = new StringContent("", System.Text.Encoding.UTF8, "application/json");
            using var response = await MeshHttpClient.SendAsync(http ?? MeshHttpClient.Shared, request, ct)
                .ConfigureAwait(false);
            var status = response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // The 401 test must come before the general success test, because 401 is also a
            // non-success status and would otherwise read as transient.
            if (status == System.Net.HttpStatusCode.Unauthorized)
                return RotateResult.AlreadyRotated(AlreadyRotatedMessage);
            if (!response.IsSuccessStatusCode)
                return RotateResult.Transient($"relay returned HTTP {(int)status}");

            // For example, {"token":"abc"} yields "abc", while {"token":5} or malformed JSON
            // yields null and becomes a transient error.
            var token = ParseStringProperty(body, "token");
            if (string.IsNullOrEmpty(token))
                return RotateResult.Transient("rotate response had no token.");
            return RotateResult.Success(token);
        }
        catch (Exception ex)
        {
            // Cancellation through ct is also caught here and comes back as a transient error, not
            // an exception.
            return RotateResult.Transient("rotate request failed: " + ex.GetType().Name + " — " + ex.Message);
        }
    }

    private static string? ParseStringProperty(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Null results from a non-object root, a missing property or a non-string value.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(name, out var p)
                && p.ValueKind == JsonValueKind.String
                    ? p.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    public enum RotateResultKind { Success, AlreadyRotated, TransientError }

    /// <summary>
    /// Token is set only by Success, and Error only by the two failure kinds.
    /// </summary>
    public readonly record struct RotateResult(RotateResultKind Kind, string? Token, string? Error)
    {
        public bool Ok => Kind == RotateResultKind.Success;
        public static RotateResult Success(string token) => new(RotateResultKind.Success, token, null);
        public static RotateResult AlreadyRotated(string message) =>
            new(RotateResultKind.AlreadyRotated, null, message);
        public static RotateResult Transient(string error) => new(RotateResultKind.TransientError, null, error);
    }
}
