using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

public sealed class MeshClientLink : IAsyncDisposable
{
    // Client-link inbound frames are a small, bounded protocol (result / event
    // frames), not streaming output — a 5 MB reassembled message is generous and
    // protects against a malicious or broken peer exhausting memory.
    private const int MaxInboundFrameBytes = 5 * 1024 * 1024;

    private readonly Func<CancellationToken, Task<string>>? _tokenProvider;
    private readonly Func<string?> _getBearerToken;
    private readonly string _profileId;
    private readonly string _ticketUrl;
    private readonly string _machinesUrl;
    private readonly string _unenrollUrl;
    private readonly Uri _relayUri;
    private readonly MeshClientLinkOptions _options;
    private readonly HttpClient _http;
    private readonly Action? _onConnected;
    // Ensures Start() launches exactly one connect loop. Read synchronously by
    // Start() so a repeated Start() is a no-op rather than starting a second loop.
    private readonly SemaphoreSlim _loopGuard = new(1, 1);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _loopCts = new();
    /// <summary>
    /// Keyed by command id. Entries leave on a reply, timeout, send failure, socket drop or
    /// dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<MeshResultFrame>> _pending = new();
    private Task? _loopTask;
    private int _attempt;
    /// <summary>
    /// Volatile because command callers read it from other threads while the connect loop replaces
    /// it.
    /// </summary>
    private volatile WebSocket? _socket;

    // Throttles the connect loop's and the /machines path's diagnostic lines.
    // A successful call resets the log so a later distinct failure still logs
    // immediately; the liveness tile is unaffected (Status changes directly).
    internal sealed class StateChangeLog(TimeSpan heartbeat, TimeSpan? entryFloor = null)
    {
        public const string Ok = "ok";
        private readonly long _heartbeatMs = (long)heartbeat.TotalMilliseconds;
        private readonly long _floorMs = (long)(entryFloor ?? NonOkEntryFloor).TotalMilliseconds;
        private readonly object _lock = new();
        private long _sinceTicks;
        private long _lastBeatTicks;
        private long _lastLineTicks;
        private bool _anyLine;
        private string _state = "";
        private bool _spellAnnounced;
        /// <summary>
        /// Rules: entering or changing a non-ok state logs at once, unless a line was written
        /// within the entry floor (15 min by default). A state that persists logs again only once
        /// per heartbeat. Switching between non-ok states keeps the spell's start time. Example:
        /// "http:503" at 0 min logs. "http:502" at 5 min is silent. "err:X" at 20 min logs.
        /// </summary>
        public void Note(string state, string message, string recovered)
        {
            lock (_lock)
            {
                long now = Environment.TickCount64;
                // The initial empty state counts as not in a spell, so the first non-ok note
                // starts one.
                bool inSpell = _state.Length > 0 && _state != Ok;
                bool changed = state != _state;

                if (state == Ok)
                {
                    _state = state;
                    // "Recovered" is written only if the spell was announced, so a spell whose
                    // lines were all suppressed does not end in an unexplained recovery line.
                    if (changed && inSpell && _spellAnnounced)
                    {
                        _lastBeatTicks = now;
                        _lastLineTicks = now;
                        _anyLine = true;
                        CoreDiagnostics.Log("MESH", recovered);
                    }
                    _spellAnnounced = false;
                    return;
                }

                if (!inSpell) _sinceTicks = now;
                _state = state;

                if (changed && (!_anyLine || now - _lastLineTicks >= _floorMs))
                {
                    _lastBeatTicks = now;
                    _lastLineTicks = now;
                    _anyLine = true;
                    _spellAnnounced = true;
                    CoreDiagnostics.Log("MESH", message);
                    return;
                }
                if (now - _lastBeatTicks >= _heartbeatMs)
                {
                    _lastBeatTicks = now;
                    _lastLineTicks = now;
                    _anyLine = true;
                    _spellAnnounced = true;
                    // Whole minutes since the spell began. A trailing period or space is trimmed
                    // from the message, so "backing off." becomes "backing off — still, 120 min
                    // on."
                    long minOn = (now - _sinceTicks) / 60_000;
                    CoreDiagnostics.Log("MESH", $"{message.TrimEnd('.', ' ')} — still, {minOn} min on.");
                }
            }
        }
    }

    private readonly StateChangeLog _mintLog = new(ClientHalfHeartbeat);
    private readonly StateChangeLog _machinesLog = new(ClientHalfHeartbeat);
    private const string MintRecovered = "Mesh client-ticket accepted — mesh client recovered.";
    private const string MachinesRecovered = "Mesh /machines reachable again.";

