/*
 * Wraps one HeadlessControlPlaneClient as an ISharedHeadlessConnection, passing commands and
 * connection state straight to it and re-raising its event and disconnect notifications to this
 * wrapper's subscribers. The constructor subscribes, so forwarding starts once the wrapper is
 * built.
 */
using System.Text.Json;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Abstractions;

/// <summary>Exposes one headless control-plane client as a shared connection.</summary>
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

	public Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct, string? frameId = null, string? idem = null)
		=> _client.SendCommandAsync(method, @params, ct, frameId, idem);

	public event Action<HeadlessEventFrame>? OnEvent;
	public event Action<Exception>? OnDisconnected;
	public event Action? OnReconnected;
	public event Action? OnGaveUp;

	/// <summary>
	/// If nobody has subscribed, the null-conditional invoke drops the frame without error.
	/// </summary>
	private void RaiseEvent(HeadlessEventFrame frame) => OnEvent?.Invoke(frame);

	private void RaiseDisconnected(Exception ex) => OnDisconnected?.Invoke(ex);
}
