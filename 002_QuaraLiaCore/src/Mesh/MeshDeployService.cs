/*
 * Runs named shell commands from this machine's tasks.json for authenticated mesh peers and
 * streams their output back as published events. HandleRun checks the request, takes one of three
 * semaphore slots, registers a CancellationTokenSource under the script name in _runningDeploys,
 * starts cmd.exe and then hands the process, token source and slot to RunStreamingAsync, which
 * gives all three back when the run ends. ReadStreamBatchedAsync drains stdout and stderr in
 * parallel and groups lines into deploy.output events, and RunStreamingAsync then publishes
 * deploy.completed. HandleCancel and Dispose find runs through the shared dictionary and cancel
 * them, which kills the process tree.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Serves deploy.listScripts / deploy.run / deploy.cancel over the mesh.
/// Scripts are looked up by name in this machine's tasks.json; anything not listed there
/// is rejected. Output is streamed back as deploy.output / deploy.completed events.
/// </summary>
public sealed class MeshDeployService : IDisposable
{
    /// <summary>
    /// Target for every deploy.output and deploy.completed event; EmitPoke is its only user.
    /// </summary>
    private readonly MeshEventHub _hub;
    private readonly MachineIdentity _identity;
    /// <summary>
    /// Maps a request's sessionId to a working directory; consulted only when the script entry has
    /// no WorkingDirectory, and a null or empty result rejects the run.
    /// </summary>
    private readonly Func<string, string?> _resolver;
    /// <summary>
    /// When non-null, replaces the roaming application-data folder as the directory that holds
    /// tasks.json.
    /// </summary>
    private readonly string? _tasksDirOverride;
    /// <summary>
    /// Counts live runs: HandleRun takes a slot without waiting, and the slot comes back either in
    /// HandleRun's finally when startup fails or in RunStreamingAsync's finally after the process
    /// ends.
    /// </summary>
    private readonly SemaphoreSlim _deployConcurrency = new(3, 3); // max 3 concurrent deploy scripts
    /// <summary>
    /// Keyed by script name with ordinal comparison, so one name cannot run twice at once while
    /// names differing only in case are separate keys; every access locks on the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _runningDeploys = new(StringComparer.Ordinal);

    public MeshDeployService(MeshEventHub events, MachineIdentity identity, Func<string, string?> workingDirResolver, string? tasksDirOverride = null)
    {
        _hub = events;
        _identity = identity;
        _resolver = workingDirResolver;
        _tasksDirOverride = tasksDirOverride;
    }

    /// <summary>
    /// The handlers read their arguments from the command frame's Params object, and every reply is
    /// an anonymous object or a thrown MeshErrorException.
    /// </summary>
    public void Register(MeshRouter router)
    {
        // Query — returns only enough for a host-side picker.
        router.Register("deploy.listScripts", HandleListScripts, allowAnonymous: false);
        router.Register("deploy.run", HandleRun, allowAnonymous: false);
        router.Register("deploy.cancel", HandleCancel, allowAnonymous: false);
    }

    /// <summary>
    /// Shape of one tasks.json entry; this class reads only Name, Command, WorkingDirectory,
    /// Project and ConfirmBeforeRun.
    /// </summary>
    private sealed class DeployScriptDto
    {
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public bool ConfirmBeforeRun { get; set; } = true;
        public string? WorkingDirectory { get; set; }
        public string? HotKey { get; set; }
        public string? Project { get; set; }
        public bool AiGenerated { get; set; }
    }

    /// <summary>
    /// Reads the file fresh on every call, so edits to tasks.json apply to the next list or run
    /// request without a restart.
    /// </summary>
    private List<DeployScriptDto> LoadScripts()
    {
        // With no override, this reads tasks.json under the user's roaming application data
        // folder, in an QuaraLia subfolder.
        var path = Path.Combine(_tasksDirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia"), "tasks.json");
        if (!File.Exists(path))
        {
            return [];
        }
        try
        {
            // A JSON null root yields an empty list, and unreadable or malformed files fall into
            // the catch, so a broken tasks.json looks to peers the same as having no scripts.
            return JsonSerializer.Deserialize<List<DeployScriptDto>>(File.ReadAllText(path), JsonDefaults.Options) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns { scripts: [...] } with name, command, project and confirmBeforeRun per entry;
    /// WorkingDirectory, HotKey and AiGenerated are left out of the reply.
    /// </summary>
    private Task<object?> HandleListScripts(MeshCommandFrame command, MeshConnectionContext _)
    {
        try
        {
            var scripts = LoadScripts()
                .Select(s => new
                {
                    s.Name,
                    s.Command,
                    s.Project,
                    s.ConfirmBeforeRun
                })
                .ToArray();
            return Task.FromResult<object?>(new { scripts });
        }
        catch (Exception)
        {
            throw new MeshErrorException("INVALID_PARAMS", "Deploy list failed");
        }
    }

    private async Task<object?> HandleRun(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // A missing, non-string or empty scriptName is rejected before any semaphore slot is
        // taken.
        if (OptionalString(command.Params, "scriptName") is not { Length: > 0 } scriptName)
        {
            throw new MeshErrorException("INVALID_PARAMS", "Missing scriptName");
        }

        // Reject immediately if concurrency is exhausted
        if (!await _deployConcurrency.WaitAsync(TimeSpan.Zero))
        {
            throw new MeshErrorException("INVALID_PARAMS", "Too many concurrent deploy scripts (max 3)");
        }

        // Stays false until the process has started, so every earlier throw (unknown script,
        // duplicate run, no directory, failed start) reaches the finally below and returns the
        // slot.
        var releaseOnExit = false;
        try
        {
            // Lookup is ordinal and case-sensitive; if tasks.json lists a name twice, the first
            // entry wins.
            var script = LoadScripts().FirstOrDefault(s => s.Name == scriptName)
                          ?? throw new MeshErrorException("INVALID_PARAMS", "Script not found: " + scriptName);

            var cts = new CancellationTokenSource();
            // The check and the insert share one lock so two simultaneous run requests for the
            // same name cannot both register.
            lock (_runningDeploys)
            {
                if (_runningDeploys.ContainsKey(scriptName))
                {
                    cts.Dispose();
                    throw new MeshErrorException("INVALID_PARAMS", "Script already running: " + scriptName);
                }
                _runningDeploys[scriptName] = cts;
            }

            try
            {
                // Resolve working directory: script-specific first, then fallback to sessionId if provided
                var workingDir = script.WorkingDirectory;
                // Example: a script with an empty WorkingDirectory and a request carrying
                // sessionId "s1" runs in whatever _resolver("s1") returns; with neither available,
                // the request fails just below.
                if (string.IsNullOrEmpty(workingDir))
                {
                    var sessionId = OptionalString(command.Params, "sessionId");
                    if (!string.IsNullOrEmpty(sessionId))
                    {
                        workingDir = _resolver(sessionId);
                    }
                }
                if (string.IsNullOrEmpty(workingDir))
                {
                    throw new MeshErrorException("INVALID_PARAMS", "No working directory available");
                }

                // Audit: log authenticated peer, script name, and exact command string
                var authenticatedUser = connection.ProfileId ?? connection.ClientId ?? "unknown";
                Trace.TraceInformation($"[Deploy audit] Mesh-triggered execution: user='{authenticatedUser}', script='{scriptName}', command='{script.Command}', workingDir='{workingDir}'");

                // Command comes from the local tasks.json, never from peer input. It's embedded
                // verbatim as `cmd /c "..."`, so scripts may chain with && / || / | freely.
                var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script.Command + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };
                // Changes only the child's environment block; the host process's own variables are
                // untouched.
                psi.Environment["TERM"] = "xterm-256color";
                psi.WorkingDirectory = workingDir;

                // On a null result or a start exception, the inner catch unregisters the name and
                // disposes cts, and the outer finally returns the slot.
                var process = Process.Start(psi) ?? throw new MeshErrorException("INVALID_PARAMS", "Failed to start process");

                // Process started; ownership of cts/semaphore moves to the background task.
                releaseOnExit = true;

                // Fire-and-forget background streaming
                _ = Task.Run(() => RunStreamingAsync(scriptName, process, cts));

                // The reply only confirms the launch; output and the exit code arrive later as
                // events.
                return new { started = true };
            }
            catch
            {
                // Undoes the registration for failures after the name was added, such as a missing
                // working directory or a failed start.
                lock (_runningDeploys) { _runningDeploys.Remove(scriptName); }
                cts.Dispose();
                throw;
            }
        }
        finally
        {
            if (!releaseOnExit)
            {
                _deployConcurrency.Release();
            }
        }
    }

    // Streams `process` output to the host via deploy.output/deploy.completed pokes.
    // Each run owns its own, independently-cancellable process.
    private async Task RunStreamingAsync(string scriptName, Process process, CancellationTokenSource cts)
    {
        // The Process is disposed only after the finally block below has freed the name, the token
        // source and the slot.
        using (process)
        {
            try
            {
                // Link process cancellation to the cancellation token.
                // The registration is disposed before the CTS/semaphore cleanup below,
                // so cancellation can't fire after those resources are gone.
                using (cts.Token.Register(() =>
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            // cmd.exe is only the parent, so killing the whole tree also stops the
                            // commands it launched instead of leaving them running after a cancel.
                            process.Kill(entireProcessTree: true);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }))
                {
                    // Both pipes are drained concurrently; reading them one after the other could
                    // stall the child once the unread pipe's buffer fills.
                    var stdoutTask = ReadStreamBatchedAsync(process.StandardOutput, scriptName, "stdout", cts.Token);
                    var stderrTask = ReadStreamBatchedAsync(process.StandardError, scriptName, "stderr", cts.Token);

                    await Task.WhenAll(stdoutTask, stderrTask);

                    // Reached after both readers finish; a cancellation arriving here throws and
                    // ends in the catch, which reports exit code -1.
                    await process.WaitForExitAsync(cts.Token);

                    EmitPoke("deploy.completed", new { scriptName, exitCode = process.ExitCode, success = process.ExitCode == 0 });
                }
            }
            catch
            {
                // Any failure, including a cancel from HandleCancel or Dispose, is reported as
                // exitCode -1 and success false instead of a real exit code.
                EmitPoke("deploy.completed", new { scriptName, exitCode = -1, success = false });
            }
            finally
            {
                // Frees the name for a new run and returns the slot taken in HandleRun, which
                // handed these duties here once releaseOnExit was set.
                lock (_runningDeploys) { _runningDeploys.Remove(scriptName); }
                cts.Dispose();
                _deployConcurrency.Release();
            }
        }
    }

    /// <summary>
    /// Reads one redirected stream line by line and publishes batches tagged with streamName. A
    /// batch is flushed once it holds 50 lines, when a line arrives 200 ms or more after the last
    /// flush, or when 200 ms pass with no new line; end of stream returns, and the finally flushes
    /// the rest. Example: 120 lines written in one burst go out as 50, 50, then the last 20 when
    /// the stream ends or the 200 ms wait expires.
    /// </summary>
    private Task ReadStreamBatchedAsync(StreamReader reader, string scriptName, string streamName, CancellationToken ct = default)
    {
        return Task.Run(async () =>
        {
            var batch = new List<string>();
            Task<string?>? pendingRead = null;
            try
            {
                // TickCount64 is a monotonic millisecond counter, so wall-clock changes do not
                // affect the 200 ms comparisons.
                var lastFlush = Environment.TickCount64;
                while (!ct.IsCancellationRequested)
                {
                    // Reuse the pending read across timeout iterations — ReadLineAsync on the same
                    // stream is serialized, so issuing a new read while the first is still in flight
                    // would throw or silently truncate one of the outstanding calls.
                    pendingRead ??= reader.ReadLineAsync(ct).AsTask();

                    // A new linked source on each pass lets a finished read cancel its own 200 ms
                    // delay without touching ct, and disposing it at the end of the pass frees
                    // that timer.
                    using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var timeoutTask = Task.Delay(200, delayCts.Token);

                    if (await Task.WhenAny(pendingRead, timeoutTask) == pendingRead)
                    {
                        delayCts.Cancel();

                        var line = await pendingRead;
                        pendingRead = null;
                        // A null line means end of stream: the child has closed this pipe.
                        if (line == null)
                        {
                            return;
                        }
                        batch.Add(line);
                        var now = Environment.TickCount64;
                        // Example: a line arriving 50 ms after the last flush with 10 lines queued
                        // is held; the 50th line, or a line arriving at 250 ms, triggers the
                        // flush.
                        if (now - lastFlush < 200 && batch.Count < 50)
                        {
                            continue;
                        }
                        EmitPoke("deploy.output", new { scriptName, lines = batch.ToArray(), stream = streamName });
                        batch.Clear();
                        lastFlush = now;
                    }
                    else
                    {
                        // timeout
                        if (batch.Count > 0)
                        {
                            EmitPoke("deploy.output", new { scriptName, lines = batch.ToArray(), stream = streamName });
                            batch.Clear();
                            lastFlush = Environment.TickCount64;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is expected
            }
            catch (Exception ex)
            {
                // Other read errors become a single stderr-tagged line naming the failed stream,
                // and the reader then stops.
                EmitPoke("deploy.output", new { scriptName, lines = new[] { $"[{streamName} stream error: {ex.Message}]" }, stream = "stderr" });
            }
            finally
            {
                // Observe the pending read before walking away from it — dropping the Task without
                // reading its result can surface as an unobserved exception later.
                if (pendingRead != null)
                {
                    try { await pendingRead; } catch { /* stream torn down */ }
                }

                // Final flush
                if (batch.Count > 0)
                {
                    // This also runs after cancellation, so lines read before a kill are still
                    // published.
                    EmitPoke("deploy.output", new { scriptName, lines = batch.ToArray(), stream = streamName });
                }
            }
        }, ct);
    }

    /// <summary>
    /// Only signals cancellation; the reply goes out before the process exits, and cleanup and
    /// deploy.completed happen in RunStreamingAsync.
    /// </summary>
    private Task<object?> HandleCancel(MeshCommandFrame command, MeshConnectionContext _)
    {
        var scriptName = OptionalString(command.Params, "scriptName");
        if (string.IsNullOrEmpty(scriptName))
        {
            throw new MeshErrorException("INVALID_PARAMS", "Missing scriptName");
        }

        CancellationTokenSource? cts;
        lock (_runningDeploys)
        {
            if (!_runningDeploys.TryGetValue(scriptName, out cts))
            {
                throw new MeshErrorException("INVALID_PARAMS", "Script not running: " + scriptName);
            }
        }

        try
        {
            // cts is used outside the lock, so RunStreamingAsync's finally may already have
            // disposed it; that ObjectDisposedException is still answered as cancelled because the
            // run has already ended.
            cts.Cancel();
            return Task.FromResult<object?>(new { cancelled = true });
        }
        catch (ObjectDisposedException)
        {
            return Task.FromResult<object?>(new { cancelled = true });
        }
        catch (Exception)
        {
            throw new MeshErrorException("INVALID_PARAMS", "Deploy stop failed");
        }
    }

    /// <summary>
    /// Every deploy event is published with Seq 0 and no SessionId, goes to each authenticated hub
    /// subscriber, and gets a new id and an ISO 8601 UTC timestamp.
    /// </summary>
    private void EmitPoke(string method, object payload)
    {
        _hub.Publish(new MeshEventFrame
        {
            EventId = Guid.NewGuid().ToString("N"),
            Seq = 0,
            SessionId = null,
            Ts = DateTime.UtcNow.ToString("O"),
            From = _identity.MachineId,
            Method = method,
            Payload = payload
        });
    }

    /// <summary>
    /// Returns the property only when Params is a JSON object and the property is a JSON string;
    /// numbers, nulls or absent Params all give null.
    /// </summary>
    private static string? OptionalString(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p
        && p.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;

    /// <summary>
    /// Copies and clears the dictionary under the lock, then cancels outside it; each cancel kills
    /// its process tree, and RunStreamingAsync still runs its own cleanup and slot release.
    /// </summary>
    private void CancelAllRunningDeploys()
    {
        List<CancellationTokenSource> toCancel;
        lock (_runningDeploys)
        {
            toCancel = _runningDeploys.Values.ToList();
            _runningDeploys.Clear();
        }
        foreach (var cts in toCancel)
        {
            // Errors are swallowed, for example a source already disposed by a run that finished
            // in between.
            try { cts.Cancel(); } catch { }
        }
    }

    public void Dispose()
    {
        CancelAllRunningDeploys();
        // Keep _deployConcurrency — in-flight streaming finalizers still Release() to return their slot.
    }
}
