using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    internal async Task<object?> HandleTeamGetTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        // Backlog reads and writes here are marshalled to the UI dispatcher, so each handler
        // refuses up front when it is absent or unavailable.
        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // The live feature and its dependency lookup are read together on the UI thread.
        // The archive is searched only on a genuine miss; an archive that cannot be read
        // surfaces as an error instead of a misleading "Feature not found".
        var live = await ui.InvokeAsync(() => backlog.SnapshotFeatureConsistent(id));
        var feature = live.Item1;
        var archivedFeatures = (List<BacklogFeature>?)null;
        var isArchived = false;

        if (feature is null)
        {
            // The archive is read off the UI thread. A Transient fault means a lock was hit and a
            // retry may help. Any other fault means the body is unreadable.
            var (archivedFeature, archiveFault) = await Task.Run(() => backlog.TryResolveArchivedFeature(id));
            if (archiveFault != BacklogService.ArchiveReadFault.None)
                throw new InvalidOperationException(archiveFault == BacklogService.ArchiveReadFault.Transient
                    ? $"Cannot resolve '{id}': archive.json could not be read right now (locked by another process); whether the id is archived is unknown. Retry."
                    : $"Cannot resolve '{id}': archive.json exists but its body is unreadable, so the archive could not be searched. This does not heal by retrying.");
            feature = archivedFeature;
            // True only when the feature came from the archive, never for a live hit.
            isArchived = feature is not null;
            // Dependency targets are pulled from the archive only for an archived feature that has
            // dependencies. Otherwise archivedFeatures stays null.
            if (feature is not null && feature.DependsOn.Count > 0)
            {
                var archivedParent = feature;
                var (depFeatures, depsFault) = await Task.Run(() => backlog.TryGetArchivedFeatures(archivedParent.DependsOn));
                if (depsFault != BacklogService.ArchiveReadFault.None)
                    throw new InvalidOperationException(depsFault == BacklogService.ArchiveReadFault.Transient
                        ? $"Resolved '{id}' from the archive, but its dependency targets could not be read: archive.json is locked by another process right now. Retry."
                        : $"Resolved '{id}' from the archive, but its dependency targets could not be read: archive.json exists and its body is unreadable. This does not heal by retrying.");
                archivedFeatures = depFeatures;
            }
        }

        // Reached when both the live backlog and the archive miss.
        if (feature is null)
            throw new ArgumentException($"Feature not found: {id}");

        Dictionary<string, BacklogFeature> depLookup;
        // The snapshot may carry its own lookup. When it does not, one is built below from the
        // live backlog plus any archived dependency rows.
        if (live.Item2 != null)
        {
            depLookup = live.Item2;
        }
        else
        {
            var archivedRows = archivedFeatures;
            depLookup = await ui.InvokeAsync(() =>
            {
                var lookup = new Dictionary<string, BacklogFeature>();
                foreach (var row in backlog.GetFeatures(null))
                    lookup[row.Id] = row;
                if (archivedRows != null)
                {
                    foreach (var row in archivedRows)
                        lookup.TryAdd(row.Id, row);
                }
                return lookup;
            });
        }

        return new
        {
            id = feature.Id,
            title = feature.Title,
            rawIdea = feature.RawIdea,
            userContext = feature.UserContext,
            handoffInstructions = feature.HandoffInstructions,
            status = feature.Status.ToString(),
            needsTriage = feature.NeedsTriage,
            priority = feature.Priority,
            createdAt = feature.CreatedAt,
            updatedAt = feature.UpdatedAt,
            needsUserInput = feature.NeedsUserInput,
            plannerQuestion = feature.PlannerQuestion,
            awaitingReason = feature.AwaitingReason?.ToString(),
            phases = (feature.Phases ?? new List<BacklogPhase>()).Where(ph => ph != null).Select(ph => new { id = ph.Id, title = ph.Title, status = ph.Status.ToString(), summary = ph.Summary, changedFiles = ph.ChangedFiles, reviewRoundsCompleted = ph.ReviewRoundsCompleted }).ToArray(),
            rejectionReason = feature.RejectionReason,
            planReviewVerdict = feature.PlanReviewVerdict,
            planReviewComments = feature.PlanReviewComments,
            planReviewSuggestions = feature.PlanReviewSuggestions,
            errorSummary = feature.ErrorSummary,
            errorDetails = feature.ErrorDetails,
            sessionHistoryPaths = feature.SessionHistoryPaths,
            // Dependency fields let an API consumer tell whether dependencies are
            // deferred, partially satisfied or fully satisfied; the shared helper keeps
            // the response and the actual gate in agreement.
            dependsOn = feature.DependsOn.ToArray(),
            unsatisfiedDependencies = DependencyGraph.UnsatisfiedDependencies(feature, depLookup).ToArray(),
            dependencies = (feature.DependsOn.Select(depId =>
            {
                // An id absent from the lookup gets the literal status "Missing", which is not a
                // FeatureStatus value. Both branches must build the same anonymous shape (id,
                // title, status, gate as strings) so Select infers one element type.
                if (!depLookup.TryGetValue(depId, out var dep))
                    return new { id = depId, title = "(not found)", status = "Missing", gate = "missing" };
                // These gate labels are for display only. unsatisfiedDependencies comes from
                // DependencyGraph and is the list that reflects the actual gate. Statuses not
                // listed map to "unknown".
                var gate = dep.Status switch
                {
                    FeatureStatus.Done => "satisfied",
                    FeatureStatus.Planning => "deferred",
                    FeatureStatus.PlanReady => "awaiting-plan-approval",
                    FeatureStatus.PlanApproved => "queued-pending-promotion",
                    FeatureStatus.Queued => "queued",
                    FeatureStatus.Paused => "paused",
                    FeatureStatus.InProgress => "in-progress",
                    FeatureStatus.Cancelled => "dead",
                    _ => "unknown"
                };
                return new { id = dep.Id, title = dep.Title, status = dep.Status.ToString(), gate };
            }).ToArray()),
            // Lets callers tell "id was archived" from "id was never valid"; the flag comes
            // from the same lookup that resolved the feature.
            archived = isArchived,
            archivedAt = feature.ArchivedAt
        };
    }

    /// <summary>
    /// A pure predicate that checks whether a prospective DependsOn list would introduce
    /// a cycle against the given backlog. Thin wrapper around
    /// <see cref="DependencyGraph.ValidateDependsOn"/> that builds a synthetic "candidate"
    /// feature carrying the proposed deps list.
    /// A null <paramref name="projectPath"/> means "global (cross-project) task".
    /// </summary>
    internal static DependencyGraph.DependencyValidationResult ValidateNewFeatureDependencies(
        BacklogService backlog, string? projectPath, IReadOnlyList<string> dependsOn)
    {
        // The candidate carries only ProjectPath, and every other field keeps its default. It is
        // checked against the whole backlog from GetFeatures(null).
        var candidate = new BacklogFeature { ProjectPath = projectPath };
        return DependencyGraph.ValidateDependsOn(candidate, dependsOn, backlog.GetFeatures(null));
    }

    private async Task<object?> HandleTeamSetDependencies(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var dependsOn = GetStringArray(p, "dependsOn");

        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Core mutation runs on the UI thread so it cannot interleave with pipeline reads
        // or other mutations. Validation + save live inside BacklogService.SetDependencies.
        return await ui.InvokeAsync(() => SetDependenciesCore(backlog, id, dependsOn));
    }

    /// <summary>
    /// Core sync logic for pipe.setDependencies — exposed internal so unit tests can
    /// exercise the pure orchestration without going through the UI dispatcher.
    /// </summary>
    internal static object SetDependenciesCore(
        BacklogService backlog,
        string id,
        List<string> dependsOn)
    {
        // BacklogService.SetDependencies validates against the live backlog, so the
        // "not found / invalid id / cycle / unsatisfiable / duplicate" cases all flow
        // through the same structured envelope.
        var validation = backlog.SetDependencies(id, dependsOn);

        // Surface a rejection as ArgumentException so the dispatcher returns a structured error.
        if (!validation.Accepted)
            throw new ArgumentException(validation.Reason ?? $"Feature '{id}' not found");

        return new
        {
            id,
            dependsOn = validation.DependsOn.ToArray(),
            changed = validation.Changed
        };
    }

    // Reorder a single queue row for API callers that hold only a task id.
    private async Task<object?> HandleTeamReorderQueue(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("projectPath is required");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        // A non-object body, a missing index, and a non-integer or out-of-Int32 index all produce
        // the same "required" error.
        if (p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty("index", out var indexElem)
            || !indexElem.TryGetInt32(out var index))
            throw new ArgumentException("index is required (0 = first in the queue)");
        // Only the lower bound is checked here. An index past the end is left for the backlog to
        // accept or refuse.
        if (index < 0) throw new ArgumentException("index must be >= 0 (0 = first in the queue)");
        projectPath = ValidateProjectPath(projectPath, nameof(projectPath));

        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        var capturedPath = projectPath;
        return await ui.InvokeAsync(() => ReorderQueueTaskCore(backlog, capturedPath, id, index));
    }

    /// <summary>
    /// Core sync logic for pipe.reorderQueue — the RPC one-shot: the move is
    /// re-checked by the backlog at apply time.
    /// </summary>
    internal static object ReorderQueueTaskCore(BacklogService backlog, string projectPath, string id, int index)
    {
        // Repeated for callers of this internal method that skip the handler's check.
        if (index < 0) throw new ArgumentException("index must be >= 0 (0 = first in the queue)");
        // A false result covers several refusals, and they are not told apart here.
        if (!backlog.ReorderQueueUnanchored(projectPath, id, index))
            throw new ArgumentException(
                $"Could not move task '{id}' to index {index}: the task is not a movable queue row, the index would break a dependency edge, or it would jump ahead of running work.");
        return new { id, projectPath, index };
    }

    private async Task<object?> HandleTeamMoveTaskFirst(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var sentProject = GetString(p, "projectPath");
        // Optional explicit path: validate shape before any dispatch (parity with the
        // other pipe handlers).
        if (sentProject != null)
            sentProject = ValidateProjectPath(sentProject, "projectPath");
        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");
        var capturedExplicit = sentProject;
        return await ui.InvokeAsync(() => MoveTaskFirstCore(backlog, id, capturedExplicit));
    }

    /// <summary>
    /// Core sync logic for team.moveTaskFirst — exposed internal so tests can
    /// drive it without the UI dispatcher. Falls back to the task's own project
    /// path when none is passed.
    /// </summary>
    internal static object MoveTaskFirstCore(
        BacklogService backlog, string id, string? explicitPath)
    {
        var feature = backlog.GetFeatureById(id)
            ?? throw new ArgumentException($"Feature not found: {id}");
        // An explicit path wins even if it differs from the feature's own project.
        var projectPath = explicitPath ?? feature.ProjectPath;
        // Both null and empty paths are refused.
        if (string.IsNullOrEmpty(projectPath))
            throw new ArgumentException(
                $"Feature '{id}' has no project path; pass projectPath explicitly.");
        if (!backlog.ReorderQueueUnanchored(projectPath, id, 0))
            throw new ArgumentException(
                $"Could not move task '{id}' to the front of the queue: the task is not a movable queue row, or it would break a dependency edge / jump ahead of running work.");
        return new { id, projectPath, index = 0 };
    }

    private async Task<object?> HandleTeamAutoSortQueue(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("projectPath is required");
        projectPath = ValidateProjectPath(projectPath, nameof(projectPath));

        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Running the resort on the UI thread keeps it coherent with other backlog
        // mutations and reads.
        var capturedPath = projectPath;
        return await ui.InvokeAsync(() => AutoSortQueueCore(backlog, capturedPath));
    }

    /// <summary>
    /// Core sync logic for pipe.autoSortQueue — exposed internal so unit tests
    /// can drive the resort logic without spinning up the pipe pump.
    /// </summary>
    internal static object AutoSortQueueCore(BacklogService backlog, string projectPath)
    {
        // The resort runs first, so the rows and their blocked flags below are read in the new
        // order.
        var promoted = backlog.ResortQueueByDependencies(projectPath);
        var rows = QueueOrdering.GetQueueRows(backlog.GetFeatures(projectPath))
            .Select(f => new
            {
                id = f.Id,
                title = f.Title,
                queueOrder = f.QueueOrder,
                blocked = backlog.IsPromotionDependencyBlocked(f.Id)
            })
            .ToArray();
        return new
        {
            projectPath,
            promotedCount = promoted,
            rows
        };
    }

    private async Task<object?> HandleTeamDeleteTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // False is reported as not found, so a successful response always carries deleted = true.
        var deleted = await ui.InvokeAsync(() => backlog.RemoveFeature(id));
        if (!deleted)
            throw new ArgumentException($"Feature '{id}' not found");

        return new { deleted };
    }

    private async Task<object?> HandleTeamArchiveTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");

        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // The planner hooks are passed in so the core can be driven without a live planner.
        return await ui.InvokeAsync(() => ArchiveTaskCore(backlog, id, PlannerOwnsSession, StopPlannerSessions));
    }

    /// <summary>
    /// Core sync logic for pipe.archiveTask — exposed internal so tests can bypass
    /// the dispatcher. Routes everything through BacklogService.ArchiveFeature.
    /// </summary>
    internal static object ArchiveTaskCore(
        BacklogService backlog,
        string id,
        Func<string, bool> isPlanning,
        Action<string> stopPlanning)
    {
        // Queued and InProgress tasks are never archived here; a Planning task is
        // archived only when no planner session of ours owns it.
        var archived = backlog.ArchiveFeature(id, f =>
            !(f.Status is FeatureStatus.Queued or FeatureStatus.InProgress or FeatureStatus.Planning)
            || (f.Status == FeatureStatus.Planning && !isPlanning(f.Id)));
        if (!archived)
            throw new ArgumentException($"Feature '{id}' not found");

        // Reached only after a successful archive, because a refusal throws above.
        stopPlanning(id);
        return new { archived };
    }

    /// <summary>
    /// Combined status+priority mutation through BacklogService.ModifyFeature.
    /// Guards priority range 1-1000 and preserves the plan-gate validation.
    /// </summary>
    private async Task<object?> HandleTeamUpdateTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var statusStr = GetString(p, "status");
        int? newPriority = null;
        // A priority that is missing or not a 32-bit integer is treated as absent rather than
        // rejected.
        if (p.ValueKind == JsonValueKind.Object &&
            p.TryGetProperty("priority", out var priorityElem) &&
            priorityElem.TryGetInt32(out var pv))
        {
            newPriority = pv;
        }

        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        return await ui.InvokeAsync(() => UpdateTaskCore(backlog, id, statusStr, newPriority));
    }

    /// <summary>
    /// Core sync logic for team.updateTask — exposed internal so tests can bypass
    /// the dispatcher. Returns the envelope (id, status, priority, updatedAt).
    /// Guards priority range 1-1000 and validates status via Enum.TryParse.
    /// </summary>
    internal static object UpdateTaskCore(
        BacklogService backlog, string id, string? statusStr, int? newPriority)
    {
        if (newPriority.HasValue)
        {
            // Inclusive range: 1 and 1000 pass, 0 and 1001 fail. This is checked before the
            // feature is looked up.
            if (newPriority.Value < 1 || newPriority.Value > 1000)
                throw new ArgumentException("Priority must be between 1 and 1000");
        }

        // Rejects a call carrying neither field, including one whose only priority was
        // non-integer.
        if (statusStr == null && !newPriority.HasValue)
            throw new ArgumentException("At least one of 'status' or 'priority' must be provided");

        // Parse into a local and validate before it is used.
        FeatureStatus? newStatus = null;
        if (statusStr != null)
        {
            // Case-insensitive. Enum.TryParse also accepts numeric strings, including undefined
            // values, so the AllowedApiStatuses check is what limits the result.
            if (!Enum.TryParse<FeatureStatus>(statusStr, ignoreCase: true, out var parsed))
                throw new ArgumentException(
                    $"Invalid status: '{statusStr}'. Valid values: {string.Join(", ", Enum.GetNames<FeatureStatus>())}");

            if (!AllowedApiStatuses.Contains(parsed))
                throw new ArgumentException(
                    $"Status '{parsed}' cannot be set via API. Allowed: {string.Join(", ", AllowedApiStatuses)}");

            newStatus = parsed;
        }

        // Pause/unpause of an epic unit goes through QueueEpicChildren /
        // PauseEpicChildren instead of the status-only ModifyFeature path, so
        // the children follow the unit.
        var feature = backlog.GetFeatureById(id)
            ?? throw new ArgumentException($"Feature '{id}' not found");

        // The unit's epic is the feature itself for an epic and its parent otherwise. It is null
        // for a standalone task, which then takes the ModifyFeature path.
        var epicId = feature.IsEpic ? feature.Id : feature.ParentId;
        if (newStatus is { } ns && (ns == FeatureStatus.Queued || ns == FeatureStatus.Paused) && epicId != null)
        {
            // The epic path never enters the ModifyFeature closure, so the Planning/InProgress
            // guard on the feature itself is repeated here.
            if (feature.Status == FeatureStatus.Planning || feature.Status == FeatureStatus.InProgress)
            {
                throw new InvalidOperationException(
                    $"Cannot change status of task '{id}' while it is {feature.Status}. " +
                    $"Pause it first via team.pauseTask (or cancel it via team.cancelTask).");
            }

            // Pausing InProgress children belongs to team.pauseTask, which hard-pauses
            // the worker first.
            if (newStatus == FeatureStatus.Paused)
            {
                // Any single InProgress child blocks a status-only pause of the unit.
                if (backlog.GetChildren(epicId).Any(c => c.Status == FeatureStatus.InProgress))
                {
                    throw new InvalidOperationException(
                        $"Cannot pause epic unit '{epicId}' while a child is InProgress. Pause it via team.pauseTask (which HardPauses the worker) or cancel it via team.cancelTask.");
                }
            }

            // Priority is saved as its own mutation before the unit status change.
            if (newPriority.HasValue)
                backlog.ModifyFeature(id, f => f.Priority = newPriority.Value);

            if (newStatus == FeatureStatus.Queued)
                backlog.QueueEpicChildren(epicId);
            else
                backlog.PauseEpicChildren(epicId);

            // Re-read after the unit change. The echo is the requested feature's own row, which
            // may be a child rather than the epic.
            var epicAfter = backlog.GetFeatureById(id)!;
            return new
            {
                id = epicAfter.Id,
                status = epicAfter.Status.ToString(),
                priority = epicAfter.Priority,
                updatedAt = epicAfter.UpdatedAt
            };
        }

        // Every guard runs before any assignment, so a rejected call changes neither status nor
        // priority. The order is Planning/InProgress, then the approval gate, then the empty-plan
        // check.
        if (!backlog.ModifyFeature(id, f =>
            {
                // The dispatcher owns Planning and InProgress tasks; their status is not
                // changed through the API.
                if (newStatus.HasValue && (f.Status == FeatureStatus.Planning || f.Status == FeatureStatus.InProgress))
                {
                    throw new InvalidOperationException(
                        $"Cannot change status of task '{id}' while it is {f.Status}. " +
                        $"Pause it first via team.pauseTask (or cancel it via team.cancelTask).");
                }
                // Approval is accepted only from PlanReady.
                if (newStatus == FeatureStatus.PlanApproved && f.Status != FeatureStatus.PlanReady)
                    throw new InvalidOperationException(
                        $"Can only approve plan when status is PlanReady, current status is {f.Status}");
                // A task with an empty plan would reach the worker with zero phases.
                if (newStatus == FeatureStatus.Queued
                    && PlanningPolicy.RejectsQueueWithoutPlan(f))
                {
                    throw new ArgumentException(
                        $"Cannot queue task '{id}': it has an empty plan (0 phases). Re-plan the task before queueing it.");
                }

                // Status and priority land in one ModifyFeature closure.
                if (newStatus is { } ns3) f.Status = ns3;
                if (newPriority is { } pr) f.Priority = pr;
            }))
        {
            throw new ArgumentException($"Feature '{id}' not found");
        }

        // Echo the post-save state.
        var after = backlog.GetFeatureById(id)!;
        // Epic children are materialized only after the approval has been saved. The feature is
        // then re-read so the echo reflects that step.
        if (newStatus == FeatureStatus.PlanApproved && after.IsEpic)
        {
            backlog.MaterializeEpicChildren(id);
            after = backlog.GetFeatureById(id)!;
        }
        return new
        {
            id = after.Id,
            status = after.Status.ToString(),
            priority = after.Priority,
            updatedAt = after.UpdatedAt
        };
    }

    /// <summary>
    /// Cancels a task via the JSON-RPC API, preferring the first registered
    /// orchestrator, and reports whether the cancel succeeded.
    /// </summary>
    private async Task<object?> HandleTeamCancelTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // The first registered orchestrator is captured before the UI hop and may be null.
        var dispatcher = SnapshotOrchestrators().FirstOrDefault();
        var cancelled = await ui.InvokeAsync(() => CancelTaskCore(backlog, id, dispatcher));
        return new { cancelled };
    }

    /// <summary>
    /// Pauses a task unit. When the unit has an InProgress worker and the project
    /// orchestrator is Running, the project is hard-paused first and resumed after
    /// the backlog mutation unless the project was already paused by the user.
    /// An epic unit pauses the epic and all its children; a standalone Queued or
    /// InProgress task becomes Paused with its active phase reset to Pending.
    /// Returns whether the project was hard-paused and resumed, and whether it
    /// stayed paused because the user had paused it.
    /// </summary>
    internal static (bool HardPaused, bool StayedPaused) PauseFeatureUnit(
        BacklogService backlog, TeamOrchestratorService? dispatcher,
        BacklogFeature feature, string? epicId, bool unitInProgress, string sourceTag)
    {
        var live = dispatcher?.GetProjectState(feature.ProjectPath) == OrchestratorState.Running;
        // Non-short-circuit AND of two bools already computed. A hard pause happens only when the
        // unit has InProgress work and the project orchestrator is Running. With no dispatcher,
        // live is false, so hardPaused true implies a dispatcher.
        var hardPaused = unitInProgress & live;
        if (hardPaused)
            dispatcher!.HardPauseProject(feature.ProjectPath, sourceTag);

        var resumed = false;
        var stayedPaused = false;
        try
        {
            // Pause the whole unit (epic + all children).
            if (epicId != null)
            {
                backlog.PauseEpicChildren(epicId);
            }
            else
            {
                backlog.ModifyFeature(feature.Id, f =>
                {
                    // Preserve terminal statuses — user-pause applies only to
                    // Queued/InProgress.
                    if (f.Status != FeatureStatus.Queued &&
                        f.Status != FeatureStatus.InProgress)
                        return;
                    f.Status = FeatureStatus.Paused;
                    f.PausedByUser = true;
                    // Only the first phase that is InProgress or InReview is reset. Later phases
                    // keep their status.
                    var pausedPhase = f.Phases.FirstOrDefault(ph =>
                        ph.Status == PhaseStatus.InProgress ||
                        ph.Status == PhaseStatus.InReview);
                    if (pausedPhase != null)
                    {
                        // A phase caught in review is flagged SkipDevelopment before it goes back
                        // to Pending. An InProgress phase is only reset.
                        if (pausedPhase.Status == PhaseStatus.InReview)
                            pausedPhase.SkipDevelopment = true;
                        pausedPhase.Status = PhaseStatus.Pending;
                    }
                });
            }
        }
        finally
        {
            // The resume sits in finally, so it runs even when the backlog mutation throws. That
            // exception still propagates after the project is restarted.
            if (hardPaused)
            {
                // Only resume the stopped project when the user has not paused it.
                if (dispatcher?.IsUserPaused != true)
                {
                    try
                    {
                        dispatcher!.StartOrResumeProject(feature.ProjectPath);
                        resumed = true;
                    }
                    catch (Exception ex)
                    {
                        CoreDiagnostics.Log(
                            "TEAM_PAUSE_RESUME_FAILED",
                            $"pipe pause of {feature.Id}: StartOrResumeProject({feature.ProjectPath}) threw " +
                            $"({ex.GetType().Name}: {ex.Message}); the project may stay hard-paused.");
                    }
                }
                else
                {
                    stayedPaused = true;
                }
            }
        }
        // resumed is set only inside the hardPaused branch. HardPaused therefore reports true only
        // when the project was both stopped and restarted. If the resume threw, or the user had
        // paused the project, it reports false.
        return (hardPaused & resumed, stayedPaused);
    }

    private async Task<object?> HandleTeamPauseTask(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var ui = _uiDispatcher;
        if (ui == null || !ui.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Captured before the UI hop and may be null. With no orchestrator, the pause never
        // hard-pauses the project.
        var dispatcher = SnapshotOrchestrators().FirstOrDefault();
        return await ui.InvokeAsync(() =>
        {
            var feature = backlog.GetFeatureById(id)
                ?? throw new ArgumentException($"Feature '{id}' not found");
            // Planning gets its own message pointing to cancel, ahead of the general status check.
            if (feature.Status == FeatureStatus.Planning)
            {
                throw new InvalidOperationException(
                    $"Cannot pause task '{id}': it is Planning (the planner is running, not a worker — nothing to pause). Cancel it via team.cancelTask instead.");
            }
            // Only InProgress and Queued pass. All other statuses are refused before anything
            // changes.
            if (feature.Status != FeatureStatus.InProgress && feature.Status != FeatureStatus.Queued)
            {
                throw new InvalidOperationException(
                    $"Cannot pause task '{id}': it is {feature.Status}. Only InProgress or Queued tasks can be paused.");
            }

            // The unit's epic is the feature itself for an epic, else its parent.
            var epicId = feature.IsEpic ? feature.Id : feature.ParentId;
            // Unit-wide child scan.
            var unitInProgress = epicId != null
                ? backlog.GetChildren(epicId).Any(c => c.Status == FeatureStatus.InProgress)
                : feature.Status == FeatureStatus.InProgress;
            // For an epic unit, unitInProgress looks only at children, not at the epic's own
            // status.
            var (hardPaused, stayedPaused) = PauseFeatureUnit(
                backlog, dispatcher, feature, epicId, unitInProgress, "pipe:HandleTeamPauseTask");
            var after = backlog.GetFeatureById(id)!;
            return new
            {
                id,
                epicId = epicId != null && !string.Equals(epicId, id, StringComparison.Ordinal) ? epicId : null,
                status = after.Status.ToString(),
                hardPaused,
                projectStayedPaused = stayedPaused,
            };
        });
    }

    /// <summary>
    /// Returns null when the project has no queue rows.
    /// </summary>
    private static string? QueueHeadId(BacklogService backlog, string projectPath) =>
        QueueOrdering.GetQueueRows(backlog.GetFeatures(projectPath))
            .FirstOrDefault()?.Id;
}
