/*
 * Exposes backlog and orchestrator operations as mesh `team.*` commands and pushes
 * `team.statusChanged` and `task.updated` events to the event hub. Register wires each command
 * name to a handler. Each handler reads its JSON params through OptionalString or OptionalInt,
 * checks them, calls the backlog, planner or orchestrator, and reports bad input as a
 * MeshErrorException. Backlog changes and orchestrator state changes all go through
 * ScheduleStatusPoke, which merges a burst of them into one status event sent after 150 ms by a
 * one-shot timer. Phase completions are pushed at once. Dispose detaches every subscription and
 * stops the timer.
 */
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Mesh-side handlers for <c>team.*</c> commands and Desktop-only event pushes (<c>team.statusChanged</c>, <c>task.updated</c>).
/// </summary>
public sealed class MeshTeamService : IDisposable
{
    /// <summary>
    /// The first trigger arms the timer and sets the pending flag. Later triggers inside this
    /// window find the flag already set and add nothing, so ten backlog changes within 150 ms
    /// produce one status push.
    /// </summary>
    public static readonly TimeSpan StatusCoalesceWindow = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Counted in string characters, not bytes, so the limit is 102,400 chars. It is enforced here
    /// and also handed to TeamQuestionResolver.
    /// </summary>
    private const int MaxAnswerLength = 100 * 1024; // 100 KB

    private readonly MachineIdentity _identity;
    private readonly MeshEventHub _hub;
    private readonly BacklogService _backlog;
    /// <summary>
    /// Orchestrator and planner are optional. Handlers that need one throw INVALID_PARAMS when it
    /// is null, and status queries report "NotAvailable".
    /// </summary>
    private readonly TeamOrchestratorService? _orchestrator;
    private readonly PlannerService? _planner;
    /// <summary>
    /// Used only to stamp Ts on pushed events. It defaults to UTC now and can be replaced to get
    /// fixed timestamps.
    /// </summary>
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// Created disarmed, with infinite due time and period. ScheduleStatusPoke arms it for a single
    /// shot, and FireStatusPoke then runs on a thread-pool thread.
    /// </summary>
    private readonly System.Threading.Timer _statusPokeTimer;
    /// <summary>
    /// Read and written only through Interlocked.Exchange, so concurrent triggers from different
    /// threads arm the timer once per window.
    /// </summary>
    private int _statusPokePending; // 0 = idle, 1 = a poke is pending
    /// <summary>
    /// Volatile because event handlers and the timer callback read it on other threads after
    /// Dispose sets it.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Delegates are kept in fields so Dispose can remove the exact instances it added. Removing a
    /// freshly built lambda would match nothing.
    /// </summary>
    private readonly Action _backlogChangedHandler;
    private readonly Action<string, string, PhaseStatus>? _phaseCompletedHandler;
    private readonly Action<OrchestratorState>? _orchestratorStateHandler;

