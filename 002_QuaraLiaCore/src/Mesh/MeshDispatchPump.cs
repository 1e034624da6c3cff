/*
 * Runs each incoming command through the router without blocking the caller and sends the result
 * back, queuing commands that share a session id one after another while letting all others run at
 * once. Post chains a command after its session's latest task in _tails, and a continuation
 * removes that entry once it is no longer followed by a newer one. Every run is also tracked in
 * _inflight until it completes, which is what DrainAsync waits on. Run turns dispatch exceptions
 * into an Internal failure frame and catches send failures, so a failing command still completes
 * its task and the next one in the session can start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

public sealed class MeshDispatchPump
{
    private readonly MeshRouter _router;
    private readonly Func<MeshResultFrame, Task> _sendResult;
    private readonly string _transportName;
    private readonly long _slowThresholdMs;

    private static readonly TimeSpan DefaultSlowThreshold = TimeSpan.FromSeconds(10);

    private readonly object _tailLock = new();
    /// <summary>
    /// Holds only the most recent task per session id; guarded by _tailLock, because Post reads and
    /// replaces an entry in one step.
    /// </summary>
    private readonly Dictionary<string, Task> _tails = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Task, byte> _inflight = new();

    public MeshDispatchPump(MeshRouter router, Func<MeshResultFrame, Task> sendResult, string transportName, TimeSpan? slowHandlerThreshold = null)
    {
        _router = router;
        _sendResult = sendResult;
        _transportName = transportName;
        // Stored as whole milliseconds and compared with a strict greater-than, so with the
        // default 10 s a run of exactly 10000 ms is not logged as slow.
        _slowThresholdMs = (long)(slowHandlerThreshold ?? DefaultSlowThreshold).TotalMilliseconds;
    }

    public void Post(MeshCommandFrame command, MeshConnectionContext connection)
    {
        var sid = ExtractSessionId(command);
        Task run;
        if (sid is null)
        {
            run = Run(command, connection, null);
        }
        else
        {
            lock (_tailLock)
            {
                // The continuation starts Run only after the previous task finishes, whether or
                // not it faulted, and Unwrap makes the new tail complete when that inner Run
                // completes. For commands A then B on session "s1", B starts once A's result has
                // been sent.
                run = _tails.TryGetValue(sid, out var prev)
                    ? prev.ContinueWith(_ => Run(command, connection, sid),
                        CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap()
                    : Run(command, connection, sid);
                _tails[sid] = run;
            }
            var capturedRun = run;
            capturedRun.ContinueWith(_ =>
            {
                lock (_tailLock)
                {
                    // The reference check leaves the entry alone if a newer command was chained
                    // after this one, so the newer tail is not lost.
                    if (_tails.TryGetValue(sid, out var cur) && ReferenceEquals(cur, capturedRun))
                        _tails.Remove(sid);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        // The value is unused; the dictionary serves as a concurrent set of running tasks, and
        // each task removes itself when it completes.
        _inflight[run] = 0;
        run.ContinueWith(t => _inflight.TryRemove(t, out _),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    public async Task DrainAsync(TimeSpan budget)
    {
        var pending = _inflight.Keys.ToArray();
        if (pending.Length == 0) return;
        try
        {
            // Returns once every task from the snapshot above finishes or the budget elapses,
            // whichever comes first; commands posted after the snapshot are not waited for.
            await Task.WhenAny(Task.WhenAll(pending), Task.Delay(budget));
        }
        catch
        {
            // Budget expiry detaches; a faulted task has already logged itself in Run.
        }
    }

    private async Task Run(MeshCommandFrame command, MeshConnectionContext connection, string? sid)
    {
        var sw = Stopwatch.StartNew();
        MeshResultFrame result;
        try
        {
            result = await _router.DispatchAsync(command, connection);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"Dispatch of '{command.Method}' (id={command.Id}) faulted: {ex}");
            result = MeshResultFrame.Failure(command.Id, MeshErrorCodes.Internal,
                $"Internal error dispatching '{command.Method}'.");
        }
        sw.Stop();
        var elapsedMs = sw.ElapsedMilliseconds;

        CoreDiagnostics.Log("MESH_DISPATCH",
            $"{_transportName} method={command.Method} id={command.Id} session={sid ?? "-"} elapsedMs={elapsedMs}");
        if (elapsedMs > _slowThresholdMs)
            CoreDiagnostics.Log("MESH_SLOW_HANDLER",
                $"{_transportName} method={command.Method} id={command.Id} took {elapsedMs}ms (>{_slowThresholdMs}ms)");

        try
        {
            await _sendResult(result);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", $"sendResult for '{command.Method}' (id={command.Id}) failed: {ex.Message}");
        }
    }

    private static string? ExtractSessionId(MeshCommandFrame command)
    {
        // chat.answerQuestion / chat.controlResponse are bound by toolUseId and can
        // legitimately arrive after the session's next turn already started, so they
        // must be exempt from per-session serialization.
        if (command.Method is "chat.answerQuestion" or "chat.controlResponse")
            return null;
        // A missing or non-object Params, a non-string sessionId or an empty string all give null,
        // and the command then runs without session ordering.
        if (command.Params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("sessionId", out var sidEl)
            && sidEl.ValueKind == JsonValueKind.String)
        {
            var sid = sidEl.GetString();
            return string.IsNullOrEmpty(sid) ? null : sid;
        }
        return null;
    }
}
