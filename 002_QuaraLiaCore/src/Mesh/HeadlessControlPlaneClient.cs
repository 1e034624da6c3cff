using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The headless CLIENT for the machine plane: connect to the
/// already-running resident headless server (`host.json`), `machine.authenticate`, then multiplex
/// commands/events. OUTBOUND connection, so no inbound listener. Faults are SURFACED as
/// <see cref="ConnectOutcome"/> / <see cref="HeadlessConnectionLostException"/> / <see cref="HeadlessTimeoutException"/>.
/// </summary>
public sealed class HeadlessControlPlaneClient : IAsyncDisposable, IDisposable
{
    /// <summary>Default deadline for the authenticate and command round trips.</summary>
    private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(70);

    /// <summary>
    /// Keyed by frame id. An entry leaves through DispatchResult, FailAllPending or the finally in
    /// SendCommandAsync, and only the remover completes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Serialises SendAsync, because a WebSocket accepts only one outstanding send at a time while
    /// many commands can run concurrently.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _loopCts = new();
    private readonly TimeSpan _commandTimeout;

    private readonly IControlPlaneTransport _transport;
    private readonly Func<string> _tokenProvider;
    private readonly Func<Uri> _uriProvider;

    private Task? _receiveLoop;
    /// <summary>
    /// Volatile because callers read it on their own threads while the receive loop or DisposeAsync
    /// clears it.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// 0 until the first DisposeAsync; swapped to 1 with Interlocked so teardown runs once.
    /// </summary>
    private int _disposed;

    /// <summary>Non-command push frames of kind <c>event</c>, raw — the caller
    /// interprets by <c>method</c> + <c>payload</c>.</summary>
    public event Action<HeadlessEventFrame>? OnEvent;

    /// <summary>Unexpected end of the link (the "loss of the connection = HARD error" trigger).</summary>
    public event Action<Exception?>? OnDisconnected;

    public bool IsConnected => _connected;

    public HeadlessControlPlaneClient() : this(new ClientWebSocketTransport(), DefaultTokenProvider, DefaultUriProvider) { }

    internal HeadlessControlPlaneClient(
        IControlPlaneTransport transport,
        Func<string> tokenProvider,
        Func<Uri> uriProvider,
        TimeSpan? commandTimeout = null)
    {
        _transport = transport;
        _tokenProvider = tokenProvider;
        _uriProvider = uriProvider;
        // Null gives 70 s for both the authenticate round trip and every command.
        _commandTimeout = commandTimeout ?? DefaultCommandTimeout;
    }

    /// <summary>The well-known mesh dir — shared by the port-resolution default delegate and the
    /// token-store resolution.</summary>
    private static string MeshDir => Path.Combine(
        Infrastructure.AppPaths.StateRoot, "QuaraLia", "mesh");