    public MeshTeamService(
        MachineIdentity identity,
        MeshEventHub hub,
        BacklogService backlog,
        TeamOrchestratorService? orchestrator = null,
        PlannerService? planner = null,
        Func<DateTime>? clock = null)
    {
        _identity = identity;
        _hub = hub;
        _backlog = backlog;
        _orchestrator = orchestrator;
        _planner = planner;
        _clock = clock ?? (() => DateTime.UtcNow);

        _statusPokeTimer = new System.Threading.Timer(FireStatusPoke, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        // Both in-process and external backlog changes lead to the same coalesced status push.
        _backlogChangedHandler = () => ScheduleStatusPoke();
        _backlog.OnChanged += _backlogChangedHandler;
        _backlog.OnExternalChange += _backlogChangedHandler;

        // Without an orchestrator the two handler fields stay null, and Dispose checks for that.
        if (_orchestrator != null)
        {
            _phaseCompletedHandler = HandlePhaseCompleted;
            _orchestrator.OnPhaseCompleted += _phaseCompletedHandler;
            // The new state argument is ignored. FireStatusPoke re-reads State when it fires, so
            // the push carries the latest state rather than the one that triggered it.
            _orchestratorStateHandler = _ => ScheduleStatusPoke();
            _orchestrator.OnStateChanged += _orchestratorStateHandler;
        }
    }

    public void Register(MeshRouter router)
    {
        // Every handler is synchronous and returns an already completed task.
        router.Register("team.addTask", HandleAddTask);
        router.Register("team.listTasks", HandleListTasks);
        router.Register("team.getTask", HandleGetTask);
        router.Register("team.status", HandleStatus);
        router.Register("team.pauseResume", HandleTeamPauseResume);
        router.Register("team.approvePlan", HandleTeamApprovePlan);
        router.Register("team.cancelTask", HandleTeamCancelTask);
        router.Register("team.deleteTask", HandleTeamDeleteTask);
        router.Register("team.answerQuestion", HandleTeamAnswerQuestion);
        router.Register("team.retryTask", HandleTeamRetryTask);
    }

    // ------------------------------------------------------------------
    // Handlers (read-only ones run inline)
    // ------------------------------------------------------------------

    private Task<object?> HandleAddTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        // OptionalString yields null for a missing or non-string value, so a numeric rawIdea fails
        // the non-empty check like an absent one.
        var rawIdea = OptionalString(command.Params, "rawIdea");
        if (string.IsNullOrWhiteSpace(rawIdea))
            throw new MeshErrorException("INVALID_PARAMS", "team.addTask requires a non-empty 'rawIdea'.");
        if (rawIdea.Length > 10_000)
            throw new MeshErrorException("INVALID_PARAMS", "'rawIdea' exceeds maximum length of 10,000 characters.");

        var projectPath = OptionalString(command.Params, "projectPath")
            ?? throw new MeshErrorException("INVALID_PARAMS", "team.addTask requires 'projectPath'.");
        // The path must be absolute and must exist when the request arrives. A relative path such
        // as "src" is rejected even if it resolves from the working directory.
        if (!Path.IsPathRooted(projectPath) || !Directory.Exists(projectPath))
            throw new MeshErrorException("INVALID_PARAMS", "projectPath must be an absolute path to an existing directory: " + projectPath);

        // A missing priority defaults to 100. A non-integer or out-of-Int32 number, such as 1.5 or
        // 3000000000, makes OptionalInt return null and so also defaults to 100 instead of failing
        // the range check.
        var priority = OptionalInt(command.Params, "priority") ?? 100;
        if (priority < 1 || priority > 1000)
            throw new MeshErrorException("INVALID_PARAMS", "Priority must be between 1 and 1000.");

        var chatId = OptionalString(command.Params, "createdByChatId");
        if (chatId != null)
        {
            if (!Guid.TryParse(chatId, out var parsedChatId))
                throw new MeshErrorException("INVALID_PARAMS", "createdByChatId must be a valid GUID.");
            // Stores the GUID in lowercase hyphenated "D" form. An uppercase or braced input is
            // normalized, so the same chat is always recorded identically.
            chatId = parsedChatId.ToString("D");
        }

        var feature = _backlog.AddFeature(projectPath, rawIdea, chatId, priority);

        // The mesh has no auto-start coordination; the orchestrator is reported as unavailable.
        var (autoStarted, autoStartReason) = PipeApiServer.DecideAutoStart("NotAvailable", false, false, false, enableAutoStart: true);

        // The reply always reports orchestratorStatus "NotAvailable", even when an orchestrator
        // was supplied.
        return Task.FromResult<object?>(new
        {
            id = feature.Id,
            status = feature.Status.ToString(),
            autoStarted,
            orchestratorStatus = "NotAvailable",
            autoStartReason,
            error = false
        });
    }

