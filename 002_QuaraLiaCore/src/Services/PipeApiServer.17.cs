/*
 * Answers one JSON request per named-pipe connection. The connection reads a single bounded line,
 * takes its "command" and optional "params", and looks the command up in the _handlers table,
 * which points at the handler methods below. The result goes back as one line: {ok:true,data} on
 * success or {ok:false,error} on failure. Most handlers check their parameters on the pipe thread,
 * then run backlog and orchestrator work inside _uiDispatcher.InvokeAsync. Several also snapshot
 * the orchestrators first and share _backlog, so a missing service or dispatcher becomes an
 * operation error rather than a crash.
 */
namespace QuaraLia.Core.Services;

/// <summary>
/// Named pipe server exposing orchestrator control to external LLM agents.
/// Uses .NET NamedPipeServerStream (no WCF dependency — works on .NET Core/.NET 10+).
/// Protocol: newline-delimited JSON request → newline-delimited JSON response.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Each connection carries exactly one request and one response: after the reply is written the
    /// method returns. The 30-second token is passed only to the line read, so a slow handler or
    /// write is not bounded by it.
    /// </summary>
    private async Task HandleConnectionAsync(NamedPipeServerStream pipe)
    {
        // 30-second timeout per connection to prevent abandoned connections from accumulating
        using var connCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The outer catches handle failures outside the request logic. A read timeout, a pipe
        // error, or a too-long line rejected by ReadBoundedLineAsync is only logged, and the
        // client gets no reply.
        try
        {
            // detectEncodingFromByteOrderMarks is true, so a client that sends a UTF-16 or UTF-32
            // BOM is still decoded correctly; leaveOpen keeps the pipe alive for the writer after
            // the reader is disposed.
            using var reader = new StreamReader(pipe, Encoding.UTF8, true, leaveOpen: true);
            // The writer is not in a using because it must be disposed asynchronously in the
            // finally below. AutoFlush makes WriteLineAsync push the reply onto the pipe
            // immediately.
            var writer = new StreamWriter(pipe, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
            try
            {
                // The read sits outside the inner try, so its InvalidOperationException for an
                // overlong line skips the JSON error path. MaxTranscriptBytesTotal is used as a
                // character count here.
                var requestLine = await ReadBoundedLineAsync(reader, MaxTranscriptBytesTotal, connCts.Token);
                // An empty line, a whitespace-only line, or EOF before any data (null) ends the
                // connection without any response.
                if (string.IsNullOrWhiteSpace(requestLine))
                    return;

                string response;
                // Starts empty so the catch blocks can log a command name even when parsing fails
                // before it is read.
                var command = "";
                var success = false;
                try
                {
                    // A malformed body throws JsonException and a missing "command" throws
                    // KeyNotFoundException; both fall to the generic catch and reply "Internal
                    // error".
                    using var doc = JsonDocument.Parse(requestLine);
                    var root = doc.RootElement;
                    command = root.GetProperty("command").GetString() ?? "";
                    // When "params" is absent, handlers receive a default JsonElement whose
                    // ValueKind is Undefined, so each handler's helpers must tolerate a non-object
                    // element.
                    var hasParams = root.TryGetProperty("params", out var paramElement);

                    if (command.Equals("settings.set", StringComparison.OrdinalIgnoreCase))
                    {
                        // For settings.set only the key is logged, so the value being set never
                        // reaches the diagnostics log.
                        var settingsKey = hasParams ? GetString(paramElement, "key") ?? "?" : "?";
                        CoreDiagnostics.Log("PIPE_API", $"Request: {command} key={settingsKey}");
                    }
                    else
                    {
                        CoreDiagnostics.Log("PIPE_API", $"Request: {command}");
                    }

                    // The lookup uses whatever comparer _handlers was built with; the command text
                    // is passed through unchanged.
                    if (!_handlers.TryGetValue(command, out var handler))
                    {
                        response = JsonSerializer.Serialize(new { ok = false, error = $"Unknown command: {command}" }, CompactJson);
                    }
                    else
                    {
                        // Handler exceptions propagate out of this await and are sorted by the
                        // catch blocks below, so handlers signal bad input by throwing
                        // ArgumentException and unavailable services by throwing
                        // InvalidOperationException.
                        var result = await handler(hasParams ? paramElement : default);
                        response = JsonSerializer.Serialize(new { ok = true, data = result }, CompactJson);
                        success = true;
                    }
                }
                catch (ArgumentException argEx)
                {
                    // Validation errors — return 400-equivalent with the reason
                    CoreDiagnostics.Log("PIPE_API", $"Validation error [{command}]: {argEx.Message}");
                    // ArgumentException text is returned to the caller verbatim, so handler
                    // messages form part of the visible API.
                    response = JsonSerializer.Serialize(new { ok = false, error = argEx.Message }, CompactJson);
                }
                catch (InvalidOperationException opEx)
                {
                    CoreDiagnostics.Log("PIPE_API", $"Operation error [{command}]: {opEx.Message}");
                    // InvalidOperationException messages are also passed through, covering missing
                    // services, an absent dispatcher, and state rules such as approving a plan
                    // that is not PlanReady.
                    response = JsonSerializer.Serialize(new { ok = false, error = opEx.Message }, CompactJson);
                }
                catch (TaskCanceledException)
                {
                    // This catch must come before the generic one; TaskCanceledException derives
                    // from OperationCanceledException, and without this catch it would fall
                    // through to "Internal error".
                    CoreDiagnostics.Log("PIPE_API", $"Dispatcher cancelled [{command}] (app shutting down)");
                    response = JsonSerializer.Serialize(new { ok = false, error = "Application is shutting down" }, CompactJson);
                }
                catch (Exception ex)
                {
                    // The full type and message go only to the log, while the caller sees a fixed
                    // text.
                    CoreDiagnostics.Log("PIPE_API", $"Handler error [{command}]: {ex.GetType().Name}: {ex.Message}");
                    // Sanitize error message — don't leak internals to external callers
                    response = JsonSerializer.Serialize(new { ok = false, error = "Internal error" }, CompactJson);
                }

                // success stays false on every catch path, so the log shows ok=false for both
                // unknown commands and handler errors.
                CoreDiagnostics.Log("PIPE_API", $"Response [{command}]: ok={success}");
                await writer.WriteLineAsync(response);
            }
            finally
            {
                // Disposing the writer flushes it but leaves the pipe open because of leaveOpen;
                // closing the pipe itself is left to the caller of this method.
                await writer.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            CoreDiagnostics.Log("PIPE_API", "Connection timed out");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("PIPE_API", $"Connection error: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Read one line from the stream with a hard character ceiling. Prevents memory-exhaustion
    /// from a client sending an unterminated or pathologically long line.
    /// </summary>
    private static async Task<string?> ReadBoundedLineAsync(StreamReader reader, int maxLength, CancellationToken ct)
    {
        // The initial capacity is capped at 4096 so that a large limit does not reserve memory up
        // front.
        var sb = new StringBuilder(Math.Min(4096, maxLength));
        var buffer = new char[4096];
        while (!ct.IsCancellationRequested)
        {
            // Despite its name, bytesRead counts decoded chars. The ReadAsync call itself throws
            // OperationCanceledException when the token fires mid-read.
            var bytesRead = await reader.ReadAsync(buffer, ct);
            // At EOF, partial text without a newline is still returned as a line; only a stream
            // that ends with nothing buffered yields null.
            if (bytesRead == 0) // EOF
                return sb.Length > 0 ? sb.ToString() : null;

            for (var i = 0; i < bytesRead; i++)
            {
                var ch = buffer[i];
                // Returns at the first newline and discards any chars after it in the buffer,
                // which is enough because one connection serves only one request.
                if (ch == '\n')
                {
                    // A complete line that arrives just after the timeout still counts as a
                    // timeout rather than being processed.
                    ct.ThrowIfCancellationRequested();
                    return sb.ToString();
                }
                // Every carriage return is dropped, not only one before '\n', so "a\rb\n" reads as
                // "ab".
                if (ch == '\r') continue;
                // The check runs before the append, so exactly maxLength kept chars are allowed.
                // With maxLength 5, "abcde\n" returns "abcde", while the sixth non-CR char of
                // "abcdef" throws.
                if (sb.Length >= maxLength)
                    throw new InvalidOperationException($"Input exceeds maximum length of {maxLength} characters");
                sb.Append(ch);
            }
        }
        // The loop only exits when cancellation was requested, so this throw always fires and the
        // return below is never reached.
        ct.ThrowIfCancellationRequested();
        return sb.ToString();
    }

    /// <summary>
    /// Validates and canonicalizes a project path received from the pipe API.
    /// Returns the resolved path or throws ArgumentException.
    /// </summary>
    private static string ValidateProjectPath(string path, string paramName)
    {
        // GetFullPath resolves relative segments first, so "C:\proj\..\Windows" is checked as
        // "C:\Windows" and cannot dodge the prefix checks below.
        var fullPath = System.IO.Path.GetFullPath(path);
        // The UNC check runs on the full path before any file-system lookup, so a network path is
        // rejected without being touched.
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException($"UNC paths are not allowed for {paramName}");
        // When Win32Path.GetFinalPath returns null, the path is reported as missing; otherwise the
        // checks below run on its result rather than on the text the caller sent.
        var resolved = Win32Path.GetFinalPath(fullPath)
            ?? throw new ArgumentException($"Directory does not exist or cannot be resolved: {fullPath}");
        if (!Directory.Exists(resolved))
            throw new ArgumentException($"Path is not a directory: {resolved}");

        // Block system directories
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The blocked roots are compared as case-insensitive string prefixes, so any descendant of
        // these folders is rejected along with the folder itself.
        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // The application's own LocalApplicationData folder is blocked alongside the system
        // folders.
        var appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraLia");
        if (resolved.StartsWith(winDir, StringComparison.OrdinalIgnoreCase)
            || resolved.StartsWith(progFiles, StringComparison.OrdinalIgnoreCase)
            || resolved.StartsWith(progFilesX86, StringComparison.OrdinalIgnoreCase)
            || resolved.StartsWith(appData, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"System directories are not allowed for {paramName}: {resolved}");

        // Callers store and compare the resolved form, so the same project sent in differing case
        // or with relative segments lands on one path.
        return resolved;
    }

    #region Handlers

    /// <summary>
    /// The parameter is ignored, so ping works with or without params.
    /// </summary>
    private Task<object?> HandlePing(JsonElement _)
    {
        // Falls back to the executing assembly when there is no entry assembly, as can happen when
        // the core is hosted without a managed entry point.
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        return Task.FromResult<object?>(new
        {
            version = asm.GetName().Version?.ToString(),
            uptime = (DateTime.UtcNow - _startTime).ToString(),
        });
    }

    /// <summary>
    /// Adds a backlog feature and, when the active tab's planner targets the same project, starts
    /// planning on it at once. The reply includes a prediction of whether the task will run without
    /// user action.
    /// </summary>
    private async Task<object?> HandleTeamAddTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");

        // All parameter checks run before the dispatcher hop, so invalid input fails fast without
        // touching the UI thread or the backlog.
        var rawIdea = GetString(p, "rawIdea") ?? throw new ArgumentException("rawIdea is required");
        if (rawIdea.Length > 10_000)
            throw new ArgumentException("rawIdea exceeds maximum length of 10,000 characters");
        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("projectPath is required");
        // GetInt is given 100 as its default, and the result must then lie in 1 to 1000 inclusive.
        var priority = GetInt(p, "priority", 100);
        if (priority < 1 || priority > 1000)
            throw new ArgumentException("Priority must be between 1 and 1000");
        var createdByChatIdInput = GetString(p, "createdByChatId")
            ?? throw new ArgumentException("createdByChatId is required — pass the chat ID that should receive the completion notification (see iml-api preamble: 'Current chat ID: ...').");
        if (createdByChatIdInput.Length > 200)
            throw new ArgumentException("createdByChatId exceeds maximum length of 200 characters");
        if (!Guid.TryParse(createdByChatIdInput, out var parsedChatGuid))
            throw new ArgumentException("createdByChatId must be a valid GUID");
        // The chat id is stored in canonical lowercase hyphenated form, so
        // "{0F8FAD5B-D9CB-469F-A165-70867728950E}" is saved as
        // "0f8fad5b-d9cb-469f-a165-70867728950e".
        var createdByChatId = parsedChatGuid.ToString("D");
        // The path is validated last, after the cheaper string checks, and the resolved form
        // replaces the caller's text for everything below.
        projectPath = ValidateProjectPath(projectPath, "projectPath");

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await dispatcher.InvokeAsync<object?>(() =>
        {
            // Only auto-plan when the active tab's planner works on this very project.
            var planner = _plannerProvider?.Invoke();
            // A planner without a working directory is treated as no planner, since there would be
            // no project to compare against.
            var plannerDirectory = planner?.WorkingDirectory;
            if (planner is not null && plannerDirectory is null)
                planner = null;

            if (planner is not null)
            {
                try
                {
                    // The null-forgiving operator is backed by the check above: planner is
                    // non-null here only when plannerDirectory is set.
                    var plannerFullPath = System.IO.Path.GetFullPath(plannerDirectory!);
                    var projectFullPath = System.IO.Path.GetFullPath(projectPath);
                    // Both sides go through GetFullPath and are compared case-insensitively, so
                    // "C:\Proj" and "c:\proj\" style differences in case do not prevent the match.
                    if (!string.Equals(plannerFullPath, projectFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        CoreDiagnostics.Log("PIPE_API", "Active tab planner targets different project, skipping auto-plan");
                        planner = null;
                    }
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("PIPE_API", $"Path comparison failed ({ex.Message}), skipping auto-plan");
                    planner = null;
                }
            }

            // The feature is added whether or not planning starts, so a project with no matching
            // planner still gets the task in its backlog.
            var feature = backlog.AddFeature(projectPath, rawIdea, createdByChatId, priority);

            if (planner is not null)
                planner.StartPlanning(feature);
            else
                CoreDiagnostics.Log("PIPE_API", $"PlannerService not available, cannot start planning for feature {feature.Id}");

            // willAutoStart describes what will happen AFTER planning (PlanReady → execution) —
            // planning isn't complete at response time, so this is a prediction.
            var (willAutoStart, orchestratorState, autoStartReason) = ResolveAddTaskProgress(projectPath, planner is not null);

            // planningStarted reports only whether StartPlanning was called here; it says nothing
            // about whether planning later succeeds.
            return new
            {
                id = feature.Id,
                status = feature.Status.ToString(),
                willAutoStart,
                orchestratorState,
                autoStartReason,
                planningStarted = planner is not null,
            };
        });
    }

    /// <returns>
    /// willAutoStart: true when the project's orchestrator will start the task on its own once planning completes.
    /// orchestratorState: the state of the first session serving the project, NoWorkerForProjectState when a
    /// Team tab is open but no session serves the project, or NotAvailable when no orchestrator exists.
    /// autoStartReason: a user-visible sentence explaining what happens with the task.
    /// </returns>
    private (bool WillAutoStart, string OrchestratorState, string AutoStartReason) ResolveAddTaskProgress(string projectPath, bool inlinePlanningStarted)
    {
        // autoStartEnabled defaults to true when no settings object is present.
        var orchestrators = SnapshotOrchestrators();
        var autoStartEnabled = _settings?.AutoStartTeamTasks ?? true;
        var hasOrchestrator = orchestrators.Count > 0;

        string orchestratorState = "NotAvailable";
        if (hasOrchestrator)
        {
            // Collects every session across all orchestrators that serves this project; only the
            // first one's state is used below.
            var qualifierMatch = orchestrators
                .SelectMany(o => o.GetAllSessionSnapshots())
                .Where(s => PathKeyEquals(s.ProjectPath, projectPath))
                .ToList();
            // A session with a null State is reported as NoWorkerForProjectState, the same as
            // having no matching session at all.
            orchestratorState = qualifierMatch.Count > 0 ? qualifierMatch[0].State ?? NoWorkerForProjectState : NoWorkerForProjectState;
        }

        // externalPickupPossible is left at its default of false here, so with no orchestrator the
        // reason is always the "open a Team tab" text.
        var (wouldAutoStart, reason) = DecideAutoStart(orchestratorState, autoStartEnabled, hasOrchestrator, inlinePlanningStarted);
        // Takes the first orchestrator that gives a definite answer; if all return null, or there
        // are no orchestrators, wouldStart is null.
        var wouldStart = orchestrators.Select(o => (bool?)o.WouldProjectAutoStart(projectPath)).FirstOrDefault(r => r.HasValue);
        // An orchestrator's own answer can only raise the prediction to true. A "HardPaused"
        // project whose orchestrator reports it would start still yields willAutoStart true, while
        // the reason keeps the paused text.
        return (ResolveWillAutoStart(wouldAutoStart, wouldStart), orchestratorState, reason);
    }

    /// <summary>
    /// A task auto-starts when the decision table says so or when an orchestrator reports that
    /// the project would start it on its own.
    /// </summary>
    internal static bool ResolveWillAutoStart(bool decidedAutoStart, bool? wouldStart)
        => decidedAutoStart || wouldStart == true;

    /// <summary>
    /// The per-state decision table for whether a newly added task will be picked up automatically
    /// (split out of <see cref="ResolveAddTaskProgress"/> for testability).
    /// </summary>
    internal static (bool WillAutoStart, string AutoStartReason) DecideAutoStart(string orchestratorState, bool autoStartEnabled,
        bool hasOrchestrator, bool inlinePlanningStarted, bool externalPickupPossible = false)
    {
        // Without an orchestrator the prediction is false in both branches; only the reason text
        // differs.
        if (!hasOrchestrator)
        {
            if (!externalPickupPossible)
                return (false, "No Team tab is open — open or assign the project in a tab for this task to run.");

            // No orchestrator in this process, but the backlog is shared and can be picked up elsewhere on the mesh.
            return (false, "No Team orchestrator is active in this process — the task is saved to the backlog and will run when an orchestrator on the mesh picks it up. No user action needed now.");
        }

        // The arms are tried top to bottom, so each guarded arm ("Stopped" when auto-start is off)
        // must stay above its unguarded twin. With "Stopped" and auto-start off the result is
        // false; with auto-start on it is true.
        return orchestratorState switch
        {
            "Running" or "WaitingForWork" =>
                (true, inlinePlanningStarted
                    ? "Planning has started; the orchestrator will carry the task through automatically. No user action needed."
                    : "The orchestrator is active and will start this task automatically. No user action needed."),
            "PausedForLimit" =>
                (true, "The orchestrator is paused on the reserved-budget limit; it resumes on its own once the usage window resets (this can take a while). No user action needed."),
            "SoftPaused" =>
                (false, "The orchestrator is finishing its current task and then pausing — resume it from the Orchestrator menu for this task to run."),
            "HardPaused" =>
                (false, "The orchestrator is paused — resume it from the Orchestrator menu for this task to run."),
            "Stopped" when !autoStartEnabled =>
                (false, "Auto-start is off and the orchestrator is stopped — press Run in the Orchestrator menu (or enable auto-start) for this task to run."),
            "Stopped" =>
                (true, "Auto-start is on — the orchestrator will start this task automatically. No user action needed."),
            NoWorkerForProjectState when !autoStartEnabled =>
                (false, "Auto-start is off — planning runs automatically, but the task then waits at the queue until you press Run in the Orchestrator menu (or enable auto-start)."),
            NoWorkerForProjectState =>
                (true, "A Team tab is open — this task starts on its own: the global planner picks it up automatically (within ~60s) and an on-demand worker then runs it. No user action needed."),
            _ =>
                (autoStartEnabled,
                    autoStartEnabled
                        ? "The orchestrator will pick up this task automatically. No user action needed."
                        : "Auto-start is off — press Run in the Orchestrator menu for this task to run."),
        };
    }

    /// <summary>
    /// With projectPath and status both given, the filtering is left to the backlog; otherwise the
    /// features are fetched with the given path, which may be null, and filtered here.
    /// </summary>
    private async Task<object?> HandleTeamListTasks(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var projectPath = GetString(p, "projectPath");
        if (projectPath is not null)
            projectPath = ValidateProjectPath(projectPath, "projectPath");
        var statusStr = GetString(p, "status");

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        FeatureStatus? toFilter = null;
        if (statusStr is not null)
        {
            // Status names match case-insensitively, so "planready" selects PlanReady, and the
            // error lists every enum name.
            if (!Enum.TryParse<FeatureStatus>(statusStr, ignoreCase: true, out var parsedStatus))
                throw new ArgumentException($"Invalid status filter: '{statusStr}'. Valid values: {string.Join(", ", Enum.GetNames<FeatureStatus>())}");
            toFilter = parsedStatus;
        }

        return await dispatcher.InvokeAsync<object?>(() =>
        {
            List<BacklogFeature> tasks;

            if (projectPath is not null && toFilter.HasValue)
                tasks = backlog.GetFeaturesByStatus(projectPath, toFilter.Value);
            else
            {
                tasks = backlog.GetFeatures(projectPath);
                if (toFilter.HasValue)
                    tasks = tasks.Where(f => f.Status == toFilter.Value).ToList();
            }

            // The array is built inside the dispatcher callback, so the feature objects are read
            // on the UI thread before the reply is serialized.
            return tasks.Select(f => new
            {
                id = f.Id, title = f.Title, rawIdea = f.RawIdea,
                status = f.Status.ToString(), priority = f.Priority, createdAt = f.CreatedAt,
            }).ToArray();
        });
    }

    /// <summary>
    /// When there is no dispatcher, the reply has no sessions field at all; with a dispatcher but
    /// no orchestrators, it carries an empty sessions array.
    /// </summary>
    internal async Task<object?> HandleTeamStatus(JsonElement p)
    {
        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            return new { state = "NotAvailable", isRunning = false, isPaused = false };

        // The orchestrator list is snapshotted before the dispatcher hop, so tabs opened or closed
        // after this point do not affect the reply.
        var orchestrators = SnapshotOrchestrators();

        return await dispatcher.InvokeAsync<object?>(() =>
        {
            if (orchestrators.Count == 0)
                return new { state = "NotAvailable", isRunning = false, isPaused = false, sessions = Array.Empty<object>() };

            // Merge sessions from every orchestrator (one per open Team tab), keeping one row per project path.
            var merged = new List<(string State, bool isRunning, bool isPaused, bool PendingActionRequired, string Title, string RawIdea, string ProjectPath)>();
            foreach (var snapshot in orchestrators.SelectMany(o => o.GetAllSessionSnapshots()))
            {
                // Rows are matched with PathKeyEquals rather than plain string equality, the same
                // comparison used when predicting auto-start.
                var existingIndex = merged.FindIndex(s => PathKeyEquals(s.ProjectPath, snapshot.ProjectPath));
                // The first snapshot seen for a path wins, unless a later one is running and the
                // stored one is not. For example, [A idle, B running] for the same path leaves B.
                if (existingIndex < 0)
                    merged.Add(snapshot);
                else if (snapshot.isRunning && !merged[existingIndex].isRunning)
                    merged[existingIndex] = snapshot; // merge order must not be allowed to decide: keep the qualifier that is running
            }

            var sessions = merged.Select(s => new
            {
                projectPath = s.ProjectPath,
                state = s.State,
                isRunning = s.isRunning,
                isPaused = s.isPaused,
                currentTitle = s.Title,
                currentRawIdea = s.RawIdea,
            }).ToArray();

            var effectiveState = AggregateOrchestratorState(orchestrators);
            var anyRunning = sessions.Any(s => s.isRunning);
            // A project counts as paused only when no session is running, so isRunning and
            // isPaused are never both true.
            var anyPaused = !anyRunning && sessions.Any(s => s.isPaused);

            return new { state = effectiveState, isRunning = anyRunning, isPaused = anyPaused, sessions };
        });
    }

    /// <summary>
    /// The not-found ArgumentException is thrown inside the dispatcher callback, so the backlog
    /// lookup and the property reads both happen on the UI thread.
    /// </summary>
    private async Task<object?> HandleTeamGetTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await dispatcher.InvokeAsync<object?>(() =>
        {
            var task = backlog.GetFeatureById(id)
                ?? throw new ArgumentException($"Feature not found: {id}");

            return new
            {
                id = task.Id,
                title = task.Title,
                rawIdea = task.RawIdea,
                userContext = task.UserContext,
                status = task.Status.ToString(),
                priority = task.Priority,
                createdAt = task.CreatedAt,
                updatedAt = task.UpdatedAt,
                needsUserInput = task.NeedsUserInput,
                plannerQuestion = task.PlannerQuestion,
                awaitingReason = task.AwaitingReason?.ToString(),
                phases = task.Phases.Select(ph => new
                {
                    id = ph.Id,
                    title = ph.Title,
                    status = ph.Status.ToString(),
                    summary = ph.Summary,
                    changedFiles = ph.ChangedFiles,
                    reviewRoundsCompleted = ph.ReviewRoundsCompleted,
                }).ToArray(),
                rejectionReason = task.RejectionReason,
                planReviewVerdict = task.PlanReviewVerdict,
                planReviewComments = task.PlanReviewComments,
                planReviewSuggestions = task.PlanReviewSuggestions,
                errorSummary = task.ErrorSummary,
                errorDetails = task.ErrorDetails,
                sessionHistoryPaths = task.SessionHistoryPaths,
            };
        });
    }

    private async Task<object?> HandleTeamDeleteTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // DeleteFeature returning false becomes a validation error, so a successful reply always
        // carries deleted=true.
        var deleted = await dispatcher.InvokeAsync(() => backlog.DeleteFeature(id));
        if (!deleted)
            throw new ArgumentException($"Feature '{id}' not found");

        return new { deleted = deleted };
    }

    private async Task<object?> HandleTeamArchiveTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Archive follows the same rule as delete: a false result becomes a validation error, so a
        // reply always carries archived=true.
        var archived = await dispatcher.InvokeAsync(() => backlog.ArchiveFeature(id));
        if (!archived)
            throw new ArgumentException($"Feature '{id}' not found");

        return new { archived = archived };
    }

    private async Task<object?> HandleTeamUpdateTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var newStatusStr = GetString(p, "status");
        int? newPriority = null;
        // Priority is read directly rather than through GetInt, so it is ignored unless it is a
        // JSON integer that fits Int32. The ValueKind check is needed because TryGetProperty
        // throws on a non-object element such as an absent params.
        if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("priority", out var pr) && pr.TryGetInt32(out var ipr))
            newPriority = ipr;
        if (newPriority.HasValue && (newPriority.Value < 1 || newPriority.Value > 1000))
            throw new ArgumentException("Priority must be between 1 and 1000");

        // Without this check, a request whose priority was a string or a fraction and that set no
        // status would otherwise change nothing.
        if (newStatusStr is null && newPriority is null)
            throw new ArgumentException("At least one of 'status' or 'priority' must be provided");

        FeatureStatus? newStatus = null;
        if (newStatusStr is not null)
        {
            if (!Enum.TryParse<FeatureStatus>(newStatusStr, ignoreCase: true, out var parsed))
                throw new ArgumentException($"Invalid status: '{newStatusStr}'. Valid values: {string.Join(", ", Enum.GetNames<FeatureStatus>())}");
            // AllowedApiStatuses limits which states an external caller may set, independently of
            // the transition rules applied inside ModifyFeature.
            if (!AllowedApiStatuses.Contains(parsed))
                throw new ArgumentException($"Status '{parsed}' cannot be set via API. Allowed: {string.Join(", ", AllowedApiStatuses)}");
            newStatus = parsed;
        }

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await dispatcher.InvokeAsync<object?>(() =>
        {
            var found = backlog.ModifyFeature(id, f =>
            {
                // The `or` pattern binds inside `is`, so this blocks status changes for Pending or
                // InProgress features, while priority changes still pass.
                if (newStatus is not null && f.Status is FeatureStatus.Pending or FeatureStatus.InProgress)
                    throw new InvalidOperationException($"Cannot change status of task '{id}' while it is {f.Status}. Stop or pause it first.");
                // Approval is the only transition with a required source state; other allowed
                // statuses can be set from any state not blocked above.
                if (newStatus == FeatureStatus.PlanApproved && f.Status != FeatureStatus.PlanReady)
                    throw new InvalidOperationException($"Can only approve plan when status is PlanReady, current status is {f.Status}");
                if (newStatus.HasValue)
                    f.Status = newStatus.Value;
                if (newPriority.HasValue)
                    f.Priority = newPriority.Value;
            });

            if (!found)
                throw new ArgumentException($"Feature '{id}' not found");

            // found guarantees the feature existed at modification time, so the re-read is
            // expected to succeed and returns the stored values after the change.
            var updated = backlog.GetFeatureById(id)!;
            return new
            {
                id = updated.Id,
                status = updated.Status.ToString(),
                priority = updated.Priority,
                updatedAt = updated.UpdatedAt,
            };
        });
    }

    private async Task<object?> HandleTeamCancelTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || !dispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // The orchestrator list is snapshotted before the dispatcher hop, as in the status
        // handler.
        var orchestrators = SnapshotOrchestrators();
        // Any stops at the first orchestrator whose CancelFeature returns true. Unlike delete, a
        // false result is returned as data (cancelled=false) rather than as an error.
        var cancelled = await dispatcher.InvokeAsync(() =>
            orchestrators.Any(o => o.CancelFeature(id)));
        return new { cancelled = cancelled };
    }

    #endregion
}
