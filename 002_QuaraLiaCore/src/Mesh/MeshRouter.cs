namespace QuaraLia.Core.Mesh;

/// <summary>
/// Routes mesh command frames to registered handlers. Unknown methods are an explicit failure.
///
/// Adds per-connection authorization (<see cref="MeshConnectionContext"/>), a bounded result
/// idempotency cache, and a response-id guard.
/// </summary>
public sealed class MeshRouter
{
    public const int ProtocolMin = 1;
    public const int ProtocolMax = 1;

    /// Bounded idempotency cache limits: TTL + max entries.
    public static readonly TimeSpan IdemTtl = TimeSpan.FromMinutes(5);
    public const int IdemMaxEntries = 2048;

    private readonly Dictionary<string, (MeshCommandHandler Handler, bool AllowWhenConnectedUnauthenticated)> _handlers
        = new(StringComparer.Ordinal);
    private readonly object _idemLock = new();
    private readonly Dictionary<string, (string Method, Lazy<Task<MeshResultFrame>> Task)> _idemCache
        = new(StringComparer.Ordinal);
    private readonly Queue<(string Key, DateTime CreatedAt, Lazy<Task<MeshResultFrame>> Task)> _idemOrder
        = new();
    private readonly Func<DateTime> _clock;

    public MeshRouter(Func<DateTime>? clock = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// Live entry count of the idempotency cache.
    internal int IdemCacheCount { get { lock (_idemLock) return _idemCache.Count; } }

    /// Method names with a registered handler. Read-only; does not change routing behavior.
    internal IReadOnlyCollection<string> RegisteredMethods => _handlers.Keys.ToArray();

    public void Register(string method, MeshCommandHandler handler, bool allowAnonymous = false)
    {
        _handlers[method] = (handler, allowAnonymous);
    }

    public async Task<MeshResultFrame> DispatchAsync(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // Pruning runs on every dispatch, including rejected frames, so expiry does not wait for
        // an idempotent command.
        lock (_idemLock)
            PruneIdemCache();

        if (string.IsNullOrEmpty(command.Method))
            return MeshResultFrame.Failure(command.Id, "INVALID_PARAMS", "Command frame has no method.", false, null);

        var found = _handlers.TryGetValue(command.Method, out var entry);

        // An unknown method is treated as not allowed anonymously, so an unpaired connection gets
        // UNAUTHORIZED and cannot tell unknown methods from known ones.
        if (!connection.IsAuthenticated && (!found || !entry.AllowWhenConnectedUnauthenticated))
            return MeshResultFrame.Failure(command.Id, "UNAUTHORIZED",
                "Connection is not paired. Authenticate first (machine.authenticate).", retryable: false, details: null);

        // A RelayMachine connection is bound to one enrolled profile — a frame claiming a DIFFERENT
        // profileId on the same connection is rejected here.
        if (connection.AuthKind == MeshAuthKind.RelayMachine &&
            (string.IsNullOrEmpty(connection.ProfileId)
             || !string.Equals(command.ProfileId, connection.ProfileId, StringComparison.Ordinal)))
            return MeshResultFrame.Failure(command.Id, "UNAUTHORIZED",
                "Command profileId does not match the enrolled profile.", retryable: false, details: null);

        // Only reached after authorization, so UNKNOWN_METHOD is never reported to an unpaired
        // connection.
        if (!found)
            return MeshResultFrame.Failure(command.Id, "UNKNOWN_METHOD",
                $"Unknown method '{command.Method}'.", retryable: false, details: null);

        // Idempotency keys are only cached on an authenticated connection; the key is built from the
        // auth kind and the profile, so a retry of the same profile reuses the cached result.
        if (!string.IsNullOrEmpty(command.Idem) && connection.IsAuthenticated)
        {
            var key = IdemKey(command, connection);
            Lazy<Task<MeshResultFrame>>? pending;
            lock (_idemLock)
            {
                PruneIdemCache();
                if (_idemCache.TryGetValue(key, out var cached))
                {
                    // The same key reused for a different method is rejected instead of returning
                    // the other command's result.
                    if (!string.Equals(cached.Method, command.Method, StringComparison.Ordinal))
                        return MeshResultFrame.Failure(command.Id, "INVALID_PARAMS",
                            $"Idem key was already used for method '{cached.Method}'; a retry must repeat the same command.",
                            retryable: false, details: null);
                    pending = cached.Task;
                }
                else
                {
                    // The Lazy is created under the lock but started outside it, so two racing
                    // retries share one handler run and the handler never holds _idemLock.
                    pending = new Lazy<Task<MeshResultFrame>>(() => ExecuteAsync(entry.Handler, command, connection));
                    _idemCache[key] = (command.Method, pending);
                    _idemOrder.Enqueue((key, _clock(), pending));
                }
            }

            // ExecuteAsync catches every exception, so a shared task yields a failure frame rather
            // than faulting.
            var cachedResult = await pending.Value;
            if (!cachedResult.Ok && cachedResult.Error?.Retryable == true)
            {
                // A transient failure must not poison the idempotency key forever. Remove ONLY this same
                // attempt (another retry can already have replaced the key with its own Lazy).
                lock (_idemLock)
                {
                    // The queue entry stays behind; PruneIdemCache later drops it without effect
                    // because the reference no longer matches.
                    if (_idemCache.TryGetValue(key, out var current) && ReferenceEquals(current.Task, pending))
                        _idemCache.Remove(key);
                }
            }
            // A cache hit returns a result computed for another request, whose Id is not THIS request's;
            // echo this request's Id so the caller can match the response.
            return string.Equals(cachedResult.Id, command.Id, StringComparison.Ordinal)
                ? cachedResult
                : new MeshResultFrame { V = cachedResult.V, Kind = cachedResult.Kind, Id = command.Id,
                    Ok = cachedResult.Ok, Data = cachedResult.Data, Error = cachedResult.Error };
        }

        // Without an idem key, or on an unauthenticated connection, the handler runs on every
        // call.
        return await ExecuteAsync(entry.Handler, command, connection);
    }

    private static async Task<MeshResultFrame> ExecuteAsync(
        MeshCommandHandler handler, MeshCommandFrame command, MeshConnectionContext connection)
    {
        try
        {
            var data = await handler(command, connection);
            return MeshResultFrame.Success(command.Id, data);
        }
        catch (MeshErrorException ex)
        {
            return MeshResultFrame.Failure(command.Id, ex.Code, ex.Message, ex.Retryable, ex.Details);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Handler '{command.Method}' failed: {ex}");
            return MeshResultFrame.Failure(command.Id, "INTERNAL",
                $"Internal error executing '{command.Method}'.", retryable: false, details: null);
        }
    }

    private static string IdemKey(MeshCommandFrame command, MeshConnectionContext connection)
    {
        var profile = connection.ProfileId ?? "";
        // The length prefix keeps keys distinct: profile "a" with idem "b:c" gives "1:1:a:b:c",
        // and profile "a:b" with idem "c" gives "1:3:a:b:c".
        return $"{(int)connection.AuthKind}:{profile.Length}:{profile}:{command.Idem}";
    }

    private void PruneIdemCache()
    {
        var cutoff = _clock() - IdemTtl;
        // The queue is in creation order, so expired entries sit at the front. Over the size
        // limit, oldest entries are dropped until the count is at most 2048. For example, 2049
        // live entries lose exactly one.
        while (_idemOrder.Count > 0 && (_idemOrder.Peek().CreatedAt < cutoff || _idemCache.Count > IdemMaxEntries))
        {
            var entry = _idemOrder.Dequeue();
            if (_idemCache.TryGetValue(entry.Key, out var current) && ReferenceEquals(current.Task, entry.Task))
            {
                // An entry still inside the TTL was removed only because of size.
                if (entry.CreatedAt >= cutoff)
                    CoreDiagnostics.Log("MESH",
                        $"Idem entry evicted before TTL under size pressure (cache > {IdemMaxEntries}); its retry would re-execute (§6.6).");
                _idemCache.Remove(entry.Key);
            }
        }
    }
}
