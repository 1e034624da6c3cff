/*
 * Relays browser commands from mesh clients to one attached browser-extension connection and
 * routes each reply back to the waiting caller. A forwarding call stores a completion source under
 * a fresh id in a shared pending map, sends the rewritten command and waits for either the reply
 * or the timeout. OnProviderResult completes that waiter when the reply arrives. Attaching a
 * different connection, closing the current one or disposing the service empties the map and fails
 * every waiter with BROWSER_OFFLINE. `_lock` guards the provider slot and its metadata, while the
 * pending map is also read and written outside the lock.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Browser relay for the browser-extension provider. Forwards browser.* commands to the
/// single attached browser-extension provider and correlates their results back.
/// </summary>
/// <remarks>
/// Correlation: the id is rewritten to "bc-" + 12 random hex characters on forward. Browser
/// commands keep a 60 s default timeout so unbounded waits surface as BROWSER_TIMEOUT
/// rather than stalling the caller.
/// </remarks>
public sealed class MeshBrowserService : IDisposable
{
    /// <summary>Default command timeout for forwarded browser commands.</summary>
    public static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(60);

    private readonly Func<DateTime> _clock;
    /// <summary>
    /// How long Forward waits after a successful send before giving up with BROWSER_TIMEOUT.
    /// </summary>
    private readonly TimeSpan _commandTimeout;
    /// <summary>
    /// Guards `_provider`, `_client`, `_version` and `_disposed`, so a status read never sees a
    /// half-replaced provider.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Maps each rewritten id to its waiter. Whichever path removes an entry first (reply, timeout,
    /// send failure or drain) owns completing it, so each waiter settles at most once.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<MeshResultFrame>> _pending =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Holds at most one provider at a time. Null means browser commands fail at once with
    /// BROWSER_OFFLINE.
    /// </summary>
    private MeshConnectionContext? _provider;
    private string? _client;
    private string? _version;
    private bool _disposed;

    /// <summary>
    /// With no arguments, the timeout is the 60 s default.
    /// </summary>
    public MeshBrowserService(Func<DateTime>? clock = null, TimeSpan? commandTimeout = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
        _commandTimeout = commandTimeout ?? DefaultCommandTimeout;
    }

    /// <summary>Register browser.* handlers with the router.</summary>
    public void Register(MeshRouter router)
    {
        router.Register("browser.attach", HandleAttach, allowAnonymous: false);
        router.Register("browser.status", HandleStatus, allowAnonymous: false);
        router.Register("browser.tabs", HandleForward, allowAnonymous: false);
        router.Register("browser.getPage", HandleForward, allowAnonymous: false);
        router.Register("browser.navigate", HandleForward, allowAnonymous: false);
        router.Register("browser.screenshot", HandleForward, allowAnonymous: false);
    }

    /// <summary>
    /// Re-attaching the same connection only updates client and version and keeps in-flight
    /// commands. Attaching a different connection fails them.
    /// </summary>
    private Task<object?> HandleAttach(MeshCommandFrame command, MeshConnectionContext conn)
    {
        var client = OptionalString(command.Params, "client");
        var version = OptionalString(command.Params, "version");

        List<TaskCompletionSource<MeshResultFrame>>? orphaned = null;
        lock (_lock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(MeshBrowserService));
            // Supersede a prior provider: shed in-flight commands from the old one.
            if (_provider != null && !ReferenceEquals(_provider, conn))
                orphaned = DrainPending();
            _provider = conn;
            _client = client;
            _version = version;
        }
        // Waiters are failed after the lock is released, so no completion work runs while `_lock`
        // is held.
        FailPending(orphaned, BrowserOfflineException());
        return Task.FromResult<object?>(new { attached = true });
    }

    private Task<object?> HandleStatus(MeshCommandFrame command, MeshConnectionContext conn)
    {
        lock (_lock)
            return Task.FromResult<object?>(new { connected = _provider != null, client = _client, version = _version });
    }

    private Task<object?> HandleForward(MeshCommandFrame command, MeshConnectionContext conn)
        => Forward(command, CancellationToken.None);

    private async Task<object?> Forward(MeshCommandFrame cmd, CancellationToken ct)
    {
        // A 32-character "N" GUID is cut to its first 12 characters, giving an id like "bc-"
        // followed by 12 hex digits. The id is unique per forward, so replies cannot be confused
        // with the caller's own ids.
        var newId = "bc-" + Guid.NewGuid().ToString("N")[..12];
        var forwarded = new MeshCommandFrame { Id = newId, Method = cmd.Method, Params = cmd.Params };

        // Asynchronous continuations keep TrySetResult in OnProviderResult from running the rest
        // of Forward inline on the thread that delivered the reply.
        var tcs = new TaskCompletionSource<MeshResultFrame>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        MeshConnectionContext conn;
        lock (_lock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(MeshBrowserService));
            if (_provider == null) throw BrowserOfflineException();
            conn = _provider;
            // The waiter is registered before sending, so a reply that arrives before the send
            // completes still finds its entry.
            _pending[newId] = tcs;
        }

        try
        {
            // The send delegate may be null. That case is treated as an offline browser, and the
            // entry is removed first so it does not leak.
            var send = conn.SendCommandAsync;
            if (send is null)
            {
                _pending.TryRemove(newId, out _);
                throw BrowserOfflineException();
            }
            await send(forwarded, ct).ConfigureAwait(false);
        }
        catch (MeshErrorException)
        {
            _pending.TryRemove(newId, out _);
            throw;
        }
        catch (Exception ex)
        {
            _pending.TryRemove(newId, out _);
            throw new MeshErrorException(
                "BROWSER_OFFLINE",
                "Failed to forward to browser extension: " + ex.Message);
        }

        // The delay is cancelled once the reply wins, so the timer does not outlive the call.
        using var timeoutCts = new CancellationTokenSource();
        var timeout = Task.Delay(_commandTimeout, timeoutCts.Token);

        var winner = await Task.WhenAny(tcs.Task, timeout).ConfigureAwait(false);
        if (ReferenceEquals(winner, tcs.Task))
        {
            timeoutCts.Cancel();
            // If a drain failed the waiter, this await rethrows that BROWSER_OFFLINE error.
            var result = await tcs.Task.ConfigureAwait(false);
            // A failed result with no error object becomes code INTERNAL with a generic message
            // and retryable false.
            if (!result.Ok)
                throw new MeshErrorException(
                    result.Error?.Code ?? "INTERNAL",
                    result.Error?.Message ?? "Browser extension reported an error.",
                    result.Error?.Retryable == true,
                    result.Error?.Details);
            return result.Data;
        }

        // Removing the entry on timeout makes a late reply miss TryRemove and be ignored.
        _pending.TryRemove(newId, out _);
        throw new MeshErrorException("BROWSER_TIMEOUT", "Browser extension did not respond in time", retryable: true);
    }

    /// <summary>
    /// Deliver a result frame from the current provider to a waiting forwarded command.
    /// Frames with unknown ids are ignored (TryRemove misses them). Ignores results from
    /// a provider that is no longer current (a superseded or disconnected one).
    /// </summary>
    public void OnProviderResult(MeshConnectionContext conn, MeshResultFrame result)
    {
        lock (_lock)
        {
            // The identity check needs the lock, but the pending lookup does not, because the map
            // is concurrent.
            if (!ReferenceEquals(conn, _provider)) return;
        }
        // A reply with a null or empty id cannot be matched and is dropped.
        if (string.IsNullOrEmpty(result.Id)) return;
        if (_pending.TryRemove(result.Id, out var tcs))
            tcs.TrySetResult(result);
    }

    /// <summary>The connection closed. Clears the provider slot iff it was current.</summary>
    public void OnConnectionClosed(MeshConnectionContext conn)
    {
        List<TaskCompletionSource<MeshResultFrame>>? orphaned;
        lock (_lock)
        {
            // Only clear the provider slot if this conn is still current. A superseded
            // (stale) connection closing must not wipe out the newly attached provider.
            if (!ReferenceEquals(conn, _provider)) return;
            _provider = null;
            _client = null;
            _version = null;
            orphaned = DrainPending();
        }
        FailPending(orphaned, BrowserOfflineException());
    }

    /// <summary>
    /// Callers hold `_lock`. Snapshotting the values and then clearing the map means later replies
    /// or timeouts find nothing to remove.
    /// </summary>
    private List<TaskCompletionSource<MeshResultFrame>> DrainPending()
    {
        var orphaned = _pending.Values.ToList();
        _pending.Clear();
        return orphaned;
    }

    private static void FailPending(List<TaskCompletionSource<MeshResultFrame>>? orphaned,
                                    MeshErrorException error)
    {
        // Null means no drain happened, as when the same connection re-attaches.
        if (orphaned == null) return;
        foreach (var orphan in orphaned)
            orphan.TrySetException(error);
    }

    private static MeshErrorException BrowserOfflineException()
        => new("BROWSER_OFFLINE", "No browser extension connected");

    /// <summary>
    /// Returns null when the params are missing or not an object, or when the property is absent or
    /// not a string.
    /// </summary>
    private static string? OptionalString(JsonElement? p, string name)
    {
        if (p is { ValueKind: JsonValueKind.Object } e
            && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
        {
            return v.GetString();
        }
        return null;
    }

    private static int? OptionalInt(JsonElement? p, string name)
    {
        if (p is { ValueKind: JsonValueKind.Object } e
            && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n))
        {
            return n;
        }
        return null;
    }

    public void Dispose()
    {
        List<TaskCompletionSource<MeshResultFrame>>? orphaned;
        lock (_lock)
        {
            // A second Dispose returns here, so waiters are failed only once.
            if (_disposed) return;
            _disposed = true;
            _provider = null;
            _client = null;
            _version = null;
            orphaned = DrainPending();
        }
        FailPending(orphaned, BrowserOfflineException());
    }
}