    private Task<object?> HandleListTasks(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Both filters are optional. A null projectPath is passed straight to GetFeatures.
        var projectPath = OptionalString(command.Params, "projectPath");
        var statusFilter = OptionalString(command.Params, "status");

        FeatureStatus? parsedStatus = null;
        if (statusFilter != null)
        {
            // Parsing ignores case, so "queued" matches Queued. Enum.TryParse also accepts numeric
            // text such as "2".
            if (!Enum.TryParse<FeatureStatus>(statusFilter, ignoreCase: true, out var v))
                throw new MeshErrorException("INVALID_PARAMS", "Invalid status filter: '" + statusFilter + "'. Valid values: " + string.Join(", ", Enum.GetNames<FeatureStatus>()));
            parsedStatus = v;
        }

        var features = _backlog.GetFeatures(projectPath);
        if (parsedStatus.HasValue)
        {
            // Copies the value into a non-nullable local so the Where lambda compares against a
            // plain enum.
            var status = parsedStatus.GetValueOrDefault();
            features = features.Where(f => f.Status == status).ToList();
        }

        // A summary per task. team.getTask returns the full record, including phases and error
        // details.
        return Task.FromResult<object?>(new
        {
            tasks = features.Select(f => new
            {
                id = f.Id,
                title = f.Title,
                rawIdea = f.RawIdea,
                status = f.Status.ToString(),
                priority = f.Priority,
                createdAt = f.CreatedAt
            }).ToList()
        });
    }

