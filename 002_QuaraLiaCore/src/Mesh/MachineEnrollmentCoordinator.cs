using System.Net.Http;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Capability-routing front door for enrolment: one persisted profile
/// serves BOTH a profile JWT (enrol) and a pairing code (redeem), so
/// the machine classifies the credential's SHAPE FIRST—JWT ⇒ enrol, pairing code ⇒ redeem—and
/// dispatches to EXACTLY ONE endpoint, never probing the other. https + host-exact is evaluated
/// inside the Mesh join/enrol clients (MeshJoinClient / MeshEnrollClient own that check), so it
/// holds on every dispatch.
/// </summary>
public static class MachineEnrollmentCoordinator
{
    public static async Task<EnrollResult> EnrollAsync(
        string relayUrl,
        string credential,
        MachineIdentity identity,
        MachineTokenStore tokenStore,
        string meshDataDir,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        // Cancellation before dispatch comes back as a failed result, not as an
        // OperationCanceledException.
        if (ct.IsCancellationRequested) return EnrollResult.Fail("enrollment cancelled.");

        // Shared precondition: a malformed profileBase fails the whole operation BEFORE we touch
        // either endpoint, since the endpoint path differs per credential kind.
        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/enroll", out _, out var err))
            return EnrollResult.Fail(err);

        // This runs after the endpoint check, so a malformed relay URL is reported before an empty
        // credential.
        if (string.IsNullOrWhiteSpace(credential))
            return EnrollResult.Fail("credential is empty.");

        // The trimmed value is both classified and sent, so whitespace pasted around a credential
        // reaches neither endpoint.
        credential = credential.Trim();

        if (LooksLikeJwt(credential))
        {
            // Profile JWT ⇒ POST /api/mesh/enroll, body {profile, machineId}, no X-Pairing-Code.
            // The JWT is internal bearer-send only and never logged—only its shape + the path are.
            CoreDiagnostics.Log("MESH", "Enrollment credential classified as a profile JWT; using enroll path.");
            // The JWT branch never calls the redeem client, and the other branch never calls the
            // enrol client.
            return await MeshEnrollClient.EnrollAsync(relayUrl, credential, identity, tokenStore, meshDataDir, http)
                .ConfigureAwait(false);
        }
        else
        {
            // Pairing code (or any non-JWT credential) ⇒ POST /api/mesh/redeem with X-Pairing-Code.
            // SERVER-AUTHORITATIVE: the machine never predicts success; an IDEMPOTENT
            // redeem that finds the machine already bound still returns {accepted:true,
            // alreadyEnrolled:true} and the client already applies the credential + returns success
            // (MeshRedeemClient -> JoinResult.Accepted+AlreadyJoined -> EnrollResult.Ok), so
            // re-entering a spent-but-already-bound code is recoverable client-side. The ONLY
            // refused-redeem case left is a code that is spent AND not idempotent here—it refuses and
            // the machine surfaces that verbatim (it never re-derives it).
            CoreDiagnostics.Log("MESH", "Enrollment credential classified as a pairing code; using redeem path.");
            return await MeshRedeemClient.RedeemAsync(relayUrl, credential, identity, tokenStore, meshDataDir, http)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Skip-if-already-enrolled: true only when the persisted relay's profile EXACTLY
    /// matches the profile the operator named. A LEGACY relay profile has an empty
    /// <see cref="RelayEnrollment.ProfileId"/> and therefore NEVER matches, which is what triggers
    /// the forced re-enrol under the correct credential. Keyed purely on the persisted
    /// profile id—not on which endpoint/credential was used.
    /// </summary>
    public static bool AlreadyEnrolledUnder(RelayEnrollment? current, string profileId) =>
        current != null && !string.IsNullOrEmpty(profileId) && current.ProfileId == profileId;

    /// <summary>
    /// A JWT is three base64url segments separated by dots. This is a pure shape heuristic used only
    /// to PICK the endpoint — the server is the authority on whether the credential is valid.
    /// </summary>
    static bool LooksLikeJwt(string credential)
    {
        // Only the first two segments must be non-empty, so "abc.def.ghi" and "abc.def." go to
        // enrol, while "ABCD-1234", "a..c" and "a.b.c.d" go to redeem.
        var parts = credential.Split('.');
        return parts.Length == 3 && parts[0].Length > 0 && parts[1].Length > 0;
    }
}
