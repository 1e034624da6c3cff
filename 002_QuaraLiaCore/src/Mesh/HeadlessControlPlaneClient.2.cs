using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Control-plane client for the headless host's <c>/ws</c> mesh endpoint. Authenticates with the
/// pairing token, sends <c>command</c> frames, correlates each <c>result</c> frame back to its
/// command by a locally-minted id, and raises <c>event</c> frames.
/// <para>
/// The wire frames are plain JSON: one command shape out, one correlated result shape plus a free-
/// floating event shape back.
/// </para>
/// </summary>
public sealed class HeadlessControlPlaneClient : IAsyncDisposable, IDisposable
{
    /// <summary>Seventy seconds per command (and for the authentication handshake). Generous,
    /// still bounded.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(70);

    /// <summary>
    /// The transport is owned here: DisposeAsync closes and disposes it, so one instance must not
    /// be shared between clients.
    /// </summary>
    private readonly IControlPlaneTransport _transport;
    /// <summary>
    /// Called once per connect attempt, not at construction, so a token or port written after
    /// startup is picked up on the next attempt.
    /// </summary>
    private readonly Func<string> _tokenProvider;
    private readonly Func<Uri> _uriProvider;
    /// <summary>
    /// Keyed by the locally minted command id; an entry lives from just before the frame is sent
    /// until the result arrives, the command times out, or the connection fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// A WebSocket allows only one send in flight at a time; this lock keeps concurrent commands
    /// from interleaving their frames.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _loopCts = new();
    private Task? _receiveLoop;
    /// <summary>
    /// Volatile because it is written by the receive loop and by dispose, and read by callers on
    /// other threads.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// 0 or 1, set with Interlocked.Exchange so the dispose steps run exactly once.
    /// </summary>
    private int _disposed;

    public bool IsConnected => _connected;

    /// <summary>
    /// Every <c>event</c> frame received on this connection, whether or not this connection issued
    /// the command it relates to. Raised off the receive loop; a handler must not block it.
    /// </summary>
    public event Action<HeadlessEventFrame>? OnEvent;

    /// <summary>
    /// Raised when the channel is lost — host restart or socket error (not on dispose). In-flight
    /// <see cref="SendCommandAsync"/> callers fail promptly with the fault rather than hanging for
    /// the command timeout.
    /// </summary>
    public event Action<Exception?>? OnDisconnected;

    public HeadlessControlPlaneClient()
        : this(new ClientWebSocketTransport(), DefaultTokenProvider, DefaultUriProvider)
    {
    }

    internal HeadlessControlPlaneClient(
        IControlPlaneTransport transport, Func<string> tokenProvider, Func<Uri> uriProvider)
    {
        _transport = transport;
        _tokenProvider = tokenProvider;
        _uriProvider = uriProvider;
    }

    // ---- Defaults: reach the local host and its token. ----

    private static string MeshDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia", "mesh");