    /// <summary>Reads <c>host.json</c> for the listening port; falls back to the default (<c>47815</c>)
    /// when the file is missing or malformed.</summary>
    private static int ReadPort(string meshDir)
    {
        string hostPath = Path.Combine(meshDir, "host.json");
        try
        {
            if (File.Exists(hostPath))
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(hostPath));
                // The port must be a JSON number fitting int32 in 1..65535; "port": 0, "port":
                // "8080" or a missing key all fall back to the default.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("port", out JsonElement portEl)
                    && portEl.ValueKind == JsonValueKind.Number
                    && portEl.TryGetInt32(out int port)
                    && port > 0 && port < 65536)
                    return port;
            }
        }
        catch
        {
            // corrupt host.json — fall through to the documented default.
        }
        return 47815;
    }

    private static Uri DefaultUriProvider()
        => new($"ws://127.0.0.1:{ReadPort(MeshDir)}/ws");

    private static string DefaultTokenProvider()
    {
        // Reads (or creates) the pairing token from the mesh dir through the local secret protector.
        ILocalSecretProtector protector = Infrastructure.LocalSecretProtector.CreateDefault(null);
        try
        {
            // The protector is disposed in the finally whether reading or creating the token
            // succeeds or throws.
            return new PairingTokenStore(MeshDir, protector).GetOrCreate().Token;
        }
        finally
        {
            (protector as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Lifecycle: outbound connect → `machine.authenticate` → start the receive loop. Returns
    /// <c>Connected</c> only after `machine.authenticate` succeeds ON THIS CONNECTION (state belongs
    /// to the connection).
    /// </summary>
    public async Task<ConnectOutcome> ConnectAndAuthenticateAsync(CancellationToken ct)
    {
        string token;
        Uri uri;
        try
        {
            // The URI is resolved before the token, and both before any socket is opened; a throw
            // from either is reported as AuthFailed, not NotRunning.
            uri = _uriProvider();
            token = _tokenProvider();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", "Headless control-plane setup failed: " + ex.Message);
            return ConnectOutcome.AuthFailed;
        }

        try
        {
            // Any connect failure, including cancellation of ct itself, is reported as NotRunning.
            await _transport.ConnectAsync(uri, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException
                                    or ObjectDisposedException or InvalidOperationException)
        {
            // Connection refused/no listener/handshake fail → NotRunning.
            return ConnectOutcome.NotRunning;
        }

        // Bound the AUTHENTICATE round-trip too — a wedged-but-connected server would otherwise block
        // forever. The timeout is a linked CTS (so the consumer's own ct still propagates) with the
        // command timeout (default 70s). A failure here is treated like a refused connection (NotRunning).
        try
        {
            using var authCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            authCts.CancelAfter(_commandTimeout);
            // "auth-" plus the first 8 hex digits of a GUID, for example "auth-1a2b3c4d".
            string authId = "auth-" + Guid.NewGuid().ToString("N")[..8];
            await SendFrameAsync(authId, "machine.authenticate", w =>
            {
                w.WriteStartObject();
                w.WriteString("token", token);
                w.WriteEndObject();
            }, authCts.Token).ConfigureAwait(false);

            // The receive loop is not running yet, so the result is read inline; starting the loop
            // first would leave two readers on one transport.
            JsonElement auth = await AwaitResultBeforeLoopAsync(authId, authCts.Token).ConfigureAwait(false);

            // Only a JSON true counts as success; a missing "ok", "ok": "true" or "ok": 1 all
            // fail.
            if (!auth.TryGetProperty("ok", out JsonElement okEl) || okEl.ValueKind != JsonValueKind.True)
            {
                // Classify before closing. Rate-limited stays retryable.
                ConnectOutcome outcome = ClassifyAuthFailure(auth);
                try
                {
                    // The close gets its own 2 s bound so an unresponsive peer cannot delay
                    // returning the failure outcome.
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _transport.CloseAsync(closeCts.Token).ConfigureAwait(false);
                }
                catch
                {
                    // best-effort close; swallow.
                }
                return outcome;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException
                                    or ObjectDisposedException or InvalidOperationException)
        {
            // Treat an authenticate-step failure (connection dropped, our deadline fired, etc.) as NotRunning.
            try
            {
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _transport.CloseAsync(closeCts.Token).ConfigureAwait(false);
            }
            catch
            {
                // best-effort close; swallow.
            }
            return ConnectOutcome.NotRunning;
        }

        // Only on a successful handshake does the link become LIVE and the loop start.
        _connected = true;
        // _connected is set before the loop starts, so a loop that fails at once clears it
        // afterwards and cannot be overwritten with a stale true.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_loopCts.Token));
        return ConnectOutcome.Connected;
    }

    /// <summary>
    /// Reads frames directly from the transport, BEFORE the receive loop starts, until the
    /// `kind:"result"` frame with `id == <id>` arrives, and returns a clone of it. Other frames are
    /// skipped. A closed connection throws <see cref="IOException"/>.
    /// </summary>
    private async Task<JsonElement> AwaitResultBeforeLoopAsync(string id, CancellationToken ct)
    {
        while (true)
        {
            // Event frames arriving during authentication are read here and dropped; OnEvent does
            // not see them.
            string? json = await _transport.ReceiveAsync(ct).ConfigureAwait(false);
            if (json is null)
                throw new IOException("headless connection lost");
            JsonDocument? doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException) { continue; }     // unparseable frame — skip, keep reading.
            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                if (!root.TryGetProperty("kind", out JsonElement kindEl)) continue;
                if (kindEl.ValueKind != JsonValueKind.String || kindEl.GetString() != "result") continue;
                if (!root.TryGetProperty("id", out JsonElement idEl) || idEl.ValueKind != JsonValueKind.String)
                    continue;
                if (idEl.GetString() != id) continue;       // some other correlation id — ignore.
                return root.Clone();
            }
        }
    }

    /// <summary>
    /// RateLimited needs an object "error" with "retryable": true or code "RATE_LIMITED"; a missing
    /// or non-object error gives AuthFailed.
    /// </summary>
    private static ConnectOutcome ClassifyAuthFailure(JsonElement authFrame)
    {
        // A retryable error or RATE_LIMITED maps to RateLimited; everything else is AuthFailed.
        if (authFrame.TryGetProperty("error", out JsonElement err) && err.ValueKind == JsonValueKind.Object)
        {
            string? code = err.TryGetProperty("code", out JsonElement codeEl)
                && codeEl.ValueKind == JsonValueKind.String ? codeEl.GetString() : null;
            if ((err.TryGetProperty("retryable", out JsonElement r) && r.ValueKind == JsonValueKind.True)
                || code == "RATE_LIMITED")
                return ConnectOutcome.RateLimited;
        }
        return ConnectOutcome.AuthFailed;
    }

    /// <summary>
    /// Sends a command and awaits its result frame, with the command timeout deadline over the whole
    /// round trip (so a server that ACCEPTED the frame but never answers trips the deadline instead of
    /// hanging forever). Throws <see cref="HeadlessTimeoutException"/> on the deadline;
    /// <see cref="HeadlessConnectionLostException"/> if the link dies mid-await. Cancellation by the caller
    /// (<paramref name="ct"/>) always wins and is NOT wrapped into a <see cref="HeadlessTimeoutException"/>.
    /// </summary>
    public async Task<JsonElement> SendCommandAsync(string method, JsonElement? @params, CancellationToken ct,
        string? frameId = null, string? idem = null)
    {
        // False before a successful connect, after loop teardown and after DisposeAsync.
        if (!_connected)
            throw new HeadlessConnectionLostException(method);

        // A caller-supplied frameId must not match another in-flight command; a duplicate throws
        // before anything is sent.
        string id = frameId ?? ("cmd-" + Guid.NewGuid().ToString("N")[..8]);
        // Asynchronous continuations keep the awaiting caller's code off the receive loop when
        // DispatchResult completes this source.
        TaskCompletionSource<JsonElement> tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pending.TryAdd(id, tcs))
            throw new InvalidOperationException($"Control-plane frame id '{id}' is already in flight.");

        try
        {
            // The deadline covers waiting for the send lock, the send and the wait for the result.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_commandTimeout);
            // A cancelled tcs surfaces as TaskCanceledException, so the timeout filter below
            // handles cancellation during both the send and the await.
            try
            {
                await SendFrameAsync(id, method,
                        @params is { } p ? new Action<Utf8JsonWriter>(w => p.WriteTo(w)) : null,
                        cts.Token, idem)
                    .ConfigureAwait(false);
                // Registered after the send; if the token has already fired, Register runs the
                // callback at once and the await below ends cancelled.
                using var linkReg = cts.Token.Register(
                    static s => ((TaskCompletionSource<JsonElement>)s!).TrySetCanceled(),
                    tcs);
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Our linked CTS fired (command timeout) rather than the consumer's own ct.
                throw new HeadlessTimeoutException(method, _commandTimeout);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException
                                        or InvalidOperationException)
            {
                // FailAllPending completes the tcs with an IOException, which lands here when the
                // loop dies mid-await.
                throw new HeadlessConnectionLostException(method);
            }
        }
        finally
        {
            // Runs on every path, so a result that arrives after a timeout finds no entry and is
            // only logged.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendFrameAsync(string id, string method, Action<Utf8JsonWriter>? writeParams, CancellationToken ct, string? idem = null)
    {
        byte[] bytes;
        using (var ms = new MemoryStream())
        {
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteNumber("v", 1);   // the frame-level protocol version
                w.WriteString("kind", "command");
                w.WriteString("id", id);
                if (idem is not null)
                    w.WriteString("idem", idem);
                w.WriteString("method", method);
                if (writeParams is not null)
                {
                    w.WritePropertyName("params");
                    // writeParams must write exactly one complete JSON value as the value of
                    // "params".
                    writeParams(w);
                }
                w.WriteEndObject();
            }
            bytes = ms.ToArray();
        }

        // The frame is serialised before taking the lock so the lock is held only for the send.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _transport.SendAsync(bytes, ct).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        Exception? fault = null;
        try
        {
            // Ending because ct was cancelled between frames leaves fault null, so OnDisconnected
            // receives null.
            while (!ct.IsCancellationRequested)
            {
                string? json = await _transport.ReceiveAsync(ct).ConfigureAwait(false);
                if (json is null)
                    throw new IOException("headless connection lost");  // peer closed — unexpected mid-session

                JsonDocument? doc;
                try { doc = JsonDocument.Parse(json); }
                catch (JsonException)
                {
                    continue;       // a single bad frame from the peer doesn't tear the whole session down
                }
                using (doc)
                {
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) continue;
                    if (!root.TryGetProperty("kind", out JsonElement kindEl) || kindEl.ValueKind != JsonValueKind.String)
                        continue;

                    switch (kindEl.GetString())
                    {
                        case "result":
                            DispatchResult(root);
                            break;
                        case "event":
                            DispatchEvent(root);
                            break;
                        default:
                            // other kinds are ignored.
                            break;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // normal teardown via DisposeAsync — pending commands are failed there.
            return;
        }
        catch (Exception ex)
        {
            fault = ex;
        }

        // Pending commands fail before the flag clears and before the event is raised, so a
        // handler sees no command still waiting.
        FailAllPending(fault ?? new IOException("headless connection lost"));
        _connected = false;
        RaiseDisconnected(fault);
    }

    private void DispatchResult(JsonElement root)
    {
        if (!root.TryGetProperty("id", out JsonElement idEl) || idEl.ValueKind != JsonValueKind.String)
            return;
        string id = idEl.GetString()!;
        // TryRemove ensures a result completes its command at most once; a repeated or late id is
        // only logged.
        if (_pending.TryRemove(id, out TaskCompletionSource<JsonElement>? tcs))
            tcs.TrySetResult(root.Clone());
        else
            CoreDiagnostics.Log("MESH", "Headless result for unknown id '" + id + "' ignored.");
    }

    private void DispatchEvent(JsonElement root)
    {
        // The handler is read once so an unsubscribe during dispatch cannot null it; with no
        // subscriber the frame is not parsed.
        if (OnEvent is not { } handler) return;

        string method = root.TryGetProperty("method", out JsonElement m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() ?? "" : "";
        long seq = root.TryGetProperty("seq", out JsonElement seqEl) && seqEl.ValueKind == JsonValueKind.Number && seqEl.TryGetInt64(out long s) ? s : 0;
        string? corr = root.TryGetProperty("corr", out JsonElement c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        string? sessionId = root.TryGetProperty("sessionId", out JsonElement sid) && sid.ValueKind == JsonValueKind.String ? sid.GetString() : null;
        // Cloned because the JsonDocument is disposed once this dispatch returns and the handler
        // may keep the payload.
        JsonElement payload = root.TryGetProperty("payload", out JsonElement p) ? p.Clone() : default;

        // The handler runs inline on the receive loop, so a slow handler delays every result
        // behind it.
        try { handler(new HeadlessEventFrame { Method = method, Seq = seq, Corr = corr, SessionId = sessionId, Payload = payload }); }
        catch { /* a consumer bug must not kill the loop */ }
    }

    private void FailAllPending(Exception ex)
    {
        // TryRemove makes each command fail at most once even if SendCommandAsync removes it
        // concurrently.
        foreach (string key in _pending.Keys)
        {
            if (_pending.TryRemove(key, out TaskCompletionSource<JsonElement>? tcs))
                tcs.TrySetException(ex);
        }
    }

    private void RaiseDisconnected(Exception? ex)
    {
        // Consumer faults must NEVER escape the loop's teardown.
        try { OnDisconnected?.Invoke(ex); }
        catch { /* consumer bug — never kill our teardown */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Second and later calls, including those through Dispose, return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        _connected = false;      // any new SendCommandAsync now fails at the top of the method

        // Cancel the receive loop, send a clean close, then wait for the loop to finish.
        try { _loopCts.Cancel(); } catch { /* best-effort */ }

        // The loop was cancelled just above, so its cancellation exit returns without raising
        // OnDisconnected.
        try
        {
            using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _transport.CloseAsync(closeCts.Token).ConfigureAwait(false);
        }
        catch { /* best-effort */ }

        if (_receiveLoop is not null) { try { await _receiveLoop.ConfigureAwait(false); } catch { /* best-effort */ } }

        // Needed because the loop's cancellation path returns before its own FailAllPending.
        FailAllPending(new IOException("headless connection lost"));
        try { await _transport.DisposeAsync().ConfigureAwait(false); }
        catch { /* best-effort */ }
        // Disposed only after the loop has finished with its token.
        _loopCts.Dispose();
        _sendLock.Dispose();
    }

    public void Dispose()
    {
        // Blocks the calling thread for up to the 2 s close plus the loop's exit.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

/// <summary>Default transport — real outbound WebSocket to the resident headless server, behind
/// the <c>IControlPlaneTransport</c> seam.</summary>
internal sealed class ClientWebSocketTransport : IControlPlaneTransport, IAsyncDisposable
{
    /// <summary>
    /// A ClientWebSocket connects only once, so each transport instance serves a single connection.
    /// </summary>
    private readonly ClientWebSocket _socket = new();

    public async Task ConnectAsync(Uri uri, CancellationToken ct)
    {
        using CancellationTokenSource connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A fixed 5 s connect cap, separate from the command timeout; ct still cancels sooner.
        connectCts.CancelAfter(TimeSpan.FromSeconds(5));
        await _socket.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> frame, CancellationToken ct)
        => _socket.SendAsync(frame, WebSocketMessageType.Text, endOfMessage: true, ct);

    public async ValueTask<string?> ReceiveAsync(CancellationToken ct)
    {
        // Messages larger than 64 KiB are assembled from several reads into the stream.
        byte[] buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A Close frame, even mid-message, discards partial data and returns null, which both
            // readers treat as connection lost.
            if (r.MessageType == WebSocketMessageType.Close)
                return null;
            ms.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        // GetBuffer may be longer than the data written, so the stream length bounds the decode.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    public async Task CloseAsync(CancellationToken ct)
    {
        // After CloseOutputAsync the state is CloseSent, so a second call does nothing.
        if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", ct).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
