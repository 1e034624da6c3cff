namespace QuaraLia.Headless;

/// <summary>
/// Merged disk + LIVE relay status returned by the <c>machine.relayStatus</c> RPC. Carries no token.
/// </summary>
/// <param name="Enabled">Effective <c>host.json.relay.enabled</c>.</param>
/// <param name="Url">Effective <c>host.json.relay.url</c>, or <c>null</c> if unset.</param>
/// <param name="ProfileId">Persisted profile id, or <c>null</c> if not enrolled.</param>
/// <param name="MachineId">This host's machine id (from identity).</param>
/// <param name="LinkState">Live <c>MeshRelayLink.Status</c> lower-cased, or <c>null</c> if no link.</param>
/// <param name="LastError">The last terminal link error observed by the host (e.g. <c>"revoked"</c>), or <c>null</c>.</param>
/// <param name="Detail">
/// Extra context for the SAME <paramref name="LinkState"/> label — at
/// <c>PendingApproval</c> it names the concrete user action (approve on an existing machine)
/// instead of leaving the engineer to guess what "pending approval" waits on. <c>null</c> when the
/// state carries no further nuance.
/// </param>
public sealed record RelayStatusSnapshot(
    bool Enabled,
    string? Url,
    string? ProfileId,
    string MachineId,
    string? LinkState,
    string? LastError,
    string? Detail = null);
