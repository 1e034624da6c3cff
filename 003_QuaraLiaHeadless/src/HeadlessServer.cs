using System.Reflection;
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace QuaraLia.Headless;

/// <summary>
/// The Headless host — a long-running Kestrel HTTP/WebSocket listener on
/// loopback, serving a health route and the mesh WebSocket endpoint.
/// </summary>
public sealed class HeadlessServer : IAsyncDisposable
{
    public HeadlessServer(int port, MeshRouter router, MeshEventHub? events = null,
        Action<MeshResultFrame, MeshConnectionContext>? onResult = null,
        Action<MeshConnectionContext>? onClosed = null)
    {
        _port = port;
        _router = router;
        _events = events;
        _onResult = onResult;
        _onClosed = onClosed;
    }

    /// <summary>The version of the entry assembly. Captured once.</summary>
    internal static readonly string OwnVersion = ResolveOwnVersion();

    /// <summary>
    /// Prefers the informational version attribute and falls back to the assembly's numeric
    /// version. When neither resolves, or Normalize returns null, /health reports an empty version
    /// string.
    /// </summary>
    private static string ResolveOwnVersion() =>
        HeadlessVersion.Normalize(
            System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString())
        ?? "";

    /// <summary>One mesh WebSocket message (UTF-8 JSON). Larger payloads belong
    /// in S3, referenced by key — never inline.</summary>
    public const int MaxFrameBytes = 5 * 1024 * 1024;

    private readonly int _port;
    private readonly MeshRouter _router;
    private readonly MeshEventHub? _events;
    private readonly Action<MeshResultFrame, MeshConnectionContext>? _onResult;
    private readonly Action<MeshConnectionContext>? _onClosed;
    private WebApplication? _app;

