using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

// v2 virtual transport — the agnostic half. Dispatches a command frame to its registered handler
// and yields a result frame. Side-effect commands carry an Idem key; a retry with the same key is
// answered from a bounded cache instead of re-running the command (mesh_v2_architecture.md §6.6 —
// the lost-result-after-close failure mode, de-risking.md #4).
public sealed class MeshRouter
{
    // PROTOCOL.md #7 — the host owns the negotiable range; v=1 is the only member for the MVP.
    // A hello outside [Min, Max] is PROTOCOL_MISMATCH, not "protocol newer than anything".
    public const int ProtocolMin = 1;
    public const int ProtocolMax = 1;

    public static readonly TimeSpan IdemTtl = TimeSpan.FromMinutes(5);
    public const int IdemMaxEntries = 2048;

    private readonly Func<DateTime> _clock;
    private readonly Dictionary<string, (MeshCommandHandler Handler, bool AllowAnonymous)> _handlers = new(StringComparer.Ordinal);
    private readonly object _idemLock = new();
    private readonly Dictionary<string, (string Method, Lazy<Task<MeshResultFrame>> Task)> _idemCache = new(StringComparer.Ordinal);
    private readonly Queue<(string Key, DateTime StoredAt, Lazy<Task<MeshResultFrame>> Task)> _idemOrder = new();

    public MeshRouter(Func<DateTime>? clock = null) => _clock = clock ?? (() => DateTime.UtcNow);

    internal int IdemCacheCount
    {
        get { lock (_idemLock) return _idemCache.Count; }
    }

    public void Register(string method, MeshCommandHandler handler, bool allowAnonymous = false)
        => _handlers[method] = (handler, allowAnonymous);

    public async Task<MeshResultFrame> DispatchAsync(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // Pruning on every dispatch, including ones without Idem, keeps the cache bounded even
        // when no new Idem keys arrive.
        lock (_idemLock) PruneIdemCache();

        if (string.IsNullOrEmpty(command.Method))
            return MeshResultFrame.Failure(command.Id, "INVALID_PARAMS", "Command frame has no method.");

        // The lookup runs before the auth check because an anonymous-allowed method may pass on an
        // unpaired connection.
        var found = _handlers.TryGetValue(command.Method, out var entry);

        // A command frame may not ride an unauthenticated connection.
        if (!connection.IsAuthenticated && !(found && entry.AllowAnonymous))
            return MeshResultFrame.Failure(command.Id, "UNAUTHORIZED", "Connection is not paired. Authenticate first (machine.authenticate).");

        // RELAY = EXACTLY ACTIVE. A profile's machine credentials confer access to ITS OWN
        // profile only — every RelayMachine command must name the profile the ticket was
        // minted under, so even a future multi-profile relay is structurally barred from crossing.
        if (connection.AuthKind == MeshAuthKind.RelayMachine
            && (string.IsNullOrEmpty(connection.ProfileId) || !string.Equals(command.ProfileId, connection.ProfileId, StringComparison.Ordinal)))
            return MeshResultFrame.Failure(command.Id, "UNAUTHORIZED", "Command profileId does not match the enrolled profile.");

        if (!found)
            return MeshResultFrame.Failure(command.Id, "UNKNOWN_METHOD", "Unknown method '" + command.Method + "'.");

        // Idempotency: a repeated side-effect Idem key returns the ORIGINAL outcome — never
        // re-executes. The cache key includes the connection's transport and relay-bound
        // profile so two relay profiles' keys can never collide; the stored method is verified
        // so one key cannot be replayed for a different command. THE ENTRY IS EVICTED BEFORE
        // RETURN iff the outcome is retryable (v3 §3.2): a timeout or a transient PROFILE_BUSY
        // must not be reissued forever. Every OTHER failure is deterministic: its entry
        // stays, so a naive client reusing one Idem always receives that same failure.
        if (!string.IsNullOrEmpty(command.Idem) && connection.IsAuthenticated)
        {
            var idemKey = IdemKey(command, connection);
            Lazy<Task<MeshResultFrame>> task;
            lock (_idemLock)
            {
                PruneIdemCache();
                if (_idemCache.TryGetValue(idemKey, out var cached))
                {
                    if (!string.Equals(cached.Method, command.Method, StringComparison.Ordinal))
                        return MeshResultFrame.Failure(command.Id, "INVALID_PARAMS", "Idem key was already used for method '" + cached.Method + "'; a retry must repeat the same command.");
                    task = cached.Task;
                }
                else
                {
                    // Lazy plus the lock means concurrent retries with one key share a single
                    // execution; the handler runs when the first caller reads Value, outside the
                    // lock.
                    task = new Lazy<Task<MeshResultFrame>>(() => ExecuteAsync(entry.Handler, command, connection));
                    _idemCache[idemKey] = (command.Method, task);
                    _idemOrder.Enqueue((idemKey, _clock(), task));
                }
            }

            // Awaited outside the lock; concurrent holders of the same Lazy all await the one
            // handler run.
            var frame = await task.Value;
            if (!frame.Ok && frame.Error?.Retryable == true)
            {
                lock (_idemLock)
                    if (_idemCache.TryGetValue(idemKey, out var current) && ReferenceEquals(current.Task, task))
                        _idemCache.Remove(idemKey);
            }

            // Correlation follows the CURRENT frame: a reused Idem answers THIS command's id.
            if (!string.Equals(frame.Id, command.Id, StringComparison.Ordinal))
                return new MeshResultFrame { V = frame.V, Kind = frame.Kind, Id = command.Id, Ok = frame.Ok, Data = frame.Data, Error = frame.Error };
            return frame;
        }

        return await ExecuteAsync(entry.Handler, command, connection);
    }

