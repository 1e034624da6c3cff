using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Infrastructure;
using Microsoft.Win32.SafeHandles;

namespace QuaraLia.Core.Services;

/// <summary>
/// Named pipe server for team.* commands from MCP.
/// </summary>
public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// team.switchTo makes a Queued top-level task the queue head of its project, pausing that
    /// project's running task first when there is one. Every refusal except the final head check
    /// happens before anything is moved or paused.
    /// </summary>
    private async Task<object> HandleTeamSwitchTo(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        // Parse every param on the IPC thread, never on the dispatcher: a malformed request throws
        // here and is returned WITHOUT the dispatcher ever pausing the running task.
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        // Resolve the orchestrator off the dispatcher.
        var dispatcher = SnapshotOrchestrators().FirstOrDefault();
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            var target = backlog.GetFeatureById(id)
                ?? throw new ArgumentException($"Feature '{id}' not found");
            var projectPath = target.ProjectPath;
            if (string.IsNullOrEmpty(projectPath))
                throw new InvalidOperationException(
                    $"Cannot switch to task '{id}': it has no project path.");

            // Edge case: the target is already InProgress. There is nothing to switch to, so the
            // no-op is reported back as a structured result rather than an exception.
            if (target.Status == FeatureStatus.InProgress)
            {
                // This check runs before the parked, Queued, epic-child and dependency checks. Any
                // InProgress task, an epic child included, gets this result instead of an error.
                return new
                {
                    id,
                    alreadyInProgress = true,
                    note = $"Task '{id}' is already InProgress — nothing to switch to.",
                    previousPausedBy = (object?)null,
                    queueHead = QueueHeadId(backlog, projectPath),
                    projectState = (dispatcher?.GetProjectState(projectPath) ?? OrchestratorState.Stopped).ToString(),
                    resumeArmed = false,
                };
            }

            // Edge case 2: a PlanApproved or Paused target is parked, not runnable. Refuse with an
            // actionable error instead: the caller must re-queue the task first
            // (team.updateTask status=Queued), then switch to it.
            if (target.Status is FeatureStatus.PlanApproved or FeatureStatus.Paused)
                throw new InvalidOperationException(
                    $"Cannot switch to task '{id}': it is {target.Status} (parked), not Queued. Re-queue it first via " +
                    $"team.updateTask {{\"id\":\"{id}\",\"status\":\"Queued\"}}, then switch to it.");

            // Edge case 3: switching to a non-Queued feature is invalid -- it is not a queue row.
            if (target.Status != FeatureStatus.Queued)
                throw new InvalidOperationException(
                    $"Cannot switch to task '{id}': it is {target.Status}. Only a Queued task can be switched to.");

            // Refuse an epic child: the caller switches to the epic container instead.
            if (!string.IsNullOrEmpty(target.ParentId))
                throw new InvalidOperationException(
                    $"Cannot switch to task '{id}': it is an epic child, not a top-level queue row. Switch to its epic container instead.");

            // Edge case 4: moving the target to the front must not run it ahead of a dependency
            // that has not completed yet.
            var unsatisfied = backlog.GetUnsatisfiedDependencies(target.Id);
            if (unsatisfied.Count > 0)
                throw new InvalidOperationException(
                    $"Cannot switch to task '{id}': it has unsatisfied dependencies ({string.Join(", ", unsatisfied)}) that have not completed, " +
                    $"so it cannot be moved to the front of the queue to run next. Complete or clear those dependencies first.");

            // Declared outside the try so the finally and the final result can both see them.
            object? pausedBy = null;
            bool resumeArmed = false;

            try
            {
                // The running task of this project, if any.
                var inFlight = backlog.GetFeatures(projectPath).FirstOrDefault(f => f.Status == FeatureStatus.InProgress);
                // Only the first InProgress feature of the project is treated as running.
                if (inFlight != null)
                {
                    // The running unit: an epic run is its container row; a plan child's unit is its epic.
                    var inFlightRowId = inFlight.IsEpic ? inFlight.Id
                        : (!string.IsNullOrEmpty(inFlight.ParentId) ? inFlight.ParentId : inFlight.Id);

                    // Place the target directly behind the running unit, or at the front when it
                    // already sits ahead of it or the running unit is not in the queue.
                    var queueUnits = QueueOrdering.GetQueueUnits(backlog.GetFeatures(projectPath), backlog.GetGates(projectPath));
                    var inFlightUnit = queueUnits.FindIndex(u => !u.IsGate && string.Equals(u.Id, inFlightRowId, StringComparison.Ordinal));
                    var targetUnit = queueUnits.FindIndex(u => !u.IsGate && string.Equals(u.Id, target.Id, StringComparison.Ordinal));
                    // Both indexes are positions in the queue-unit list before the move. A target
                    // already ahead of the running unit goes to index 0. Otherwise it lands at
                    // inFlightUnit + 1, e.g. a running unit at 2 and a target at 5 give 3. A
                    // running unit missing from the list yields -1, so -1 + 1 also puts the target
                    // at the front. A target missing from the list goes behind the running unit.
                    int newUnitIndex = targetUnit >= 0 && targetUnit < inFlightUnit ? 0 : inFlightUnit + 1;
                    // Move first, then pause: a failed move throws before anything is paused.
                    backlog.ReorderQueueUnanchored(projectPath, target.Id, newUnitIndex);
                    // byUser:true is the operator action: an operator switching their own queue is
                    // authoritative.
                    var pauseUnitId = inFlight.IsEpic ? inFlight.Id : inFlight.ParentId;
                    // Only the second element of PauseFeatureUnit's result is used; it becomes the
                    // reported resumeArmed.
                    resumeArmed = PauseFeatureUnit(backlog, dispatcher, inFlight, pauseUnitId, unitInProgress: true, "pipe:HandleTeamSwitchTo").Item2;
                    // Re-read after the pause so the reported status reflects it.
                    var pausedRow = backlog.GetFeatureById(inFlight.Id)!;
                    pausedBy = new { id = inFlight.Id, status = pausedRow.Status.ToString() };
                }
                else
                {
                    // No in-flight task in this project: there's nothing to interrupt, so the switch
                    // is a move to the front of the queue.
                    backlog.ReorderQueueUnanchored(projectPath, target.Id, 0);
                }

                // Point-of-truth guard: a successful switchTo MUST make the target the queue head.
                if (!string.Equals(QueueHeadId(backlog, projectPath), target.Id, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Could not move task '{id}' to the front of the queue: it did not become the queue head " +
                        "(another task may still be executing ahead of it).");
            }
            finally
            {
                // Resume the project ONLY if the operator has not intentionally paused it.
                if (dispatcher?.IsUserPaused != true)
                {
                    // A resume failure is logged rather than thrown. It never replaces an
                    // exception already leaving the try block, and it never turns a completed
                    // switch into an error.
                    try { dispatcher?.StartOrResumeProject(projectPath); }
                    catch (Exception resumeEx)
                    {
                        CoreDiagnostics.Log("TEAM_SWITCH_RESUME_FAILED",
                            $"pipe switchTo of {id}: StartOrResumeProject({projectPath}) threw " +
                            $"({resumeEx.GetType().Name}: {resumeEx.Message}); the project may stay held.");
                    }
                }
                else resumeArmed = true;
            }

            return new
            {
                id,
                alreadyInProgress = false,
                previousPausedBy = pausedBy,
                queueHead = QueueHeadId(backlog, projectPath),
                projectState = (dispatcher?.GetProjectState(projectPath) ?? OrchestratorState.Stopped).ToString(),
                resumeArmed
            };
        });
    }

    /// <summary>
    /// team.retryTask — restart planning of a PlanningFailed task. The previous error state is
    /// restored when planning cannot be started.
    /// </summary>
    private async Task<object> HandleTeamRetryTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            var feature = backlog.GetFeatureById(id)
                ?? throw new ArgumentException($"Feature '{id}' not found");
            if (feature.Status != FeatureStatus.PlanningFailed)
                throw new InvalidOperationException(
                    $"Cannot retry: feature is in {feature.Status} status (only PlanningFailed allowed)");
            // Resolved before anything is modified, so a missing planner refuses the retry with
            // the task untouched.
            var planner = ResolveOwningPlanner(id)
                ?? throw new InvalidOperationException("PlannerService not available");

            // Captured before the reset so a failed StartPlanning can put the task back as it
            // failed.
            var priorErrorSummary = feature.ErrorSummary;
            var priorErrorDetails = feature.ErrorDetails;
            var priorEmptyAttempts = feature.PlanningEmptyAttempts;
            var priorRejectionReason = feature.RejectionReason;

            backlog.ModifyFeature(id, f =>
            {
                f.Status = FeatureStatus.Planning;
                f.ErrorSummary = null;
                f.ErrorDetails = null;
                // PlannerSessionId is cleared but is not among the restored fields, so it stays
                // null after a failed start.
                f.PlannerSessionId = null;
                f.PlanningEmptyAttempts = 0;
                f.RejectionReason = null;
            });

            // Re-read so StartPlanning receives the row in its reset Planning state.
            var updated = backlog.GetFeatureById(id)!;
            try
            {
                planner.StartPlanning(updated, null);
            }
            catch
            {
                // Restores the captured fields and the PlanningFailed status; the bare throw then
                // rethrows the original exception.
                backlog.ModifyFeature(id, f =>
                {
                    f.Status = FeatureStatus.PlanningFailed;
                    f.ErrorSummary = priorErrorSummary;
                    f.ErrorDetails = priorErrorDetails;
                    f.PlanningEmptyAttempts = priorEmptyAttempts;
                    f.RejectionReason = priorRejectionReason;
                });
                throw;
            }

            return new { id = updated.Id, status = updated.Status.ToString() };
        });
    }

    /// <summary>
    /// team.promoteProposal — promote a proposed task into the queue.
    /// </summary>
    internal async Task<object> HandleTeamPromoteProposal(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            var promoted = backlog.PromoteProposal(id);
            // A false result for an existing task is returned as promoted=false, not an error. The
            // lookup runs only when promotion fails, to tell that case apart from an unknown id.
            if (!promoted && backlog.GetFeatureById(id) == null)
                throw new ArgumentException($"Task not found: {id} (use team.getTask/team.listTasks to find the id)");
            return new { id, promoted };
        });
    }

    /// <summary>
    /// team.getNeedingInput — the "what needs me?" one-shot: the tasks waiting on the operator,
    /// as reported by <see cref="BacklogService.GetFeaturesNeedingUserInput"/>. Pure read: no UI changes.
    /// </summary>
    private async Task<object> HandleTeamGetNeedingInput(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");

        return await uiDispatcher.InvokeAsync(() => GetNeedingInputCore(backlog));
    }

    /// <summary>
    /// team.getNeedingInput's projection, kept apart from its dispatcher hop so it can be
    /// evaluated without a running pipe server.
    /// </summary>
    internal static object GetNeedingInputCore(BacklogService backlog) =>
        backlog.GetFeaturesNeedingUserInput().Select(f => new
            {
                id = f.Id,
                title = f.Title,
                // Bounded preview, never the full body.
                rawIdea = TeamTaskLimits.TruncateForRemote(f.RawIdea, TeamTaskLimits.RemoteListRawIdeaLength),
                status = f.Status.ToString(),
                executorTestQuestion = f.PlannerQuestion,
                awaitingReason = f.AwaitingReason?.ToString()
            }).ToArray();

    /// <summary>
    /// team.answerQuestion — hand an operator answer to a task that is waiting on a question.
    /// <para>
    /// The body delegates to <see cref="TeamQuestionResolver.ApplyAnswer"/>; once the answer is
    /// applied, the matching inbox question of the originating chat is suppressed.
    /// </para>
    /// </summary>
    internal async Task<object> HandleTeamAnswerQuestion(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var featureId = GetString(p, "id");
        if (string.IsNullOrEmpty(featureId)) throw new ArgumentException("id is required");
        // The planner and orchestrator are resolved on the IPC thread, before the dispatcher
        // check; only ApplyAnswer runs on the dispatcher.
        var planner = ResolveOwningPlanner(featureId)
            ?? throw new InvalidOperationException("PlannerService not available");
        var orchestrator = SnapshotOrchestrators().FirstOrDefault();
        // A missing answer becomes an empty string, so absent and empty both fail the next check.
        var answer = GetString(p, "answer") ?? "";
        if (string.IsNullOrEmpty(answer)) throw new ArgumentException("answer is required");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        // Snapshot the question identity before ApplyAnswer changes the feature.
        var _beforeAnswer = backlog.GetFeatureById(featureId);
        // Null when the feature is missing, which skips the suppression below.
        var answeredChatId = _beforeAnswer?.CreatedByChatId;
        // The question text as it stood feeds MakeQuestionId, so the suppressed inbox entry
        // matches the question that was answered.
        var answeredQuestion = _beforeAnswer?.PlannerQuestion;
        var result = await uiDispatcher.InvokeAsync(() =>
            TeamQuestionResolver.ApplyAnswer(
                backlog, planner, orchestrator, featureId, answer, MaxAnswerLength));
        if (!result.Ok)
        {
            // A planning restart failure surfaces as an InvalidOperationException with a fixed
            // message, and its detail goes only to the log. Every other failure becomes an
            // ArgumentException carrying the resolver's message.
            if (result.Error == AnswerQuestionError.PlanningRestartFailed)
            {
                CoreDiagnostics.Log("PIPE_API", $"Planning restart failed [team.answerQuestion]: {result.ErrorMessage}");
                throw new InvalidOperationException("Planning restart failed");
            }
            throw new ArgumentException(result.ErrorMessage!);
        }
        // Close the inbox question now that it is resolved. An empty chat id or a missing
        // coordinator is a silent no-op.
        var _suppressCoord = _inboxCoordinator;
        // Reached only after a successful answer, since every failure above throws.
        if (_suppressCoord is not null && !string.IsNullOrEmpty(answeredChatId))
            _suppressCoord.SuppressAnswered(
                answeredChatId,
                new InboxCorrelation(InboxSourceKind.TeamQuestion, featureId, null,
                    InboxCorrelation.MakeQuestionId(featureId, answeredQuestion)));
        return new { id = featureId, status = result.Status };
    }

    /// <summary>
    /// team.getArchived — list the project's archived tasks.
    /// MCP team_get_archived tool. Pure read.
    /// </summary>
    private async Task<object> HandleTeamGetArchived(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var projectPath = GetString(p, "projectPath");
        // An absent projectPath is passed on as null without validation.
        if (projectPath != null) projectPath = ValidateProjectPath(projectPath, "projectPath");
        if (_uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        // The dispatcher is only checked for availability; the archive read itself runs on the
        // thread pool.
        return await Task.Run(() => GetArchivedCore(backlog, projectPath));
    }

    internal static object GetArchivedCore(BacklogService backlog, string? projectPath)
    {
        var entries = backlog.GetArchivedFeatures(projectPath, out var fault);
        // The two fault messages tell the caller whether a retry can help: Transient can, and any
        // other fault besides None cannot.
        switch (fault)
        {
            case BacklogService.ArchiveReadFault.None:
                break;
            case BacklogService.ArchiveReadFault.Transient:
                throw new InvalidOperationException(
                    "Cannot list archived tasks: archive.json could not be read right now (locked by another " +
                    "process). Retry.");
            default:
                throw new InvalidOperationException(
                    "Cannot list archived tasks: archive.json exists but its body is unreadable, so the " +
                    "archive could not be listed. This does not heal by retrying.");
        }
        return entries.Select(f => new
        {
            id = f.Id,
            title = f.Title,
            rawIdea = TeamTaskLimits.TruncateForRemote(f.RawIdea, TeamTaskLimits.RemoteListRawIdeaLength),
            status = f.Status.ToString(),
            priority = f.Priority,
            createdAt = f.CreatedAt,
            archivedAt = f.ArchivedAt,
            createdByChatId = f.CreatedByChatId,
            phaseCount = f.Phases?.Count ?? 0
        }).ToArray();
    }

    /// <summary>
    /// team.progress — per-task and per-phase progress; one feature or all of a project's features.
    /// Distinct from team.getTask: no description/dependencies, a phases breakdown instead.
    /// A single task also carries its attention signals (needsUserInput / awaitingReason /
    /// executorTestQuestion), so a task stopped on a question is not invisible to a poller.
    /// </summary>
    internal async Task<object> HandleTeamProgress(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id");
        var projectPath = GetString(p, "projectPath");
        if (projectPath != null) projectPath = ValidateProjectPath(projectPath, "projectPath");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        var capturedProjectPath = projectPath;
        return await uiDispatcher.InvokeAsync(() => ProgressCore(backlog, id, capturedProjectPath));
    }

    internal static object ProgressCore(BacklogService backlog, string? id, string? projectPath)
    {
        // Single-id vs project-wide are two operations with two response shapes.
        if (!string.IsNullOrEmpty(id))
        {
            var f = backlog.GetFeatureById(id)
                ?? throw new ArgumentException($"Task not found: {id} (use team.getTask/team.listTasks to find the id)");
            return ProgressForFeature(f, includeInputSignals: true);
        }

        var all = backlog.GetFeatures(projectPath).Select(f => ProgressForFeature(f, includeInputSignals: false)).ToArray();
        return new { count = all.Length, features = all };
    }

    /// <summary>
    /// Per-task progress shape. The input signals are null in the project-wide shape.
    /// </summary>
    private static object ProgressForFeature(BacklogFeature f, bool includeInputSignals)
    {
        var phaseCount = f.Phases.Count;
        // Only Done phases count, so phases in review are still outstanding in phasesDone.
        var phasesDone = f.Phases.Count(ph => ph.Status == PhaseStatus.Done);
        // OrderBy is a stable sort, so phases with equal Order keep their stored order.
        var ordered = f.Phases.OrderBy(ph => ph.Order).ToList();
        // The active phase: the first one mid-run.
        var active = ordered.FirstOrDefault(ph => ph.Status is PhaseStatus.InProgress or PhaseStatus.InReview);
        return new
        {
            id = f.Id,
            title = TeamTaskLimits.OneLineTitle(f),
            status = f.Status.ToString(),
            priority = f.Priority,
            phasesDone,
            phaseCount,
            needsUserInput = includeInputSignals ? f.NeedsUserInput : (bool?)null,
            awaitingReason = includeInputSignals ? f.AwaitingReason?.ToString() : null,
            executorTestQuestion = includeInputSignals ? f.PlannerQuestion : null,
            activePhase = active is null ? null : new
            {
                id = active.Id,
                title = active.Title,
                status = active.Status.ToString(),
                reviewRoundsCompleted = active.ReviewRoundsCompleted
            },
            phases = ordered
                .Select(ph => new
                {
                    id = ph.Id,
                    title = ph.Title,
                    status = ph.Status.ToString(),
                    reviewRoundsCompleted = ph.ReviewRoundsCompleted,
                    active = active is not null && ph.Id == active.Id
                })
                .ToArray()
        };
    }

    // --- team.dumpTranscript: the diagnostic-transcript read surface (MCP `team_dump_transcript`). Reads the
    // feature's SessionHistoryPaths so an operator never browses the transcript directory.
    // Runs off the dispatcher (a file read must not occupy the UI thread); the path list is captured in ONE
    // short hop. Pure read -- no UI/VM change. ---

    internal async Task<object> HandleTeamDumpTranscript(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        // Both caps fall back to their maxima when absent and are clamped to 1024..max, e.g. a
        // request of 100 becomes 1024 and one above the maximum becomes the maximum.
        var perFileCap = Math.Clamp(GetInt(p, "maxBytesPerFile", MaxTranscriptBytesPerFile), 1024, MaxTranscriptBytesPerFile);
        var totalCap = Math.Clamp(GetInt(p, "maxBytesTotal", MaxTranscriptBytesTotal), 1024, MaxTranscriptBytesTotal);
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("Application dispatcher not available");
        var paths = await uiDispatcher.InvokeAsync(() =>
        {
            var feature = backlog.GetFeatureById(id) ?? throw new ArgumentException($"Feature not found: {id}");
            // ToList copies the path list inside the hop, so the file reads that follow work on a
            // snapshot, not on the feature's own collection.
            return feature.SessionHistoryPaths.ToList();
        });
        // File reads run on the thread pool, off the dispatcher.
        return await Task.Run(() => DumpTranscriptCore(id, paths, perFileCap, totalCap));
    }

    internal static object DumpTranscriptCore(string id, IReadOnlyList<string> paths, int perFileCap, int totalCap)
    {
        var files = new List<object>();
        var remaining = totalCap;
        foreach (var path in paths)
        {
            // Once the budget is spent, every remaining path still gets an entry, so fileCount
            // always equals paths.Count. Over-budget, missing and errored entries cost nothing
            // from the budget.
            if (remaining <= 0)
            {
                files.Add(new { path, truncated = true, note = "total byte cap reached" });
                continue;
            }
            if (!File.Exists(path))
            {
                files.Add(new { path, missing = true });
                continue;
            }
            try
            {
                var info = new FileInfo(path);
                // A file may take no more than what is left of the total, e.g. perFileCap 65536
                // with 10000 remaining reads at most 10000 bytes.
                var cap = Math.Min(perFileCap, remaining);
                string content;
                bool truncated;
                int byteCost;
                if (info.Length <= cap)
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        content = sr.ReadToEnd();
                    truncated = false;
                    // byteCost is the UTF-8 size of the decoded text, which can differ from the
                    // file length because the reader detects the encoding and drops a byte-order
                    // mark. Clamping to cap keeps remaining from going below zero, since cap never
                    // exceeds remaining.
                    byteCost = Math.Min(Encoding.UTF8.GetByteCount(content), cap);
                }
                else
                {
                    // Tail-keep: the failure is at the END. Seek FileSize-N and skip leading
                    // continuation bytes so the first char is whole.
                    var buf = new byte[cap];
                    // FileShare.ReadWrite lets a transcript that another process still has open
                    // for writing be read.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Reads the last cap bytes. If the file shrank below cap after Length was
                        // taken, the seek or ReadExactly throws, and the path is reported through
                        // the catch with an error.
                        fs.Seek(-cap, SeekOrigin.End);
                        fs.ReadExactly(buf, 0, cap);
                        var start = 0;
                        while (start < cap && (buf[start] & 0xC0) == 0x80) start++;
                        content = Encoding.UTF8.GetString(buf, start, cap - start);
                        truncated = true;
                        // The full cap is charged even though skipped leading bytes are not in
                        // content, so the budget counts bytes read, not bytes returned.
                        byteCost = cap;
                    }
                }
                remaining -= byteCost;
                files.Add(new
                {
                    path,
                    sizeBytes = info.Length,
                    truncated,
                    content
                });
            }
            catch (Exception ex)
            {
                files.Add(new { path, error = ex.Message });
            }
        }
        return new { id, fileCount = files.Count, files = files.ToArray() };
    }

    // =================== SETTINGS HANDLERS ===================

    /// <summary>
    /// settings.get — read one VALUE setting from <see cref="SettingsRegistry"/>.
    /// ReviewerEnabled/TesterEnabled read the active chat session's UseReviewer/UseTester and fall
    /// back to the base flag when no session is active. Keys not exposed to settings.get are refused
    /// up front. The read hops to the UI thread briefly.
    /// </summary>
    internal async Task<object> HandleSettingsGet(JsonElement p)
    {
        var settings = _settings ?? throw new InvalidOperationException("Settings not available");
        var key = GetString(p, "key") ?? throw new ArgumentException("key is required");
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("UI dispatcher not available");

        // Validation runs on the IPC thread, BEFORE any dispatcher hop: a doomed read returns no UI snapshot.
        if (!SettingsRegistry.ByKey.TryGetValue(key, out var descriptor))
            throw new ArgumentException(
                $"Unknown setting key: {key}. Use settings.list to enumerate available settings.");
        // A known but unexposed key is refused with the descriptor's deny reason, or with a
        // default text when it has none.
        if (!SettingsRegistry.IsGetExposed(key))
            throw new ArgumentException(
                $"Setting '{key}' is not readable via settings.get ({descriptor.DenyReason ?? "not exposed to sessions"}). " +
                "Use settings.list to see the full settings surface.");

        return await uiDispatcher.InvokeAsync(() =>
        {
            // With no tab host or no active session, activeSession is null and the session flags
            // fall back to the base settings.
            var activeSession = _tabHostProvider?.Invoke()?.ActiveChatSession;
            var value = ReadSettingValue(descriptor, settings, activeSession);
            return new { key, value };
        });
    }

    /// <summary>
    /// Per-key value resolution: null for secrets; the active session's reviewer/tester flag or
    /// the base flag when no session is active; the effective new-projects root; the descriptor's
    /// own getter for the rest.
    /// </summary>
    private static object? ReadSettingValue(SettingDescriptor descriptor, AppSettings settings, IChatSession? activeSession) =>
        descriptor.IsSecret ? null :
        descriptor.Key switch
        {
            "ReviewerEnabled" when activeSession is null       => settings.ReviewerEnabled,
            "ReviewerEnabled"                                   => activeSession.UseReviewer,
            "TesterEnabled" when activeSession is null         => settings.TesterEnabled,
            "TesterEnabled"                                     => activeSession.UseTester,
            "NewProjectsRoot"                                  => PathHelper.EffectiveNewProjectsRoot(settings.NewProjectsRoot),
            _                                                   => descriptor.Getter(settings),
        };

    /// <summary>
    /// settings.list — every registered setting. In daemon mode (no UI) the session flags report
    /// their base values; otherwise they are read off the active chat session.
    /// </summary>
    internal async Task<object> HandleSettingsList(JsonElement p)
    {
        var settings = _settings ?? throw new InvalidOperationException("Settings not available");
        var uiDispatcher = _uiDispatcher;
        // A non-null daemon lookup marks daemon mode. The result is then built on the calling
        // thread with no session, and no dispatcher is needed.
        if (_daemonWorkingDirectoryLookup is not null)
            return BuildSettingsListResult(settings, activeSession: null);

        if (uiDispatcher is not { IsAvailable: true })
            throw new InvalidOperationException("UI dispatcher not available");

        return await uiDispatcher.InvokeAsync(() => BuildSettingsListResult(settings, _tabHostProvider?.Invoke()?.ActiveChatSession));
    }

    /// <summary>
    /// settings.list's rows: keys not exposed to settings.get report no value, only their deny reason.
    /// </summary>
    private static object BuildSettingsListResult(AppSettings settings, IChatSession? activeSession) => new
    {
        settings = SettingsRegistry.All.Select(d => new
        {
            key = d.Key,
            type = d.ClrTypeName,
            value = SettingsRegistry.IsGetExposed(d.Key) ? ReadSettingValue(d, settings, activeSession) : null,
            settable = d.Settable,
            deniedReason = d.DenyReason
        }).ToArray()
    };

}