    public int Port { get; private set; }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Listen on loopback ONLY — never 0.0.0.0.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, _port));
        var app = builder.Build();

        app.UseWebSockets();

        app.MapGet("/health", () => Results.Json(new
        {
            status = "healthy",
            timestamp = DateTime.UtcNow.ToString("O"),
            version = OwnVersion,
        }));

        // Mesh WebSocket endpoint — commands and results, multiplexed by Id.
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            // A browser-origin upgrade that ISN'T the extension is rejected
            // outright, so local web pages cannot even open the socket.
            var origin = context.Request.Headers["Origin"].ToString();
            // An absent Origin header, as from non-browser clients, passes. A present one must
            // parse as an absolute URI with the moz-extension scheme, or the request gets 403
            // before any upgrade.
            if (!string.IsNullOrEmpty(origin)
                && (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri) || originUri.Scheme != "moz-extension"))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RunConnectionAsync(socket, _router, _events, context.RequestAborted, _onResult, _onClosed);
        });

        // If startup fails, for example because the port is already bound, the half-built app is
        // disposed and _app stays null. WaitForShutdownAsync then completes at once, and
        // ShutdownToken is CancellationToken.None.
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
        _app = app;
        // With port 0, Kestrel picks a free port, and reading the bound address back reports the
        // real one. If no address is published, the configured port is kept.
        Port = app.Services.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>()?
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?
            .Addresses is { Count: > 0 } addresses
                ? new Uri(addresses.First()).Port : _port;
    }

    /// <summary>Block until the host shuts down — used by the standalone daemon's
    /// main loop so the process stays alive to serve.</summary>
    public Task WaitForShutdownAsync(CancellationToken ct = default) =>
        _app?.WaitForShutdownAsync(ct) ?? Task.CompletedTask;

    /// <summary>Fires when the host begins graceful shutdown.</summary>
    public CancellationToken ShutdownToken =>
        _app?.Lifetime.ApplicationStopping ?? CancellationToken.None;

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }

    /// <summary>Host-generic mesh connection handler.</summary>
    internal static async Task RunConnectionAsync(System.Net.WebSockets.WebSocket socket,
        MeshRouter router, MeshEventHub? events, CancellationToken ct,
        Action<MeshResultFrame, MeshConnectionContext>? onResult = null,
        Action<MeshConnectionContext>? onClosed = null)
    {
        // Each socket gets its own context, send lock, buffer and message stream. Only the router
        // and the event hub are shared across connections.
        var connection = new MeshConnectionContext { AuthKind = MeshAuthKind.Normal };
        connection.ConnectionAborted = ct;
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        // A WebSocket allows one send in flight at a time. Every send path takes this lock: pushed
        // commands, events, handler results and inline error replies.
        var sendLock = new SemaphoreSlim(1, 1);
        connection.SendCommandAsync = async (frame, token) =>
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, JsonDefaults.CompactOptions);
            await sendLock.WaitAsync(token);
            try
            {
                // A send after the socket left Open is skipped without error, because handlers and
                // events can finish after the peer has gone.
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
            }
            finally { sendLock.Release(); }
        };
        using var subscription = events?.Subscribe(connection,
            frame => SendFrameAsync(frame),
            // Overflow prunes and closes PROMPTLY via Abort().
            () =>
            {
                CoreDiagnostics.Log("MESH", $"Aborting connection {connection.ConnectionId}: event queue overflowed (§6.7)");
                // Abort does not wait on the send lock or on the peer. It makes the pending
                // receive fail, which ends the loop.
                socket.Abort();
            });

        var pump = new MeshDispatchPump(router,
            result => SendFrameAsync(result), "headless");
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // One stream is reused per connection. SetLength(0) keeps its capacity, so the
                // largest frame seen, up to MaxFrameBytes, stays allocated.
                message.SetLength(0);
                bool oversized = false;
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                        return;
                    }
                    // A bound: even a runaway sender can cost only this bound
                    // plus one of our receive buffers.
                    if (!oversized && message.Length + received.Count > MaxFrameBytes)
                        oversized = true;
                    if (!oversized)
                        message.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);

                MeshResultFrame reply;
                if (oversized)
                {
                    // The Id is empty because the frame was never parsed, so no caller Id is
                    // known.
                    reply = MeshResultFrame.Failure("", "FRAME_TOO_LARGE",
                        $"Frame exceeds {MaxFrameBytes} bytes; send bulk payloads as S3 references.");
                }
                else if (received.MessageType != WebSocketMessageType.Text)
                {
                    reply = MeshResultFrame.Failure("", "INVALID_PARAMS",
                        "Binary frames are not part of the protocol; send UTF-8 JSON text frames.");
                }
                else
                {
                    // GetBuffer avoids a copy, but the array can be longer than the data, so only
                    // Length bytes are decoded. The int cast cannot overflow because Length never
                    // exceeds MaxFrameBytes.
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    // Result frames are inbound too: they correlate to an
                    // in-flight call by Id and are consumed by the owner —
                    // never enqueued as commands, never pumped.
                    if (SniffKind(text) == "result")
                    {
                        // With no result owner, inbound result frames are discarded and get no
                        // reply.
                        if (onResult == null) continue;
                        try
                        {
                            var inbound = JsonSerializer.Deserialize<MeshResultFrame>(text, JsonDefaults.ReadOptions);
                            if (inbound != null) onResult(inbound, connection);
                        }
                        catch (JsonException)
                        {
                            // Malformed result frames are dropped.
                        }
                        continue;
                    }
                    // Everything not sniffed as "result" reaches command validation and gets an
                    // error reply when invalid. That includes a missing or non-string kind and
                    // unparsable JSON.
                    var (command, error) = ParseAndValidate(text);
                    if (error != null)
                    {
                        reply = error;
                    }
                    else
                    {
                        // Handlers run off the receive loop so slow commands
                        // never stall the socket.
                        pump.Post(command!, connection);
                        continue;
                    }
                }

                // Error replies are sent inline from the receive loop, under the same lock as pump
                // results.
                var replyBytes = JsonSerializer.SerializeToUtf8Bytes(reply, JsonDefaults.CompactOptions);
                await sendLock.WaitAsync(ct);
                try { await socket.SendAsync(new ArraySegment<byte>(replyBytes), WebSocketMessageType.Text, true, ct); }
                finally { sendLock.Release(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex)
        {
            CoreDiagnostics.Log("MESH", $"Connection {connection.ConnectionId} dropped: {ex.Message}");
        }
        finally
        {
            // Drain in-flight handlers before the subscription is disposed.
            await pump.DrainAsync(TimeSpan.FromSeconds(2));
            // Runs after the drain returns, bounded at 2 s, whether the connection ended by close,
            // cancellation or error.
            onClosed?.Invoke(connection);
        }

        // Every outbound frame — handler result or published event — serialized
        // through one lock so the text stream stays coherent.
        async Task SendFrameAsync<TFrame>(TFrame frame)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, JsonDefaults.CompactOptions);
            await sendLock.WaitAsync(ct);
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
            }
            finally { sendLock.Release(); }
        }
    }

    /// <summary>Sniffs a frame's <c>kind</c> without committing to a full
    /// command deserialize. Unknown/missing kind → null, which falls through to
    /// command validation.</summary>
    private static string? SniffKind(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A top-level array, a scalar or a non-string kind all yield null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("kind", out var kind)
                   && kind.ValueKind == JsonValueKind.String
                ? kind.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Returns a parsed command, or the failure frame to send back.</summary>
    private static (MeshCommandFrame? Command, MeshResultFrame? Error) ParseAndValidate(string text)
    {
        MeshCommandFrame? command;
        try
        {
            command = JsonSerializer.Deserialize<MeshCommandFrame>(text, JsonDefaults.ReadOptions);
        }
        catch (JsonException ex)
        {
            return (null, MeshResultFrame.Failure("", "INVALID_PARAMS", $"Malformed frame: {ex.Message}"));
        }

        // A parsed frame of another kind still echoes its Id when present, so the peer can
        // correlate the error.
        if (command == null || command.Kind != "command")
            return (null, MeshResultFrame.Failure(command?.Id ?? "", "INVALID_PARAMS",
                "Expected a frame with kind 'command'."));
        // A null Id becomes empty, so later failure frames and dispatch never see null.
        command.Id ??= "";

        // Version handling: a peer outside the served range is refused here.
        if (command.V > 1 || command.V < 1)
            return (null, MeshResultFrame.Failure(command.Id, "INVALID_PARAMS",
                $"Unsupported protocol version {command.V}; this node serves 1..1."));

        return (command, null);
    }
}