    private static async Task<MeshResultFrame> ExecuteAsync(MeshCommandHandler handler, MeshCommandFrame command, MeshConnectionContext connection)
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
            return MeshResultFrame.Failure(command.Id, "INTERNAL", "Internal error executing '" + command.Method + "'.");
        }
    }

    // Keyed by the connection's transport kind and its relay-bound profile (empty on LAN), plus
    // the Idem itself; the length prefix keeps the profile/Idem boundary unambiguous.
    private static string IdemKey(MeshCommandFrame command, MeshConnectionContext connection)
    {
        var effective = connection.ProfileId ?? "";
        // Example: RelayMachine profile "ab", Idem "x" gives "<kind>:2:ab:x"; the length stops
        // profile "a:b" plus Idem "c" from matching profile "a" plus Idem "b:c".
        return $"{(int)connection.AuthKind}:{effective.Length}:{effective}:{command.Idem}";
    }

    // Bounded TTL: evict entries past the TTL AND cap the cache size. Callers hold _idemLock.
    // TTL eviction is SILENT (5 minutes is the documented idempotency window). A cap eviction
    // still inside TTL means the window has degraded to cache pressure — loud log, so the
    // "timed out but executed" answer flipping to re-execute is explainable (v3 §3.2).
    private void PruneIdemCache()
    {
        var cutoff = _clock() - IdemTtl;
        // Entries leave in insertion order; a size-cap eviction removes the oldest first even if
        // it is younger than the TTL.
        while (_idemOrder.Count > 0 && (_idemOrder.Peek().StoredAt < cutoff || _idemCache.Count > IdemMaxEntries))
        {
            var evicted = _idemOrder.Dequeue();
            // Queue items whose key was already removed or replaced are skipped, so they do not
            // evict the newer live entry under the same key.
            if (_idemCache.TryGetValue(evicted.Key, out var entry) && ReferenceEquals(entry.Task, evicted.Task))
            {
                if (evicted.StoredAt >= cutoff)
                    CoreDiagnostics.Log("MESH", $"Idem entry evicted before TTL under size pressure (cache > {IdemMaxEntries}); its retry would re-execute (§6.6).");
                _idemCache.Remove(evicted.Key);
            }
        }
    }
}