    private Task<object?> HandleGetTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "team.getTask requires 'id'.");

        // An unknown id is reported as INVALID_PARAMS, not as a separate not-found code.
        var feature = _backlog.GetFeatureById(id)
            ?? throw new MeshErrorException("INVALID_PARAMS", "Task not found: " + id);

        return Task.FromResult<object?>(new
        {
            id = feature.Id,
            title = feature.Title,
            rawIdea = feature.RawIdea,
            userContext = feature.UserContext,
            status = feature.Status.ToString(),
            priority = feature.Priority,
            createdAt = feature.CreatedAt,
            updatedAt = feature.UpdatedAt,
            needsUserInput = feature.NeedsUserInput,
            plannerQuestion = feature.PlannerQuestion,
            awaitingReason = feature.AwaitingReason?.ToString(),
            phases = feature.Phases.Select(ph => new
            {
                id = ph.Id,
                title = ph.Title,
                status = ph.Status.ToString(),
                summary = ph.Summary,
                changedFiles = ph.ChangedFiles,
                reviewRoundsCompleted = ph.ReviewRoundsCompleted
            }).ToList(),
            rejectionReason = feature.RejectionReason,
            planReviewVerdict = feature.PlanReviewVerdict,
            planReviewComments = feature.PlanReviewComments,
            planReviewSuggestions = feature.PlanReviewSuggestions,
            errorSummary = feature.ErrorSummary,
            errorDetails = feature.ErrorDetails,
            sessionHistoryPaths = feature.SessionHistoryPaths,
        });
    }

    private Task<object?> HandleStatus(MeshCommandFrame command, MeshConnectionContext _)
    {
        // With no orchestrator, the reply is "NotAvailable", false and false.
        return Task.FromResult<object?>(new
        {
            state = _orchestrator?.State.ToString() ?? "NotAvailable",
            isRunning = _orchestrator?.IsRunning ?? false,
            isPaused = _orchestrator?.IsPaused ?? false
        });
    }

    private Task<object?> HandleTeamPauseResume(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (_orchestrator == null)
            throw new MeshErrorException("INVALID_PARAMS", "Orchestrator not available");

        var action = OptionalString(command.Params, "action");
        // Actions match exactly and are case-sensitive. A missing action reaches the default
        // branch and is reported as "Unknown action: " with nothing after it.
        switch (action)
        {
            case "start":
                _orchestrator.Start();
                break;
            case "pause":
                _orchestrator.SoftPause();
                break;
            case "resume":
                _orchestrator.Resume();
                break;
            case "stop":
                _orchestrator.Stop();
                break;
            default:
                throw new MeshErrorException("INVALID_PARAMS", "Unknown action: " + action);
        }
        return Task.FromResult<object?>(new { ok = true });
    }

    private Task<object?> HandleTeamApprovePlan(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (_orchestrator == null)
            throw new MeshErrorException("INVALID_PARAMS", "Orchestrator not available");

        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        var feature = _backlog.GetFeatureById(featureId);
        if (feature == null)
            throw new MeshErrorException("INVALID_PARAMS", "Feature not found");

        // Only a plan in PlanReady can be approved. Any other status, including one already
        // PlanApproved, is rejected.
        if (feature.Status != FeatureStatus.PlanReady)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot approve: feature is in {feature.Status} status");

        // The status is set before the orchestrator is notified, so the feature is already
        // PlanApproved when NotifyNewWork runs for its project.
        _backlog.ModifyFeature(featureId, f => f.Status = FeatureStatus.PlanApproved);
        _planner?.StopDiscussion(featureId);
        _orchestrator.NotifyNewWork(feature.ProjectPath);
        return Task.FromResult<object?>(new { ok = true });
    }

    private Task<object?> HandleTeamCancelTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        var feature = _backlog.GetFeatureById(featureId);
        if (feature == null)
            throw new MeshErrorException("INVALID_PARAMS", "Feature not found");

        // Cancel is allowed in six active states: Planning, AwaitingUser, PlanReady, PlanApproved,
        // Queued and InProgress. Others, such as PlanningFailed or Cancelled, are refused with
        // their status in the message.
        if (!(feature.Status == FeatureStatus.Planning || feature.Status == FeatureStatus.AwaitingUser ||
              feature.Status == FeatureStatus.PlanReady || feature.Status == FeatureStatus.PlanApproved ||
              feature.Status == FeatureStatus.Queued || feature.Status == FeatureStatus.InProgress))
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot cancel: feature is in {feature.Status} status");

        // With no planner these stop calls are skipped and only the status changes.
        _planner?.StopPlanning(featureId);
        _planner?.StopDiscussion(featureId);
        _backlog.MarkFeatureStatus(featureId, FeatureStatus.Cancelled);
        return Task.FromResult<object?>(new { ok = true });
    }

    private Task<object?> HandleTeamDeleteTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        try
        {
            // DeleteFeature receives the allowed-status rule as a predicate, and a false return is
            // reported as "Feature not found". A Planning feature counts only while the planner
            // reports it actively planning; with no planner, `?.` gives null, which is not true,
            // so it is excluded.
            if (!_backlog.DeleteFeature(featureId, f =>
                f.Status == FeatureStatus.AwaitingUser ||
                f.Status == FeatureStatus.PlanReady ||
                f.Status == FeatureStatus.PlanApproved ||
                f.Status == FeatureStatus.Queued ||
                f.Status == FeatureStatus.InProgress ||
                (f.Status == FeatureStatus.Planning && _planner?.IsPlanning(f.Id) == true)))
                throw new MeshErrorException("INVALID_PARAMS", "Feature not found");
            // Planner work is stopped only after a successful delete.
            _planner?.StopPlanning(featureId);
            _planner?.StopDiscussion(featureId);
            return Task.FromResult<object?>(new { ok = true });
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the backlog becomes INVALID_PARAMS carrying its
            // message.
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
    }

    private Task<object?> HandleTeamAnswerQuestion(MeshCommandFrame command, MeshConnectionContext _)
    {
        // This handler needs the planner. The orchestrator may be null.
        if (_planner == null)
            throw new MeshErrorException("INVALID_PARAMS", "Team services not available");

        var featureId = OptionalString(command.Params, "featureId");
        var answer = OptionalString(command.Params, "answer");

        // An empty string is rejected just like a missing one.
        if (string.IsNullOrEmpty(featureId) || string.IsNullOrEmpty(answer))
            throw new MeshErrorException("INVALID_PARAMS", "featureId and answer required");

        if (answer.Length > MaxAnswerLength)
            throw new MeshErrorException("INVALID_PARAMS", $"Answer too large ({answer.Length} chars, max {MaxAnswerLength})");

        // The orchestrator may be null here; it is passed through as-is.
        var result = TeamQuestionResolver.ApplyAnswer(_backlog, _planner, _orchestrator, featureId, answer, MaxAnswerLength);
        // PlanningRestartFailed maps to INTERNAL with the resolver's message as detail. Every
        // other failure maps to INVALID_PARAMS, falling back to "Answer rejected" when there is no
        // message.
        if (result.Ok)
            return Task.FromResult<object?>(new { ok = true });
        if (result.Error == AnswerQuestionError.PlanningRestartFailed)
            throw new MeshErrorException("INTERNAL", "Planning restart failed", detail: result.ErrorMessage);
        throw new MeshErrorException("INVALID_PARAMS", result.ErrorMessage ?? "Answer rejected");
    }

    private Task<object?> HandleTeamRetryTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (_planner == null)
            throw new MeshErrorException("INVALID_PARAMS", "Team services not available");

        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        var feature = _backlog.GetFeatureById(featureId);
        if (feature == null)
            throw new MeshErrorException("INVALID_PARAMS", "Feature not found");

        // Retry applies only to PlanningFailed, so a feature cannot be sent back into planning
        // from another state.
        if (feature.Status != FeatureStatus.PlanningFailed)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot retry: feature is in {feature.Status} status (only PlanningFailed allowed)");

        // Resets the feature to Planning and clears both error fields and the planner session id,
        // so the retry carries none of the failed attempt's values.
        _backlog.ModifyFeature(featureId, f =>
        {
            f.Status = FeatureStatus.Planning;
            f.ErrorSummary = null;
            f.ErrorDetails = null;
            f.PlannerSessionId = null;
        });
        // Re-reads the feature so StartPlanning gets the reset record. If it has vanished in the
        // meantime, planning is skipped but the reply is still ok.
        feature = _backlog.GetFeatureById(featureId);
        if (feature != null)
            _planner.StartPlanning(feature);

        return Task.FromResult<object?>(new { ok = true });
    }

    // ------------------------------------------------------------------
    // Desktop-only event pushes
    // ------------------------------------------------------------------

    private void HandlePhaseCompleted(string featureId, string phaseId, PhaseStatus status)
    {
        // Phase completions are pushed straight away and are not coalesced.
        EmitPoke("task.updated", new { taskId = featureId, phaseId, phaseStatus = status.ToString() });
    }

    private void ScheduleStatusPoke()
    {
        if (_disposed) return;
        // Exchange returns the old flag, so only the 0-to-1 transition arms the timer. An
        // ObjectDisposedException from a Dispose racing in after the `_disposed` check is
        // swallowed.
        if (Interlocked.Exchange(ref _statusPokePending, 1) == 0)
        {
            try { _statusPokeTimer.Change(StatusCoalesceWindow, System.Threading.Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
        }
    }

    private void FireStatusPoke(object? _)
    {
        // The flag is cleared before the state is read and sent, so a trigger arriving during the
        // emit arms a new push instead of being lost.
        Interlocked.Exchange(ref _statusPokePending, 0);
        if (_disposed) return;
        var orchestratorStatus = _orchestrator?.State.ToString() ?? "NotAvailable";
        EmitPoke("team.statusChanged", new { orchestratorStatus });
    }

    private void EmitPoke(string method, object payload)
    {
        // Each push gets a fresh 32-hex-digit id, Seq 0, no correlation or session, and a
        // round-trip "O" timestamp from the clock.
        var frame = new MeshEventFrame
        {
            EventId = Guid.NewGuid().ToString("N"),
            Corr = null,
            Seq = 0,
            SessionId = null,
            Ts = _clock().ToString("O"),
            From = _identity.MachineId,
            Method = method,
            Payload = payload
        };
        _hub.Publish(frame);
    }

    // ------------------------------------------------------------------

    private static string? OptionalString(JsonElement? @params, string name)
    {
        // Null params, or params that are not a JSON object, yield null for every name.
        if (@params is not { } element || element.ValueKind != JsonValueKind.Object) return null;
        return element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    private static int? OptionalInt(JsonElement? @params, string name)
    {
        if (@params is not { } element || element.ValueKind != JsonValueKind.Object) return null;
        // A number is accepted only if it fits Int32. Otherwise null is returned.
        return element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : null;
    }

    public void Dispose()
    {
        // Repeated calls return here, so unsubscribing and timer disposal happen once.
        if (_disposed) return;
        _disposed = true;
        _backlog.OnChanged -= _backlogChangedHandler;
        _backlog.OnExternalChange -= _backlogChangedHandler;
        if (_orchestrator != null)
        {
            if (_phaseCompletedHandler != null) _orchestrator.OnPhaseCompleted -= _phaseCompletedHandler;
            if (_orchestratorStateHandler != null) _orchestrator.OnStateChanged -= _orchestratorStateHandler;
        }
        // The timer is disposed last, after the event sources are detached, so no new triggers
        // arrive while it shuts down.
        _statusPokeTimer.Dispose();
    }
}
