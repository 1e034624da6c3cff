/*
 * Abstracts a headless control-plane connection shared by several consumers. Commands go out
 * through SendCommandAsync, and event frames, disconnects, reconnects and give-ups arrive as
 * events. SingleClientConnection wraps one client: its constructor subscribes to the client's
 * event and disconnect notifications and re-raises them to its own subscribers. OnReconnected and
 * OnGaveUp are never raised by it.
 */
using System.Text.Json;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Abstractions;

public interface ISharedHeadlessConnection
{
    bool IsConnected { get; }

    Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct = default, string? frameId = null, string? idem = null);

    event Action<HeadlessEventFrame>? OnEvent;

    event Action<Exception>? OnDisconnected;

    event Action? OnReconnected;

    event Action? OnGaveUp;
}
/// <summary>
/// Multi-consumer wrapper over a <see cref="HeadlessControlPlaneClient"/>. Dispatches events to all subscribers.
/// </summary>
public sealed class SingleClientConnection : ISharedHeadlessConnection
{
    private readonly HeadlessControlPlaneClient _client;

    public SingleClientConnection(HeadlessControlPlaneClient client)
    {
        _client = client;
        _client.OnEvent += RaiseEvent;
        _client.OnDisconnected += RaiseDisconnected;
    }

    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// Forwards directly to the client; ct has no default here, unlike on the interface, so callers
    /// holding the class type must pass one.
    /// </summary>
    public Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct, string? frameId = null, string? idem = null)
        => _client.SendCommandAsync(method, @params, ct, frameId, idem);

    public event Action<HeadlessEventFrame>? OnEvent;
    public event Action<Exception>? OnDisconnected;
    public event Action? OnReconnected; // no-op for single client
    public event Action? OnGaveUp;

    private void RaiseEvent(HeadlessEventFrame frame) => OnEvent?.Invoke(frame);
    private void RaiseDisconnected(Exception? ex) => OnDisconnected?.Invoke(ex!);
}
