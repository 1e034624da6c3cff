/*
 * Runs a loopback-only ASP.NET Core host that serves a JSON health probe and upgrades /ws requests
 * to WebSockets, with one receive loop per connection and all loops sharing one MeshRouter.
 * StartAsync must run first: it builds and starts the app, stores it and records the bound port,
 * and only then do WaitForShutdownAsync and DisposeAsync act on anything. Each connection
 * reassembles fragmented messages and hands frames whose kind is "result" to the onResult
 * callback. Everything else is parsed as a command for the router and answered with one reply.
 * Replies, host-pushed commands and subscribed events share a per-connection lock, so only one
 * send is in flight at a time.
 */
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaraLia.Headless;

/// <summary>
/// Headless node: Kestrel on loopback, WebSocket upgrades plus a health probe, one
/// MeshRouter shared by every connection (spec §6.1, §6.8, §10).
/// </summary>
public sealed class HeadlessServer : IAsyncDisposable {
    /// <summary>
    /// Upper bound on a reassembled incoming message: 5 * 1024 * 1024 = 5,242,880 bytes. Larger
    /// messages are drained and answered with FRAME_TOO_LARGE.
    /// </summary>
    public const int MaxFrameBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Set by StartAsync from the addresses the server reports after starting, so it reflects the
    /// port Kestrel actually bound rather than only the requested one.
    /// </summary>
    public int Port { get; private set; }

    private readonly int _port;
    private readonly MeshRouter _router;
    private readonly MeshEventHub? _events;
    private readonly Action<MeshResultFrame, MeshConnectionContext>? _onResult;
    private readonly Action<MeshConnectionContext>? _onClosed;
    private WebApplication? _app;

    public HeadlessServer(int port, MeshRouter router, MeshEventHub? events = null,
        Action<MeshResultFrame, MeshConnectionContext>? onResult = null,
        Action<MeshConnectionContext>? onClosed = null) {
        _port = port;
        _router = router;
        _events = events;
        _onResult = onResult;
        _onClosed = onClosed;
    }