    private static int ReadPort(string meshDir)
    {
        // host.json is the host's discovery file; no file, or any read/parse hiccup, means the
        // host just is not up — fall back to the default rather than guess a port.
        var hostFile = Path.Combine(meshDir, "host.json");
        try
        {
            if (File.Exists(hostFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(hostFile));
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("port", out var port)
                    && port.ValueKind == JsonValueKind.Number
                    && port.TryGetInt32(out var p)
                    && p > 0 && p < 65536)
                    return p;
            }
        }
        catch { /* fall through to the default below */ }
        // Used when host.json is missing, unreadable, not an object, or holds a port outside
        // 1..65535.
        return 47815;
    }

    private static Uri DefaultUriProvider() =>
        new($"ws://127.0.0.1:{ReadPort(MeshDir)}/ws");

    private static string DefaultTokenProvider() =>
        new PairingTokenStore(MeshDir, new DpapiSecretProtector()).GetOrCreate().token;

    // ---- Connect + authenticate. ----

    /// <summary>
    /// Connects, authenticates with the pairing token, and starts the background reader. Returns
    /// <see cref="ConnectOutcome.Connected"/> on success; otherwise the <see cref="ConnectOutcome"/>
    /// distinguishes host-not-listening (safe to retry) from a rejected pairing token or a rate
    /// limit (never retry in a tight loop). Transport/protocol exceptions are caught.
    /// </summary>
    public async Task<ConnectOutcome> ConnectAndAuthenticateAsync(CancellationToken ct)
    {
        string token;
        Uri uri;
        try
        {
            // A throwing provider is reported as AuthFailed, not NotRunning, so the caller does
            // not treat bad setup as a host it should retry.
            uri = _uriProvider();
            token = _tokenProvider();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Headless control-plane setup failed: {ex.Message}");
            return ConnectOutcome.AuthFailed;
        }

        try
        {
            // Any connect failure, including the transport's own 5-second bound, counts as the
            // host not listening.
            await _transport.ConnectAsync(uri, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
        {
            return ConnectOutcome.NotRunning;
        }

        // Bounded handshake: a peer that accepts the connection but never answers the auth frame
        // must not hang the caller.
        try
        {
            using var authCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One timeout covers both the send and the wait for the reply, so the whole handshake
            // is bounded at 70 seconds.
            authCts.CancelAfter(CommandTimeout);
            // Eight hex characters are enough here because only one command is outstanding during
            // the handshake.
            var authId = "auth-" + Guid.NewGuid().ToString("N")[..8];
            await SendFrameAsync(authId, "machine.authenticate", w =>
            {
                w.WriteStartObject();
                w.WriteString("token", token);
                w.WriteEndObject();
            }, authCts.Token).ConfigureAwait(false);

            // A non-ok authenticate result carries an error object; it is classified, and the
            // never-authenticated connection is discarded.
            var authFrame = await AwaitResultBeforeLoopAsync(authId, authCts.Token).ConfigureAwait(false);
            // Only a JSON literal true counts as success; a missing ok, false, or a string such as
            // "true" is a failure.
            if (!authFrame.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
            {
                var outcome = ClassifyAuthFailure(authFrame);
                // CancellationToken.None so the close still runs after the caller's token has
                // fired.
                try { await _transport.CloseAsync(CancellationToken.None).ConfigureAwait(false); }
                catch { /* discarding a connection that never authenticated */ }
                return outcome;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
        {
            // A handshake timeout also lands here, because the linked token throws
            // OperationCanceledException.
            return ConnectOutcome.NotRunning;
        }

        // Set before the loop starts, so a result that arrives at once still finds
        // SendCommandAsync allowed.
        _connected = true;
        // The receive side belongs to the loop from here on; AwaitResultBeforeLoopAsync must not
        // be called again after this.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_loopCts.Token));
        return ConnectOutcome.Connected;
    }

    /// <summary>
    /// Reads frames (skipping non-JSON noise) until the <c>result</c> for <paramref name="id"/>
    /// arrives. Used only for the one synchronous bootstrap round trip before the background
    /// loop owns the receive side.
    /// </summary>
    private async Task<JsonElement> AwaitResultBeforeLoopAsync(string id, CancellationToken ct)
    {
        while (true)
        {
            // A null from the transport means the peer sent a close frame.
            var text = await _transport.ReceiveAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("headless connection lost");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(text); }
            catch (JsonException) { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String && k.GetString() == "result"
                    && root.TryGetProperty("id", out var rid) && rid.ValueKind == JsonValueKind.String && rid.GetString() == id)
                {
                    // Clone, because doc is disposed when the using block ends and the element
                    // would then be invalid.
                    return root.Clone();
                }
            }
        }
    }

    /// <summary>
    /// Maps a non-ok <c>machine.authenticate</c> result frame to its outcome: an error with code
    /// <c>RATE_LIMITED</c> or with <c>retryable</c> set → <see cref="ConnectOutcome.RateLimited"/>;
    /// any other error code, a malformed error object, or a frame with no readable error →
    /// <see cref="ConnectOutcome.AuthFailed"/>.
    /// </summary>
    private static ConnectOutcome ClassifyAuthFailure(JsonElement authFrame)
    {
        if (authFrame.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
        {
            var code = err.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String ? codeEl.GetString() : null;
            var retryable = err.TryGetProperty("retryable", out var retryEl) && retryEl.ValueKind == JsonValueKind.True;
            // retryable takes precedence over the code: an error flagged retryable with any code
            // is still RateLimited.
            if (retryable || code == "RATE_LIMITED") return ConnectOutcome.RateLimited;
        }
        return ConnectOutcome.AuthFailed;
    }

    // ---- Commands. ----

    /// <summary>
    /// Sends one command and awaits its correlated <c>result</c> frame. <paramref name="params"/>
    /// is the raw params object, written to the frame as is. Returns the full result frame; the
    /// caller checks <c>ok</c>/<c>error</c>.
    /// </summary>
    public async Task<JsonElement> SendCommandAsync(
        string method, JsonElement? @params, CancellationToken ct)
    {
        // This check is not atomic with the send; a connection that drops just after it is handled
        // by FailAllPending failing this entry.
        if (!_connected) throw new InvalidOperationException("headless connection lost");

        var id = "cmd-" + Guid.NewGuid().ToString("N")[..8];
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending so a fast reply cannot arrive before anyone is
        // waiting for it.
        _pending[id] = tcs;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(CommandTimeout);

            // We hold the caller's raw JSON element; re-emit it verbatim rather than deserialize
            // and re-serialize it.
            await SendFrameAsync(id, method, @params is { } p ? w => p.WriteTo(w) : null, cts.Token)
                .ConfigureAwait(false);

            // Registered after the send. If the send itself times out or is cancelled, that
            // exception reaches the caller straight away.
            using var _ = cts.Token.Register(() => tcs.TrySetCanceled());
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Removes the entry on timeout or cancellation. After a normal result, DispatchResult
            // has already removed it and this does nothing.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// writeParams must write exactly one JSON value. Null leaves out the params property entirely.
    /// </summary>
    private async Task SendFrameAsync(string id, string method, Action<Utf8JsonWriter>? writeParams, CancellationToken ct)
    {
        byte[] bytes;
        using (var ms = new MemoryStream())
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", 1);
            writer.WriteString("kind", "command");
            writer.WriteString("id", id);
            writer.WriteString("method", method);
            if (writeParams is not null)
            {
                writer.WritePropertyName("params");
                writeParams(writer);
            }
            writer.WriteEndObject();
            writer.Flush();
            // The frame is serialized before the send lock is taken, so the lock is held only for
            // the socket write.
            bytes = ms.ToArray();
        }

        // Waiting for the lock also respects ct, so a command timeout can fire while queued behind
        // another send.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _transport.SendAsync(bytes, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // ---- Receive loop: correlate results, dispatch events. ----

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        Exception? fault = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var text = await _transport.ReceiveAsync(ct).ConfigureAwait(false)
                    ?? throw new IOException("headless connection lost");
                JsonDocument doc;
                try { doc = JsonDocument.Parse(text); }
                catch (JsonException) { continue; /* non-JSON noise — skip */ }

                using (doc)
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object
                        || !root.TryGetProperty("kind", out var k)
                        || k.ValueKind != JsonValueKind.String)
                        continue;

                    // Kinds other than result and event are ignored.
                    switch (k.GetString())
                    {
                        case "result":
                            DispatchResult(root);
                            break;
                        case "event":
                            DispatchEvent(root);
                            break;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Disposed by the owner — not a fault.
            return;
        }
        catch (Exception ex)
        {
            fault = ex;
        }

        // Pending commands are failed before the event is raised, so awaiting callers see the
        // fault before observers react.
        FailAllPending(fault ?? new IOException("headless connection lost"));
        _connected = false;
        RaiseDisconnected(fault);
    }

    private void DispatchResult(JsonElement root)
    {
        if (!root.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
            return;
        var id = idEl.GetString();
        // A result that arrives after its command timed out finds no entry and is only logged.
        if (id is not null && _pending.TryRemove(id, out var tcs))
            tcs.TrySetResult(root.Clone()); // Clone: the underlying document is disposed at end of scope.
        else
            CoreDiagnostics.Log("MESH", $"Headless result for unknown id '{id}' ignored.");
    }

    private void DispatchEvent(JsonElement root)
    {
        var handler = OnEvent;
        if (handler is null) return;

        var method = root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() ?? "" : "";
        // A missing or non-integer seq becomes 0.
        var seq = root.TryGetProperty("seq", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var seqv)
            ? seqv : 0L;
        var corr = root.TryGetProperty("corr", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        var sessionId = root.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.String ? sid.GetString() : null;
        // Payload is default when absent, so handlers must check ValueKind before reading it.
        var payload = root.TryGetProperty("payload", out var p) ? p.Clone() : default;

        try { handler(new HeadlessEventFrame { Method = method, Seq = seq, Corr = corr, SessionId = sessionId, Payload = payload }); }
        catch
        {
            // A faulting handler must not kill the receive loop.
        }
    }

    private void FailAllPending(Exception ex)
    {
        // Enumerating a ConcurrentDictionary's keys while removing from it is allowed. TryRemove
        // makes each entry fail only once, even if DispatchResult races for it.
        foreach (var key in _pending.Keys)
        {
            if (_pending.TryRemove(key, out var tcs))
                tcs.TrySetException(ex);
        }
    }

    private void RaiseDisconnected(Exception? ex)
    {
        try { OnDisconnected?.Invoke(ex); } catch { /* observer fault is the observer's problem */ }
    }

    // ---- Lifecycle. ----

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cleared first so new SendCommandAsync calls are refused while teardown runs.
        _connected = false;
        try { _loopCts.Cancel(); } catch { /* already disposed */ }
        // Closing before waiting on the loop helps unblock a receive that is still pending.
        try { await _transport.CloseAsync(CancellationToken.None).ConfigureAwait(false); }
        catch { /* abandoning the connection */ }
        if (_receiveLoop is not null)
        {
            try { await _receiveLoop.ConfigureAwait(false); } catch { /* cancelled is expected */ }
        }
        FailAllPending(new IOException("headless connection lost"));
        try { await _transport.DisposeAsync().ConfigureAwait(false); } catch { }
        _loopCts.Dispose();
        // Disposing the send lock while a send is in flight makes that send's Release throw
        // ObjectDisposedException.
        _sendLock.Dispose();
    }

    /// <summary>
    /// This blocks on async teardown. It can deadlock if called on a thread whose synchronization
    /// context the continuations need.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>
/// The real transport: a thin <see cref="ClientWebSocket"/> wrapper.
/// </summary>
internal sealed class ClientWebSocketTransport : IControlPlaneTransport, IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();

    public async Task ConnectAsync(Uri uri, CancellationToken ct)
    {
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Bound the connect so a pathological case can never stall a caller.
        connectCts.CancelAfter(TimeSpan.FromSeconds(5));
        await _socket.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct) =>
        _socket.SendAsync(frame, WebSocketMessageType.Text, endOfMessage: true, ct);

    public async ValueTask<string?> ReceiveAsync(CancellationToken ct)
    {
        // A new 64 KiB buffer on every call. Messages larger than that are built up across
        // fragments in ms.
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) break;
        }
        // GetBuffer avoids a copy, so the length must come from ms.Length, not the buffer size.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    public async Task CloseAsync(CancellationToken ct)
    {
        // Closing only an open socket makes repeated closes, or closing a socket that never
        // connected, do nothing.
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
