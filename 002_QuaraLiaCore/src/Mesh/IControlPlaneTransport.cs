namespace QuaraLia.Core.Mesh;

/// <summary>
/// Seam over the two WebSocket clients (loopback server + relay client) so the
/// Core state machine is testable without real sockets. Messages are passed as
/// UTF-8; the transport owns the ws framing + text/binary handling.
/// </summary>
internal interface IControlPlaneTransport : IAsyncDisposable
{
    /// <summary>
    /// Implementations stand in for real sockets so the state machine can run in tests.
    /// </summary>
    Task ConnectAsync(Uri uri, CancellationToken ct);
    ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct);
    /// <summary>
    /// Returns one whole message as text; framing is handled inside the transport, not by the
    /// caller.
    /// </summary>
    ValueTask<string> ReceiveAsync(CancellationToken ct);
    Task CloseAsync(CancellationToken ct);
}