    public async Task StartAsync() {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Binding only IPAddress.Loopback keeps the listener off external interfaces.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, _port));
        var app = builder.Build();
        app.UseWebSockets();
        app.MapGet("/health", () => Results.Json(new { status = "healthy", time = DateTime.UtcNow.ToString("O") }));
        app.Map("/ws", async context => {
            if (!context.WebSockets.IsWebSocketRequest) {
                context.Response.StatusCode = 400;
                return;
            }
            // §10 DNS-rebinding / drive-by defense: only accept our own client
            // origin. A browser cross-origin upgrade always carries Origin, so
            // rejecting foreign origins closes that vector; native clients
            // (no Origin header) and moz-extension: browser clients pass.
            var origin = context.Request.Headers["Origin"].ToString();
            // An absent or empty Origin passes, and so does one that parses as an absolute URI
            // with scheme moz-extension. Any other value, including one that fails to parse, gets
            // 403.
            if (!string.IsNullOrEmpty(origin)
                && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri)
                     && originUri.Scheme == "moz-extension")) {
                context.Response.StatusCode = 403;
                return;
            }
            // The socket is disposed when this handler returns, which happens only after
            // RunConnectionAsync has left its loop.
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RunConnectionAsync(socket, _router, _events, context.RequestAborted, _onResult, _onClosed);
        });
        await app.StartAsync();
        _app = app;
        var addreses = (app.Services.GetService(typeof(Microsoft.AspNetCore.Hosting.Server.IServer))
            as Microsoft.AspNetCore.Hosting.Server.IServer)
            ?.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
            ?.Addresses;
        // Takes the port of the first reported address, falling back to the configured port when
        // the server or its address feature is unavailable.
        Port = addreses?.Select(a => new Uri(a).Port).FirstOrDefault() ?? _port;
    }

    public Task WaitForShutdownAsync(CancellationToken ct = default)
        => _app?.WaitForShutdownAsync(ct) ?? Task.CompletedTask;

    public async ValueTask DisposeAsync() {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>
    /// Owns one connection for its lifetime: it builds the context, wires the outbound pushes, then
    /// loops reading whole messages and replying until the peer closes, the token cancels or the
    /// socket leaves Open.
    /// </summary>
    internal static async Task RunConnectionAsync(WebSocket socket, MeshRouter router,
        MeshEventHub? events, CancellationToken ct,
        Action<MeshResultFrame, MeshConnectionContext>? onResult = null,
        Action<MeshConnectionContext>? onClosed = null) {
        var connection = new MeshConnectionContext();
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        // WebSocket allows one outstanding send at a time. This lock is shared by the reply path,
        // SendCommandAsync and the event subscription so their sends never interleave.
        var sendLock = new SemaphoreSlim(1, 1);

        // Server-pushed command frames (used by "host" mode, §6.5): any code can
        // enqueue a frame and it goes down this connection as a regular reply.
        connection.SendCommandAsync = async (frame, c) => {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, JsonDefaults.CompactOptions);
            // Uses the caller's token c rather than the connection token, so the sender can cancel
            // a pushed command. Once the socket is no longer Open, the frame is dropped without
            // error.
            await sendLock.WaitAsync(c);
            try {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, c);
            } finally { sendLock.Release(); }
        };

        // Push subscribed app events down this connection (§3.6 step 4).
        using var subscription = events?.Subscribe(connection, async frame => {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, JsonDefaults.CompactOptions);
            // Event pushes wait on the connection token, so they stop when the request is aborted.
            await sendLock.WaitAsync(ct);
            try {
                if (socket.State == WebSocketState.Open) {
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
                }
            } finally { sendLock.Release(); }
        }, () => {
            // Per-subscriber queue overflowed → close the connection (§6.7).
            CoreDiagnostics.Log("MESH", $"Aborting connection {connection.ConnectionId}: event queue overflowed (§6.7)");
            // Aborting moves the socket out of Open, which ends the receive loop below and leads
            // to onClosed.
            socket.Abort();
        });

        try {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested) {
                // The stream is reused across messages; resetting the length keeps its capacity.
                message.SetLength(0);
                var oversized = false;
                WebSocketReceiveResult result;
                do {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close) {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                        // Returning here still runs the finally block, so onClosed fires for clean
                        // closes too.
                        return;
                    }
                    // Once the limit is crossed, later fragments are still received but discarded,
                    // so the next message starts on a clean boundary. For example, with 16 KiB
                    // reads, the fragment that would push the total past 5,242,880 bytes sets the
                    // flag.
                    if (!oversized && message.Length + result.Count > MaxFrameBytes) oversized = true;
                    if (!oversized) message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                MeshResultFrame reply;
                if (oversized) {
                    // The id is empty because the oversized body was never parsed.
                    reply = MeshResultFrame.Failure("", "FRAME_TOO_LARGE",
                        $"Frame exceeds {MaxFrameBytes} bytes; send bulk payloads as S3 references.");
                } else if (result.MessageType != WebSocketMessageType.Text) {
                    // The message type of the final fragment decides text versus binary.
                    reply = MeshResultFrame.Failure("", "INVALID_PARAMS",
                        "Binary frames are not part of the protocol; send UTF-8 JSON text frames.");
                } else {
                    var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    // SniffKind returns null for invalid JSON, so such input falls through to
                    // ParseAndDispatchAsync and gets its INVALID_PARAMS reply there.
                    if (SniffKind(json) == "result") {
                        // Completion of a host-mode command, not a new command —
                        // route it to the resume wait instead of the router (§3.7).
                        if (onResult is not null) {
                            try {
                                var frame = JsonSerializer.Deserialize<MeshResultFrame>(json, JsonDefaults.ReadOptions);
                                if (frame is not null) onResult(frame, connection);
                            } catch (JsonException) { /* malformed result: nothing to correlate */ }
                        }
                        // A result frame gets no reply, and it is dropped entirely when onResult
                        // is null.
                        continue;
                    }
                    reply = await ParseAndDispatchAsync(message, router, connection);
                }
                // Every message other than a result frame produces exactly one reply, including
                // the error cases above.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(reply, JsonDefaults.CompactOptions);
                await sendLock.WaitAsync(ct);
                try {
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
                } finally { sendLock.Release(); }
            }
        } catch (OperationCanceledException) {
            // shutdown
        } catch (WebSocketException e) {
            // A dropped socket is logged rather than rethrown, so the handler ends normally.
            CoreDiagnostics.Log("MESH", $"Connection {connection.ConnectionId} dropped: {e.Message}");
        } finally {
            onClosed?.Invoke(connection);
        }
    }

    /// <summary>Cheap envelope sniff so responses (which have no method) aren't run through the command parser.</summary>
    private static string? SniffKind(string json) {
        try {
            // Parses the whole text; only a top-level object with a string "kind" yields a value.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
                ? k.GetString()
                : null;
        } catch (JsonException) { return null; }
    }

    private static async Task<MeshResultFrame> ParseAndDispatchAsync(
        MemoryStream message, MeshRouter router, MeshConnectionContext connection) {
        MeshCommandFrame? frame;
        try {
            frame = JsonSerializer.Deserialize<MeshCommandFrame>(
                Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), JsonDefaults.ReadOptions);
        } catch (JsonException e) {
            return MeshResultFrame.Failure("", "INVALID_PARAMS", $"Malformed frame: {e.Message}");
        }
        // A frame that deserializes but carries another kind still echoes its id when present.
        if (frame is null || frame.Kind != "command") {
            return MeshResultFrame.Failure(frame?.Id ?? "", "INVALID_PARAMS",
                "Expected a frame with kind 'command'.");
        }
        frame.Id ??= "";
        // Only version 1 is accepted, so 0 and 2 both fail, carrying the frame id.
        if (frame.V > 1 || frame.V < 1) {
            return MeshResultFrame.Failure(frame.Id, "INVALID_PARAMS",
                $"Unsupported protocol version {frame.V}; this node serves {1}..{1}.");
        }
        // The router's result becomes the connection's reply unchanged.
        return await router.DispatchAsync(frame, connection);
    }
}