    // 0 for the first mint, 1 for the first /machines. Only the first send of
    // each kind writes a breadcrumb.
    private int _firstMintLatch;
    private int _firstListLatch;

    // Exposed so a headless driver can await the first mint attempt before
    // judging readiness, instead of sleeping. Completed once the first
    // mint's outcome is on record.
    private readonly TaskCompletionSource _firstTicketAttempted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal Task FirstTicketAttempted => _firstTicketAttempted.Task;

    // Environment.TickCount64 when the last mesh socket dropped, or
    // long.MinValue while no connection has ever dropped. Read by
    // WaitForOpenSocketAsync so a command awaits the reconnect for a bounded
    // grace window instead of failing instantly during the drop→reopen gap.
    private long _socketLostAtTicks = long.MinValue;

    // Marks that no socket has dropped yet.
    private const long NeverLost = long.MinValue;

    // Heartbeat for a non-ok state that persists: the throttle announces a line
    // only when the state changes, and this cadence adds a keep-alive line for
    // an open-ended spell, so "still connecting" can be told from "hung".
    // Non-ok entries are floored at NonOkEntryFloor; per-instance override on
    // StateChangeLog.
    private static readonly TimeSpan ClientHalfHeartbeat = TimeSpan.FromHours(2);
    private static readonly TimeSpan NonOkEntryFloor = TimeSpan.FromMinutes(15);

    // Bounded allowance for the reconnect after the previous socket has already
    // disconnected but before the next one is open. This never waits behind an
    // active OPEN socket.
    private readonly TimeSpan _reconnectGrace;
    private static readonly TimeSpan ReconnectHandshakeAllowance = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MinSendBudget = TimeSpan.FromSeconds(1);

    public event Action<RelayLinkStatus>? StatusChanged;

    // Invoked for each inbound event frame on the mesh/client socket. Invoked on
    // the socket read-loop thread, so subscribers must marshal to the UI thread.
    public Action<MeshEventFrame>? EventReceived;
    public RelayLinkStatus Status { get; private set; }

    public MeshClientLink(
        Func<CancellationToken, Task<string>>? tokenProvider,
        Func<string?> getBearerToken,
        string profileId,
        string relayUrl,
        MeshClientLinkOptions? options = null,
        HttpClient? httpClient = null,
        Action? onConnected = null)
    {
        _tokenProvider = tokenProvider;
        _getBearerToken = getBearerToken;
        _profileId = profileId;
        _options = options ?? new MeshClientLinkOptions();
        _onConnected = onConnected;
        // An empty Backoff ladder falls back to 5 s, the same default BackoffAsync uses.
        TimeSpan firstBackoff = _options.Backoff.Length > 0 ? _options.Backoff[0] : TimeSpan.FromSeconds(5);
        // The grace covers the longest first retry plus a handshake. With a 5 s first step and
        // JitterFraction 0.2 it is 5 × 1.2 + 2 = 8 s. A negative fraction is floored at 0 so it
        // cannot shorten the window.
        _reconnectGrace = firstBackoff * (1 + Math.Max(0.0, _options.JitterFraction)) + ReconnectHandshakeAllowance;

        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/client-ticket", out _ticketUrl, out string reason))
            throw new ArgumentException($"Invalid relay url: {reason}", nameof(relayUrl));
        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/machines", out _machinesUrl, out reason))
            throw new ArgumentException($"Invalid relay url: {reason}", nameof(relayUrl));
        if (!RelayEnrollment.TryBuildEndpoint(relayUrl, "/api/mesh/unenroll", out _unenrollUrl, out reason))
            throw new ArgumentException($"Invalid relay url: {reason}", nameof(relayUrl));
        _relayUri = new Uri(relayUrl, UriKind.Absolute);
        _http = httpClient ?? MeshHttpClient.Shared;
    }

    public void Start()
    {
        // Wait(0) never blocks. It succeeds only while no loop holds the guard.
        if (!_loopGuard.Wait(0)) return; // already started; repeat Start is a no-op
        _loopTask = Task.Run(RunConnectLoopAsync);
    }

    public Task StartAsync()
    {
        Start();
        return Task.CompletedTask;
    }

