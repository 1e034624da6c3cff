namespace QuaraLia.Core.Mesh;

/// <summary>
/// Per-connection state: authentication, client and profile identity, failed-auth accounting and the
/// hooks used while a command runs on this connection.
/// </summary>
public sealed class MeshConnectionContext
{
    /// <summary>Unique per accepted connection, independent of the client-supplied ClientId.</summary>
    public string ConnectionId { get; } = Guid.NewGuid().ToString("N")[..8];

    public bool IsAuthenticated { get; set; }
    public string? ClientId { get; set; }
    /// <summary>
    /// For RelayMachine, MeshRouter rejects every command whose profileId differs from ProfileId,
    /// and every command while ProfileId is empty.
    /// </summary>
    public MeshAuthKind AuthKind { get; set; }
    /// Authoritative profile for RelayMachine connections.
    public string? ProfileId { get; set; }
    public int FailedAuthAttempts { get; set; }
    /// Fires when the connection goes away so in-flight commands can stop.
    public CancellationToken ConnectionAborted { get; set; } = CancellationToken.None;
    /// Set before streaming a multi-frame command result.
    public Func<MeshCommandFrame, CancellationToken, Task>? SendCommandAsync { get; set; }
}