    private async Task RunConnectLoopAsync()
    {
        try
        {
            CancellationToken ct = _loopCts.Token;
            while (!ct.IsCancellationRequested)
            {
                // PendingApproval is kept while the owner has not approved, so the
                // tile does not flicker back to Connecting on every retry.
                if (Status != RelayLinkStatus.PendingApproval) SetStatus(RelayLinkStatus.Connecting);
                (bool unavailable, bool pendingApproval, string? ticket) = await MintTicketAsync(ct);
                // Completed after the first mint whatever its outcome. TrySetResult makes later
                // passes no-ops.
                _firstTicketAttempted.TrySetResult();
                if (unavailable)
                {
                    // Ticket itself rejected (401/403) — keep retrying with backoff.
                    SetStatus(RelayLinkStatus.MeshUnavailable);
                    await BackoffAsync(ct);
                    continue;
                }
                if (pendingApproval)
                {
                    // New request transition resets the slow ramp; a repeat
                    // hold on the same status does not.
                    if (Status != RelayLinkStatus.PendingApproval) _pendingAttempt = 0;
                    SetStatus(RelayLinkStatus.PendingApproval);
                    await BackoffAsync(ct);
                    continue;
                }
                // No flag and no ticket means a transient failure; the loop backs off and retries
                // with the status unchanged.
                if (string.IsNullOrEmpty(ticket)) { await BackoffAsync(ct); continue; }

                try
                {
                    await RunConnectionAsync(ticket, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { CoreDiagnostics.Log("MESH", $"Mesh client connection ended: {ex.GetType().Name}."); }

                if (ct.IsCancellationRequested) return;
                // _attempt was reset on connect, so the first reconnect waits the first ladder
                // step. _reconnectGrace is sized from that step.
                SetStatus(RelayLinkStatus.Disconnected);
                await BackoffAsync(ct);
            }
        }
        finally
        {
            // Also completed here, so a waiter does not hang if the loop ends before any mint.
            _firstTicketAttempted.TrySetResult();
            // The guard stays held for the whole life of the loop and is released only after it
            // exits.
            _loopGuard.Release();
        }
    }

    // Returns (Unavailable, PendingApproval, Ticket). Unavailable is only for a
    // rejected ticket (401/403), not for lack of a cached token. PendingApproval
    // is a distinct signal: the owner has not yet approved this machine, so the
    // mint fails 403 PENDING_APPROVAL — not a credential problem.
    private async Task<(bool Unavailable, bool PendingApproval, string? Ticket)> MintTicketAsync(CancellationToken ct)
    {
        string? token = await GetTokenAsync(ct);
        if (string.IsNullOrEmpty(token))
        {
            _mintLog.Note("notoken", "No profile JWT available for mesh client-ticket; backing off.", MintRecovered);
            return (false, false, null);
        }
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, _ticketUrl)
            {
                Content = new StringContent("", Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // One-shot breadcrumb: if this send stalls, the first caller to hit
            // the hang is on record without repeating the line.
            if (Interlocked.CompareExchange(ref _firstMintLatch, 1, 0) == 0)
            {
                CoreDiagnostics.WriteBreadcrumb($"mesh phase {CoreDiagnostics.NextPhaseMarker()}: FIRST MintTicketAsync _http.SendAsync " +
                    $"on thread {Environment.CurrentManagedThreadId}");
            }
            using HttpResponseMessage response = await MeshHttpClient.SendAsync(_http, request, ct);
            // On 403 the body is read to tell a pending approval apart from a credential
            // rejection.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                if (response.StatusCode is System.Net.HttpStatusCode.Forbidden &&
                    MeshRelayLink.IsPendingApproval(await response.Content.ReadAsStringAsync(ct)))
                {
                    _mintLog.Note("pending", "Mesh client-ticket 403 PENDING_APPROVAL — awaiting owner approval; retrying slowly.", MintRecovered);
                    return (false, true, null);
                }
                _mintLog.Note($"unauth:{(int)response.StatusCode}", $"Mesh client unavailable (HTTP {(int)response.StatusCode}, JWT audience/scope?) — client-ticket rejected.", MintRecovered);
                return (true, false, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                _mintLog.Note($"http:{(int)response.StatusCode}", $"Mesh client-ticket HTTP {(int)response.StatusCode}; backing off.", MintRecovered);
                return (false, false, null);
            }
            string body = await response.Content.ReadAsStringAsync(ct);
            string? ticket = ParseTicket(body);
            if (string.IsNullOrEmpty(ticket))
            {
                _mintLog.Note("noticket", "Mesh client-ticket response had no ticket; backing off.", MintRecovered);
                return (false, false, null);
            }
            // A ticket over 256 characters is refused before it can reach the WebSocket query
            // string.
            if (ticket.Length > 256)
            {
                _mintLog.Note("ticketlen", "Mesh client-ticket exceeds 256 chars; rejected.", MintRecovered);
                return (false, false, null);
            }
            _mintLog.Note(StateChangeLog.Ok, "", MintRecovered);
            return (false, false, ticket);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _mintLog.Note($"err:{ex.GetType().Name}", $"Mesh client-ticket request failed: {ex.GetType().Name}; backing off.", MintRecovered);
            return (false, false, null);
        }
    }

    private async Task<string?> GetTokenAsync(CancellationToken ct)
    {
        if (_tokenProvider != null)
        {
            try
            {
                string? tokenFromProvider = await _tokenProvider(ct);
                // An empty provider result falls back to the synchronous accessor, as does a
                // provider exception. Only caller cancellation propagates.
                return string.IsNullOrEmpty(tokenFromProvider) ? _getBearerToken?.Invoke() : tokenFromProvider;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("MESH", $"JWT provider threw: {ex.GetType().Name}; using sync accessor.");
                return _getBearerToken?.Invoke();
            }
        }
        return _getBearerToken?.Invoke();
    }

    private static string? ParseTicket(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("ticket", out JsonElement t) &&
                   t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    private async Task RunConnectionAsync(string ticket, CancellationToken ct)
    {
        Uri ws = BuildWebSocketUri(ticket);
        using ClientWebSocket socket = new();
        await socket.ConnectAsync(ws, ct);
        // Published only after ConnectAsync succeeds, so commands never see a socket that is still
        // handshaking.
        _socket = socket;
        // This branch is only taken after a successful mint, so the connection
        // is authenticated; the auth kind is left unspecified.
        MeshConnectionContext connectionContext = new()
        {
            IsAuthenticated = true,
            AuthKind = MeshAuthKind.Unspecified,
            ProfileId = _profileId
        };
        SetStatus(RelayLinkStatus.Connected);
        // Both ladders restart from their first step after a successful connection.
        _attempt = 0;
        _pendingAttempt = 0;
        CoreDiagnostics.Log("MESH", $"Mesh client connected (conn {connectionContext.ConnectionId}).");
        // A failing onConnected callback is logged and does not end the connection.
        try { _onConnected?.Invoke(); } catch (Exception ex) { CoreDiagnostics.Log("MESH", $"onConnected threw: {ex.Message}"); }
        try
        {
            await ReadLoopAsync(socket, ct);
        }
        finally
        {
            // The drop time is stamped before _socket is cleared. WaitForOpenSocketAsync reads
            // _socket first and the stamp second, so it never sees a null socket paired with
            // NeverLost and fails fast in the middle of a reconnect.
            Volatile.Write(ref _socketLostAtTicks, Environment.TickCount64);
            _socket = null;
            // Waiting commands fail at once with IOException instead of running out their
            // timeouts.
            FailPending(new IOException("mesh client connection dropped"));
        }
    }

    private Uri BuildWebSocketUri(string ticket)
    {
        // http maps to ws and https to wss. The relay's base path is kept, so a base path "/r/"
        // becomes "/r/api/mesh/client".
        string scheme = _relayUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        string basePath = _relayUri.AbsolutePath.TrimEnd('/');
        // The ticket is escaped so it stays a single query value.
        return new UriBuilder(_relayUri) { Scheme = scheme, Path = basePath + "/api/mesh/client", Query = "ticket=" + Uri.EscapeDataString(ticket) }.Uri;
    }

    private async Task ReadLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        byte[] buffer = new byte[16 * 1024];
        using MemoryStream message = new();
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The stream is reused across messages and truncated before each one.
            message.SetLength(0);
            bool oversized = false;
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close) { CoreDiagnostics.Log("MESH", "Mesh client socket closed by server."); return; }
                // Once the 5 MB cap is crossed, the rest of the message is read and discarded.
                // Example: a 6 MB message is received in full but never parsed.
                if (!oversized && message.Length + result.Count > MaxInboundFrameBytes)
                {
                    // Stop buffering but keep draining to EndOfMessage so the
                    // socket stays framed; HandleInbound never sees a partial frame.
                    oversized = true;
                }
                if (!oversized) message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            if (oversized)
            {
                CoreDiagnostics.Log("MESH", $"Mesh client inbound frame exceeds {MaxInboundFrameBytes} bytes; dropped unparsed. " +
                    "It carried no correlatable id, so any request awaiting it will time out rather than fail fast — a producer is exceeding MeshFrameLimits.MaxPayloadBytes.");
                continue;
            }
            if (result.MessageType == WebSocketMessageType.Text)
            {
                // GetBuffer returns the whole backing array, so the decode is bounded by
                // message.Length. Binary messages are skipped.
                string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                HandleInbound(text);
            }
        }
    }

    private void HandleInbound(string text)
    {
        string? kind = SniffKind(text);
        switch (kind)
        {
            case "result":
            {
                MeshResultFrame? result;
                try { result = JsonSerializer.Deserialize<MeshResultFrame>(text, JsonDefaults.ReadOptions); }
                catch (JsonException ex)
                {
                    // A malformed result cannot be correlated; its command will
                    // time out.
                    CoreDiagnostics.Log("MESH", $"Mesh result frame malformed at line {ex.LineNumber}, pos {ex.BytePositionInLine}.");
                    return;
                }
                if (result is null || string.IsNullOrEmpty(result.Id)) return;
                // A result whose id has no waiter (already timed out, failed or removed) is
                // dropped without a log line.
                if (_pending.TryRemove(result.Id, out TaskCompletionSource<MeshResultFrame>? tcs)) tcs.TrySetResult(result);
                break;
            }
            case "event":
            {
                MeshEventFrame? ev;
                try { ev = JsonSerializer.Deserialize<MeshEventFrame>(text, JsonDefaults.ReadOptions); }
                catch (JsonException ex)
                {
                    CoreDiagnostics.Log("MESH", $"Mesh event frame malformed at line {ex.LineNumber}, pos {ex.BytePositionInLine}.");
                    return;
                }
                if (ev == null) return;
                try { EventReceived?.Invoke(ev); }
                catch (Exception ex) { CoreDiagnostics.Log("MESH", $"EventReceived handler threw: {ex.GetType().Name}."); }
                break;
            }
            default:
                CoreDiagnostics.Log("MESH", $"Mesh client inbound frame kind '{kind ?? "?"}' ignored.");
                return;
        }
    }

    private static string? SniffKind(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("kind", out JsonElement k) &&
                   k.ValueKind == JsonValueKind.String
                ? k.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Sends with no idempotency value.
    /// </summary>
    public Task<MeshResultFrame> SendCommandAsync(string method, string to, object? @params, TimeSpan timeout, CancellationToken ct)
        => SendCommandAsync(method, to, @params, idem: null, timeout, ct);

    private async Task<WebSocket?> WaitForOpenSocketAsync(TimeSpan timeout, CancellationToken ct)
    {
        WebSocket? socket = _socket;
        if (socket is { State: WebSocketState.Open }) return socket;
        // This wait only spans the disconnect gap. _socketLostAtTicks is stamped
        // before _socket is nulled, and a fresh socket is only published once
        // its mint+connect path has opened it.
        bool previousSocketPresent = _socket is not null;
        long lostAtTicks = Volatile.Read(ref _socketLostAtTicks);
        // If no socket has ever been published and none has dropped, no reconnect is under way, so
        // the caller is told at once.
        if (!previousSocketPresent && lostAtTicks == NeverLost) return null;
        long now = Environment.TickCount64;
        long graceMs = (long)_reconnectGrace.TotalMilliseconds;
        // If a socket object is still published but not Open, the window starts now. Otherwise it
        // runs from the drop stamp. Example: a drop at T with an 8 s grace and a command at T+3 s
        // waits at most 5 s, or less if the command budget is smaller.
        long graceDeadline = previousSocketPresent ? now + graceMs : lostAtTicks + graceMs;
        // Once the grace window has passed, fail fast instead of waiting.
        if (now >= graceDeadline) return null;
        long commandDeadline = now + (long)timeout.TotalMilliseconds;
        long deadline = Math.Min(graceDeadline, commandDeadline);
        // Polls every 25 ms. It stops early in Disabled, MeshUnavailable or PendingApproval,
        // because no socket will open soon in those states. A caller cancellation surfaces from
        // Task.Delay as OperationCanceledException.
        while ((_socket is not { State: WebSocketState.Open }) && Environment.TickCount64 < deadline &&
               Status is not (RelayLinkStatus.Disabled or RelayLinkStatus.MeshUnavailable or RelayLinkStatus.PendingApproval) &&
               !_loopCts.IsCancellationRequested)
        {
            await Task.Delay(25, ct);
        }
        WebSocket? result = _socket;
        return result is { State: WebSocketState.Open } ? result : null;
    }

    public async Task<MeshResultFrame> SendCommandAsync(string method, string to, object? @params, string? idem, TimeSpan timeout, CancellationToken ct)
    {
        // A client command is one-shot, so an infinite timeout has no reason to
        // exist and would strand the caller if no result ever arrived.
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout), timeout,
            "Mesh command timeout must be positive (an infinite timeout is not supported).");
        // One second of the timeout is held back for the send and the reply. A 10 s timeout allows
        // up to 9 s for the socket to reopen. A timeout of 1 s or less allows 0 s, so only a
        // socket that is already Open is used.
        TimeSpan acquireBudget = timeout - MinSendBudget;
        if (acquireBudget < TimeSpan.Zero) acquireBudget = TimeSpan.Zero;
        long waitStartedTicks = Environment.TickCount64;
        WebSocket? socket = await WaitForOpenSocketAsync(acquireBudget, ct);
        if (socket is null) throw new InvalidOperationException("Mesh client is not connected.");
        // The reply wait gets whatever the socket wait left over. Example: a 10 s timeout with 3 s
        // spent waiting leaves 7 s.
        TimeSpan remaining = timeout - TimeSpan.FromMilliseconds(Environment.TickCount64 - waitStartedTicks);
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

        string id = Guid.NewGuid().ToString("N");
        MeshCommandFrame frame = new()
        {
            V = 1,
            Kind = "command",
            Id = id,
            Method = method,
            To = to,
            ProfileId = _profileId,
            Params = @params is null ? null : JsonSerializer.SerializeToElement(@params, JsonDefaults.CompactOptions),
            Idem = idem
        };
        TaskCompletionSource<MeshResultFrame> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the send, so a reply that the read loop handles
        // immediately still finds its waiter.
        _pending[id] = tcs;
        try
        {
            // SendFrameAsync asserts Open and will throw InvalidOperationException
            // if the socket closed between this check and the send.
            WebSocket? current = _socket;
            if (current is null || current.State != WebSocketState.Open)
                throw new InvalidOperationException("Mesh client is not connected.");
            await SendFrameAsync(socket, frame, ct);
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(remaining);
            using CancellationTokenRegistration reg = timeoutCts.Token.Register(static state =>
                ((TaskCompletionSource<MeshResultFrame>)state!).TrySetCanceled(), tcs);
            try
            {
                return await tcs.Task;
            }
            catch (OperationCanceledException)
            {
                // A caller cancellation means "stop the command", so surfacing it as a
                // TimeoutException would hide that; only a genuine deadline becomes one.
                ct.ThrowIfCancellationRequested();
                // If under 50 ms went to waiting, the plain message is used. Otherwise the message
                // also states the full budget, e.g. "timed out after 7s (of a 10s budget…)".
                throw new TimeoutException(timeout - remaining < TimeSpan.FromMilliseconds(50)
                    ? $"Mesh command '{method}' to '{to}' timed out after {remaining.TotalSeconds:0.#}s."
                    : $"Mesh command '{method}' to '{to}' timed out after {remaining.TotalSeconds:0.#}s " +
                      $"(of a {timeout.TotalSeconds:0.#}s budget; the rest went on waiting out a reconnect).");
            }
        }
        finally { _pending.TryRemove(id, out _); }
    }

    public async Task<IReadOnlyList<MeshMachineInfo>> ListMachinesAsync(CancellationToken ct)
    {
        string? token = await GetTokenAsync(ct);
        if (string.IsNullOrEmpty(token))
        {
            _machinesLog.Note("notoken", "No profile JWT available for mesh /machines.", MachinesRecovered);
            return [];
        }
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, _machinesUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // One-shot breadcrumb — see MintTicketAsync's latch comment.
            if (Interlocked.CompareExchange(ref _firstListLatch, 1, 0) == 0)
            {
                CoreDiagnostics.WriteBreadcrumb($"mesh phase {CoreDiagnostics.NextPhaseMarker()}: FIRST ListMachinesAsync _http.SendAsync " +
                    $"on thread {Environment.CurrentManagedThreadId}");
            }
            using HttpResponseMessage response = await MeshHttpClient.SendAsync(_http, request, ct);
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                // This path does not change Status on its own — the connect loop's
                // mint owns that judgment. The caller already tolerates an empty list.
                _machinesLog.Note($"unauth:{(int)response.StatusCode}", $"Mesh /machines rejected HTTP {(int)response.StatusCode} — returning empty (status owned by connect loop).", MachinesRecovered);
                return [];
            }
            if (!response.IsSuccessStatusCode)
            {
                _machinesLog.Note($"http:{(int)response.StatusCode}", $"Mesh /machines HTTP {(int)response.StatusCode}.", MachinesRecovered);
                return [];
            }
            string json = await response.Content.ReadAsStringAsync(ct);
            // A JSON body of "null" yields an empty list. A deserialization error is caught below
            // and also yields an empty list.
            List<MeshMachineInfo>? machines = JsonSerializer.Deserialize<List<MeshMachineInfo>>(json, JsonDefaults.ReadOptions);
            _machinesLog.Note(StateChangeLog.Ok, "", MachinesRecovered);
            return machines ?? [];
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _machinesLog.Note($"err:{ex.GetType().Name}", $"Mesh /machines request failed: {ex.GetType().Name}.", MachinesRecovered);
            return [];
        }
    }

    public async Task<UnenrollResult> UnenrollAsync(string machineId, CancellationToken ct)
    {
        try
        {
            string? token = await GetTokenAsync(ct);
            if (string.IsNullOrEmpty(token))
            {
                CoreDiagnostics.Log("MESH", $"Mesh unenroll for '{machineId}' skipped: no profile token available.");
                return new UnenrollResult(false, machineId, false, "No profile token available.");
            }
            byte[] rawBody = JsonSerializer.SerializeToUtf8Bytes(new { machineId }, JsonDefaults.CompactOptions);
            using HttpRequestMessage request = new(HttpMethod.Post, _unenrollUrl)
            {
                Content = new ByteArrayContent(rawBody)
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await MeshHttpClient.SendAsync(_http, request, ct);
            if (!response.IsSuccessStatusCode)
            {
                CoreDiagnostics.Log("MESH", $"Mesh unenroll for '{machineId}' rejected HTTP {(int)response.StatusCode}.");
                return new UnenrollResult(false, machineId, false, $"HTTP {(int)response.StatusCode}");
            }
            // The relay echoes the machine it actually removed; fall back to the
            // requested id if the body is absent or malformed, since the status code
            // already says the operation succeeded.
            string? parsedMachineId = null;
            bool dropped = false;
            try
            {
                string body = await response.Content.ReadAsStringAsync(ct);
                (parsedMachineId, dropped) = ParseUnenroll(body);
            }
            catch (Exception ex) { CoreDiagnostics.Log("MESH", $"Mesh unenroll for '{machineId}' succeeded; its body was unreadable ({ex.GetType().Name})."); }
            CoreDiagnostics.Log("MESH", $"Mesh unenroll for '{parsedMachineId ?? machineId}' succeeded (dropped={dropped}).");
            return new UnenrollResult(true, parsedMachineId ?? machineId, dropped, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Mesh unenroll for '{machineId}' failed: {ex.GetType().Name}.");
            return new UnenrollResult(false, machineId, false, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static (string? MachineId, bool Dropped) ParseUnenroll(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, false);
            string? mid = doc.RootElement.TryGetProperty("machineId", out JsonElement m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : null;
            // Only the JSON literal true counts as dropped. A missing field, false, or a string
            // gives false.
            bool dropped = doc.RootElement.TryGetProperty("dropped", out JsonElement d) && d.ValueKind == JsonValueKind.True;
            return (mid, dropped);
        }
        catch (JsonException) { return (null, false); }
    }

    // Profile-scoped approve/decline over the HTTP route rather than the client
    // WebSocket, so only the profile token is needed.
    public Task<MachineApprovalResult> ApproveMachineAsync(string machineId, CancellationToken ct) => ApproveOrDeclineAsync(machineId, approve: true, ct);
    public Task<MachineApprovalResult> DeclineMachineAsync(string machineId, CancellationToken ct) => ApproveOrDeclineAsync(machineId, approve: false, ct);

    private async Task<MachineApprovalResult> ApproveOrDeclineAsync(string machineId, bool approve, CancellationToken ct)
    {
        string verb = approve ? "approve" : "decline";
        try
        {
            string? token = await GetTokenAsync(ct);
            if (string.IsNullOrEmpty(token))
            {
                CoreDiagnostics.Log("MESH", $"Mesh {verb} for '{machineId}' skipped: no profile token available.");
                return new MachineApprovalResult(false, machineId, "No profile token available.");
            }
            // The id is escaped so it stays a single path segment.
            string url = $"{_machinesUrl}/{Uri.EscapeDataString(machineId)}/{verb}";
            using HttpRequestMessage request = new(HttpMethod.Post, url)
            {
                Content = new StringContent("", Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await MeshHttpClient.SendAsync(_http, request, ct);
            if (!response.IsSuccessStatusCode)
            {
                CoreDiagnostics.Log("MESH", $"Mesh {verb} for '{machineId}' rejected HTTP {(int)response.StatusCode}.");
                return new MachineApprovalResult(false, machineId, $"HTTP {(int)response.StatusCode}");
            }
            // The relay echoes the machine it acted on; fall back to the requested id
            // if the body is absent or malformed, since the status code already says
            // the operation succeeded.
            string? parsedMachineId = null;
            try
            {
                string body = await response.Content.ReadAsStringAsync(ct);
                parsedMachineId = ParseApproval(body);
            }
            catch (Exception ex) { CoreDiagnostics.Log("MESH", $"Mesh {verb} for '{machineId}' succeeded; its body was unreadable ({ex.GetType().Name})."); }
            CoreDiagnostics.Log("MESH", $"Mesh {verb} for '{parsedMachineId ?? machineId}' succeeded.");
            return new MachineApprovalResult(true, parsedMachineId ?? machineId, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Mesh {verb} for '{machineId}' failed: {ex.GetType().Name}.");
            return new MachineApprovalResult(false, machineId, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string? ParseApproval(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("machineId", out JsonElement m) &&
                   m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    private async Task SendFrameAsync(WebSocket socket, object frame, CancellationToken ct)
    {
        // Serialized before taking the lock, so the lock covers only the socket send.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(frame, frame.GetType(), JsonDefaults.CompactOptions);
        // ClientWebSocket allows only one outstanding send, so sends are
        // serialized here.
        await _sendLock.WaitAsync(ct);
        try
        {
            // The state is re-checked under the lock because the socket can close while a send
            // waits its turn.
            if (socket.State != WebSocketState.Open)
                throw new InvalidOperationException($"Mesh client socket is {socket.State}, not Open — the frame was not sent.");
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally { _sendLock.Release(); }
    }

    // Separate attempt counter for the PendingApproval phase: Connecting backoff
    // climbs its own ladder while a PendingApproval retry follows the slower one,
    // and the counter resets on phase change.
    private int _pendingAttempt;

    private async Task BackoffAsync(CancellationToken ct)
    {
        TimeSpan[] ladder = Status == RelayLinkStatus.PendingApproval ? _options.PendingApprovalBackoff : _options.Backoff;
        // Post-increment: the first call uses step 0. The PendingApproval phase and other phases
        // keep separate counters.
        int i = Status == RelayLinkStatus.PendingApproval ? _pendingAttempt++ : _attempt++;
        // The index is clamped to the last step. With steps [5 s, 10 s, 30 s], attempts 0..3 wait
        // 5, 10, 30, 30 s. An empty ladder uses 5 s, matching the constructor.
        TimeSpan delay = ladder.Length == 0 ? TimeSpan.FromSeconds(5) : ladder[Math.Min(i, ladder.Length - 1)];
        Func<double> random = _options.Jitter ?? Random.Shared.NextDouble;
        double j = random();
        // The factor lies in [1 − f, 1 + f]. With f = 0.2 and j = 0.75 the factor is 1.1, so 5 s
        // becomes 5.5 s.
        double factor = 1.0 + ((j * 2.0 - 1.0) * _options.JitterFraction);
        TimeSpan jittered = delay * factor;
        // A JitterFraction above 1 can make the factor negative, and Task.Delay rejects negative
        // spans.
        if (jittered < TimeSpan.Zero) jittered = TimeSpan.Zero;
        // Cancellation is swallowed here; the loop checks the token itself on its next pass.
        try { await Task.Delay(jittered, ct); }
        catch (OperationCanceledException) { }
    }

    private void SetStatus(RelayLinkStatus status)
    {
        // A repeated status raises no event. A handler exception is logged and does not reach the
        // connect loop.
        if (Status == status) return;
        Status = status;
        try { StatusChanged?.Invoke(status); }
        catch (Exception ex) { CoreDiagnostics.Log("MESH", $"StatusChanged handler threw: {ex.Message}"); }
    }

    private void FailPending(Exception ex)
    {
        // Iterating Keys over a ConcurrentDictionary does not throw while entries are being
        // removed. TryRemove ensures each waiter is completed once, even if HandleInbound is
        // removing entries at the same time.
        foreach (string id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out TaskCompletionSource<MeshResultFrame>? tcs)) tcs.TrySetException(ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first, then abort the socket so a blocked ReceiveAsync returns. The loop is
        // awaited before the semaphores are disposed.
        _loopCts.Cancel();
        try { _socket?.Abort(); } catch { }
        if (_loopTask != null)
        {
            try { await _loopTask; } catch { }
        }
        // Fails any waiters left after the loop has exited, including ones registered while it was
        // ending.
        FailPending(new ObjectDisposedException(nameof(MeshClientLink)));
        _loopCts.Dispose();
        _sendLock.Dispose();
        _loopGuard.Dispose();
    }
}
