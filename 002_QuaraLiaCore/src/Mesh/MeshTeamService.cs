/*
 * Exposes the team pipeline over the mesh. Register binds each method name to a handler. Each
 * handler reads its JSON params through the Optional* helpers and validates them. It then either
 * acts on the backlog, orchestrator and planner directly, or calls a PipeApiServer static. The
 * handler returns an anonymous object, or throws MeshErrorException with an error code.
 * Separately, backlog and orchestrator-state events arm a one-shot timer, which publishes a single
 * coalesced team.statusChanged event through the hub. Phase completions publish task.updated at
 * once. Dispose unsubscribes every handler and stops the timer; late callbacks check _disposed and
 * emit nothing.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Everything the Core-hosted Team pipeline exposes over the mesh. Two halves in one service:
/// - commands that read/mutate the BACKLOG DIRECTLY and call the orchestrator's control surface;
/// - commands that DELEGATE to the pipe layer's shared "Core" methods
///   (<see cref="PipeApiServer"/>'s internal statics), so the named-pipe and mesh surfaces share
///   one body.
/// Backlog and orchestrator changes are coalesced into a single <c>team.statusChanged</c> poke.
/// </summary>
public sealed class MeshTeamService : IDisposable
{
    /// <summary>Window over which bursted backlog/orchestrator-state notifications collapse into ONE
    /// <c>team.statusChanged</c> poke: mesh clients poll <c>team.*</c> once on a poke, so a component
    /// that flips the backlog in a tight loop must not generate one notification per mutation.</summary>
    public static readonly TimeSpan StatusCoalesceWindow = TimeSpan.FromMilliseconds(150);

    /// <summary>~100 KB bound on an answer: a planner question is short prose, so a larger answer is
    /// rejected rather than accepted, trimmed and forwarded.</summary>
    private const int MaxAnswerLength = 102400;

    /// <summary>
    /// Only its MachineId is used, as the From of every published event.
    /// </summary>
    private readonly MachineIdentity _identity;
    /// <summary>
    /// Destination of every event this service emits; nothing is read back from it.
    /// </summary>
    private readonly MeshEventHub _hub;
    private readonly BacklogService _backlog;
    /// <summary>
    /// Null when the pipeline is not hosted on this node. Handlers that go through
    /// RequireOrchestrator then fail with METHOD_UNAVAILABLE. The team.* control handlers fail with
    /// INVALID_PARAMS instead, and read handlers report "NotAvailable".
    /// </summary>
    private readonly TeamOrchestratorService? _orchestrator;
    /// <summary>
    /// Optional. Null-conditional calls simply skip the stop calls when it is absent, while
    /// answerQuestion and retryTask refuse outright.
    /// </summary>
    private readonly PlannerService? _planner;
    /// <summary>
    /// Supplies both the Ts of emitted events and the "now" passed to a sidecar restore.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Invoked on every restore rather than read once, so a change in the provider's value is
    /// picked up without rebuilding the service.
    /// </summary>
    private readonly Func<int> _archiveRetentionDays;

    /// <summary>
    /// Created disarmed (infinite due time and period) and only ever armed for a single shot by
    /// ScheduleStatusPoke.
    /// </summary>
    private readonly Timer _statusPokeTimer;
    private int _statusPokePending;   // 0 = idle, 1 = an emit is already armed
    /// <summary>
    /// Volatile so the timer callback and event handlers on other threads see Dispose's write
    /// without a lock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Handlers are kept in fields so Dispose removes exactly the delegate instances that were
    /// added; the state handler is a lambda and could not be rebuilt as an equal delegate later.
    /// </summary>
    private readonly Action _backlogChangedHandler;
    /// <summary>
    /// Assigned only when an orchestrator is present, so it stays null otherwise; Dispose checks
    /// for that before unsubscribing.
    /// </summary>
    private readonly Action<string, string, PhaseStatus> _phaseCompletedHandler;
    private readonly Action<OrchestratorState> _orchestratorStateHandler;

    public MeshTeamService(
        MachineIdentity identity,
        MeshEventHub hub,
        BacklogService backlog,
        TeamOrchestratorService? orchestrator = null,
        PlannerService? planner = null,
        Func<DateTime>? clock = null,
        Func<int>? archiveRetentionDaysProvider = null)
    {
        _identity = identity;
        _hub = hub;
        _backlog = backlog;
        _orchestrator = orchestrator;
        _planner = planner;
        // Without an injected clock, UTC now is used; EmitPoke formats it with the round-trip "O"
        // pattern.
        _clock = clock ?? (() => DateTime.UtcNow);
        // The owner of this service injects the actual retention window; without one, the default
        // of a fresh AppSettings is used.
        _archiveRetentionDays = archiveRetentionDaysProvider ?? (() => new AppSettings().ArchiveRetentionDays);

        // One-shot timer: nothing fires until ScheduleStatusPoke calls Change, and each Change
        // arms exactly one callback.
        _statusPokeTimer = new Timer(FireStatusPoke, state: null,
            dueTime: Timeout.Infinite, period: Timeout.Infinite);
        // The same delegate serves both backlog events, so a local change and an external change
        // inside one window still produce one poke.
        _backlogChangedHandler = ScheduleStatusPoke;

        // Backlog changes (in this process and from another process writing the backlog) funnel into
        // one coalesced team.statusChanged poke.
        _backlog.OnChanged += _backlogChangedHandler;
        _backlog.OnExternalChange += _backlogChangedHandler;

        if (_orchestrator != null)
        {
            // Phase completions bypass the coalescing timer and are published immediately as
            // task.updated, one event per completed phase.
            _phaseCompletedHandler = HandlePhaseCompleted;
            _orchestrator.OnPhaseCompleted += _phaseCompletedHandler;

            // The new state value is discarded; FireStatusPoke reads the orchestrator's state when
            // the timer fires, so the poke carries the latest state rather than the first one seen
            // in the window.
            _orchestratorStateHandler = _ => ScheduleStatusPoke();
            _orchestrator.OnStateChanged += _orchestratorStateHandler;
        }
    }

    /// <summary>
    /// Every handler completes synchronously. They return Task.FromResult or throw before any task
    /// exists, so validation errors surface as exceptions from the call itself rather than as
    /// faulted tasks.
    /// </summary>
    public void Register(MeshRouter router)
    {
        router.Register("team.addTask", HandleAddTask);
        router.Register("team.listTasks", HandleListTasks);
        router.Register("team.getTask", HandleGetTask);
        router.Register("team.status", HandleStatus);
        router.Register("team.getState", HandleGetState);

        // Team control handlers.
        router.Register("team.pauseResume", HandleTeamPauseResume);
        router.Register("team.pauseTask", HandleTeamPauseTask);
        router.Register("team.switchTo", HandleTeamSwitchTo);
        router.Register("team.approvePlan", HandleTeamApprovePlan);
        router.Register("team.cancelTask", HandleTeamCancelTask);
        router.Register("team.deleteTask", HandleTeamDeleteTask);
        router.Register("team.answerQuestion", HandleTeamAnswerQuestion);
        router.Register("team.retryTask", HandleTeamRetryTask);
        router.Register("team.promoteProposal", HandleTeamPromoteProposal);

        // Backlog writes.
        router.Register("team.addBacklogTask", HandleAddBacklogTask);
        router.Register("team.updateTask", HandleTeamUpdateTask);
        router.Register("team.archiveTask", HandleTeamArchiveTask);

        // Dependency edges + queue ordering.
        router.Register("team.setDependencies", HandleTeamSetDependencies);
        router.Register("team.autoSortQueue", HandleTeamAutoSortQueue);
        router.Register("team.reorderQueue", HandleTeamReorderQueue);
        router.Register("team.moveTaskFirst", HandleTeamMoveTaskFirst);

        // Reads.
        router.Register("team.progress", HandleTeamProgress);
        router.Register("team.getNeedingInput", HandleTeamGetNeedingInput);
        router.Register("team.getArchived", HandleTeamGetArchived);
        router.Register("team.dumpTranscript", HandleTeamDumpTranscript);

        // Pruned evidence sidecar recovery.
        router.Register("backlog.listPrunedSidecars", HandleListPrunedSidecars);
        router.Register("backlog.restorePrunedSidecar", HandleRestorePrunedSidecar);

        // Orchestrator control.
        router.Register("orchestrator.start", HandleOrchestratorStart);
        router.Register("orchestrator.stop", HandleOrchestratorStop);
        router.Register("orchestrator.status", HandleOrchestratorStatus);
        router.Register("orchestrator.resume", HandleOrchestratorResume);
        router.Register("orchestrator.softPause", HandleOrchestratorSoftPause);
        router.Register("orchestrator.hardPause", HandleOrchestratorHardPause);
        router.Register("orchestrator.forceResume", HandleOrchestratorForceResume);
        router.Register("orchestrator.extendReview", HandleOrchestratorExtendReview);
        router.Register("orchestrator.getActiveSession", HandleOrchestratorGetActiveSession);
        router.Register("orchestrator.listWorkers", HandleOrchestratorListWorkers);
        router.Register("orchestrator.projectStatus", HandleOrchestratorProjectStatus);
        router.Register("orchestrator.pauseProject", HandleOrchestratorPauseProject);
        router.Register("orchestrator.resumeProject", HandleOrchestratorResumeProject);
        router.Register("orchestrator.stopProject", HandleOrchestratorStopProject);
        router.Register("orchestrator.hardResetStuck", HandleOrchestratorHardResetStuck);
        router.Register("orchestrator.tail", HandleOrchestratorTail);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // orchestrator.* mesh handlers — routed through the pipe layer's internal "Core" shapes
    // (OrchestratorStartCore etc.) so the named-pipe path and the mesh path return the same JSON.
    // ─────────────────────────────────────────────────────────────────────────
    private TeamOrchestratorService RequireOrchestrator(string method) =>
        _orchestrator ?? throw new MeshErrorException("METHOD_UNAVAILABLE",
            $"{method}: the team pipeline is not hosted on this node (no orchestrator). It runs only " +
            "on the node with TeamPipelineEnabled that holds the machine pipeline lock — target that node instead.");

    /// <summary>projectPath is REQUIRED on the project-keyed mesh methods — a default would silently
    /// act on the NODE's selected project, not the caller's.</summary>
    private static string RequireProjectKey(JsonElement? @params) =>
        OptionalString(@params, "projectPath") is { } pp && !string.IsNullOrWhiteSpace(pp)
            ? pp
            : throw new MeshErrorException("INVALID_PARAMS", "projectPath is required");

    // start/stop/resume/softPause/hardPause through the shared statics; each passes a "mesh:"-prefixed
    // caller name.
    private Task<object?> HandleOrchestratorStart(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorStartCore(RequireOrchestrator("orchestrator.start")));

    /// <summary>
    /// Read-only status and start pass no caller name; the mutating pause, resume and stop calls
    /// below tag themselves with "mesh:" plus the handler name.
    /// </summary>
    private Task<object?> HandleOrchestratorStatus(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorStatusCore(RequireOrchestrator("orchestrator.status")));

    /// <summary>
    /// The caller tag is built with nameof, so renaming this handler changes the string the
    /// orchestrator receives.
    /// </summary>
    private Task<object?> HandleOrchestratorStop(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorStopCore(RequireOrchestrator("orchestrator.stop"), "mesh:" + nameof(HandleOrchestratorStop)));

    private Task<object?> HandleOrchestratorResume(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorResumeCore(RequireOrchestrator("orchestrator.resume"), "mesh:" + nameof(HandleOrchestratorResume)));

    private Task<object?> HandleOrchestratorSoftPause(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorSoftPauseCore(RequireOrchestrator("orchestrator.softPause"), "mesh:" + nameof(HandleOrchestratorSoftPause)));

    private Task<object?> HandleOrchestratorHardPause(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorHardPauseCore(RequireOrchestrator("orchestrator.hardPause"), "mesh:" + nameof(HandleOrchestratorHardPause)));

    private Task<object?> HandleOrchestratorForceResume(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorForceResumeCore(RequireOrchestrator("orchestrator.forceResume"), "mesh:" + nameof(HandleOrchestratorForceResume)));

    private Task<object?> HandleOrchestratorExtendReview(MeshCommandFrame command, MeshConnectionContext _)
    {
        // The orchestrator check comes before parameter checks, so a node without the pipeline
        // reports METHOD_UNAVAILABLE even for malformed params.
        var orchestrator = RequireOrchestrator("orchestrator.extendReview");
        // The shared body assumes already-validated arguments.
        var featureId = OptionalString(command.Params, "featureId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "featureId is required");
        // A missing id and a non-string id both read as null and give the same "is required"
        // error; an empty string passes this check.
        var phaseId = OptionalString(command.Params, "phaseId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "phaseId is required");
        return Task.FromResult<object?>(PipeApiServer.OrchestratorExtendReviewCore(orchestrator, featureId, phaseId));
    }

    private Task<object?> HandleOrchestratorHardResetStuck(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Same ordering as extendReview: the availability check first, then the single required
        // featureId.
        var orchestrator = RequireOrchestrator("orchestrator.hardResetStuck");
        var featureId = OptionalString(command.Params, "featureId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "featureId is required");
        return Task.FromResult<object?>(PipeApiServer.OrchestratorHardResetStuckCore(orchestrator, featureId));
    }

    // The shared bodies enumerate a set of orchestrators; the mesh passes this node's one.
    private Task<object?> HandleOrchestratorGetActiveSession(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorGetActiveSessionCore(new[] { RequireOrchestrator("orchestrator.getActiveSession") }));

    /// <summary>
    /// Wrapped in a one-element array because the shared body works over a collection of
    /// orchestrators.
    /// </summary>
    private Task<object?> HandleOrchestratorListWorkers(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(PipeApiServer.OrchestratorListWorkersCore(new[] { RequireOrchestrator("orchestrator.listWorkers") }));

    // Project-keyed work/power-state vocabulary.
    private Task<object?> HandleOrchestratorProjectStatus(MeshCommandFrame command, MeshConnectionContext _)
    {
        // RequireProjectKey only checks that the key is present and not blank; unlike
        // RequireProjectPath it does not touch the file system.
        var orchestrator = RequireOrchestrator("orchestrator.projectStatus");
        var projectPath = RequireProjectKey(command.Params);
        return Task.FromResult<object?>(PipeApiServer.OrchestratorProjectStatusCore(orchestrator, projectPath));
    }

    private Task<object?> HandleOrchestratorPauseProject(MeshCommandFrame command, MeshConnectionContext _)
    {
        var orchestrator = RequireOrchestrator("orchestrator.pauseProject");
        var projectPath = RequireProjectKey(command.Params);
        // Mode defaults to "hard" when absent or non-string, and is trimmed and lower-cased, so "
        // Soft " becomes "soft".
        var mode = (OptionalString(command.Params, "mode") ?? "hard").Trim().ToLowerInvariant();
        // Anything other than the two normalized words is refused before the orchestrator is
        // touched.
        if (mode is not ("soft" or "hard"))
            throw new MeshErrorException("INVALID_PARAMS", $"mode must be \"soft\" or \"hard\" (got '{mode}')");
        return Task.FromResult<object?>(PipeApiServer.OrchestratorPauseProjectCore(orchestrator, projectPath, mode, "mesh:" + nameof(HandleOrchestratorPauseProject)));
    }

    private Task<object?> HandleOrchestratorResumeProject(MeshCommandFrame command, MeshConnectionContext _)
    {
        var orchestrator = RequireOrchestrator("orchestrator.resumeProject");
        var projectPath = RequireProjectKey(command.Params);
        // Resume passes no caller tag to the shared body, unlike pause and stop.
        return Task.FromResult<object?>(PipeApiServer.OrchestratorResumeProjectCore(orchestrator, projectPath));
    }

    private Task<object?> HandleOrchestratorStopProject(MeshCommandFrame command, MeshConnectionContext _)
    {
        var orchestrator = RequireOrchestrator("orchestrator.stopProject");
        var projectPath = RequireProjectKey(command.Params);
        return Task.FromResult<object?>(PipeApiServer.OrchestratorStopProjectCore(orchestrator, projectPath, "mesh:" + nameof(HandleOrchestratorStopProject)));
    }

    /// <summary>Last N lines of the orchestrator activity log, from the on-disk daily log first and the
    /// orchestrator's in-memory snapshots second. Returns <c>found=false</c> when neither source has
    /// lines.</summary>
    private Task<object?> HandleOrchestratorTail(MeshCommandFrame command, MeshConnectionContext context)
    {
        // Validation follows the usual order here too: availability first, then lines and date.
        var orchestrator = RequireOrchestrator("orchestrator.tail");
        // The lines count defaults to 50 and is clamped to 1..500: 0 becomes 1, 1000 becomes 500,
        // and a fractional or non-numeric value falls back to 50.
        var lines = Math.Clamp(OptionalInt(command.Params, "lines") ?? 50, 1, 500);
        // Without a date, the host's local calendar day is used.
        var dateIso = OptionalString(command.Params, "date") ?? DateTime.Now.ToString("yyyy-MM-dd");
        // The exact-format parse refuses unpadded fields or a trailing time part before the string
        // reaches the file-name lookup.
        if (!DateTime.TryParseExact(dateIso, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
        {
            throw new MeshErrorException("INVALID_PARAMS", $"Invalid date format: '{dateIso}'. Expected yyyy-MM-dd.");
        }

        // (a) on-disk stream-{date}.log
        var diskLines = PipeApiServer.TryTailDiskLog(dateIso, lines);
        if (diskLines is { Length: > 0 })
            return Task.FromResult<object?>(new { found = true, source = $"stream-{dateIso}.log", lines = diskLines });

        // (b) in-memory snapshot list
        var snapshot = PipeApiServer.OrchestratorTailSnapshotLines(orchestrator);
        if (snapshot.Count > 0)
        {
            // Keeps the last N snapshot lines. With 120 lines and lines=50 it skips 70 and returns
            // 50; with 30 lines, Max clamps the skip to 0 and all 30 are returned.
            var sliced = snapshot.Skip(Math.Max(0, snapshot.Count - lines)).ToArray();
            return Task.FromResult<object?>(new { found = true, source = "snapshots", lines = sliced });
        }
        // An empty tail is a normal result with found=false, not an error.
        return Task.FromResult<object?>(new { found = false, reason = "no orchestrator log source" });
    }

    // Pruned-evidence sidecar recovery: a read-only listing and a restore.
    private Task<object?> HandleListPrunedSidecars(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(new
        {
            sidecars = _backlog.ListPrunedSidecars()
                .Select(s => new { stamp = s.Stamp, count = s.Count, byteSize = s.ByteSize })
                .ToList()
        });

    /// <summary>
    /// Restores one day's pruned evidence sidecar back into the archive. The backlog does the work;
    /// this handler validates the stamp and shapes the reply.
    /// </summary>
    private Task<object?> HandleRestorePrunedSidecar(MeshCommandFrame command, MeshConnectionContext _)
    {
        // 64 MiB, which is 67,108,864 bytes. It is passed to the backlog as the archive's raw byte
        // budget and quoted in the warning below.
        const long maxArchiveRawBytes = 64L * 1024 * 1024;

        var stamp = OptionalString(command.Params, "stamp");
        // A blank stamp is rejected before parsing so the error names the missing parameter.
        if (string.IsNullOrWhiteSpace(stamp))
            throw new MeshErrorException("INVALID_PARAMS", "backlog.restorePrunedSidecar requires a 'stamp' (yyyyMMdd).");
        // Parse failures, such as a month of 13 or a 7-digit value, are refused before any file is
        // looked up.
        if (!DateTime.TryParseExact(stamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var _))
            throw new MeshErrorException("INVALID_PARAMS", $"'stamp' must be an 8-digit yyyyMMdd day (got '{stamp}').");
        // The meaning of force is decided inside RestorePrunedSidecar; here it only defaults to
        // false when absent or not a JSON boolean.
        var force = OptionalBool(command.Params, "force") ?? false;
        // The archive cap of 200 entries is fixed here. Retention comes from the provider and the
        // current time from the clock, so the backlog can work out which restored entries the next
        // prune would drop.
        var result = _backlog.RestorePrunedSidecar(stamp, _clock(), _archiveRetentionDays(),
            archiveCapCount: 200, maxArchiveRawBytes: maxArchiveRawBytes, force: force);

        // A written restore that leaves the archive over its byte budget gets a warning that the next
        // prune will cut it back.
        var message = result.Written && result.ExceedsMaxArchiveRawBytes
            ? $"archive.json is now ~{result.ArchiveBytesAfter} bytes, over the {maxArchiveRawBytes}-byte budget: " +
              "the next prune will cut it back (see cutBy), " +
              "and until then the cloud sync of the whole backlog section may be refused as oversized."
            : null;

        // success mirrors Written. message is set only for a written restore that went over
        // budget, and cutBy values are stringified so the reply carries them as strings.
        return Task.FromResult<object?>(new
        {
            stamp = result.Stamp,
            success = result.Written,
            message,
            restoredRequested = result.RestoredRequested,
            restoredSurvivingNextPrune = result.RestoredSurvivingNextPrune,
            willBeCutNextPrune = result.WillBeCutNextPrune,
            originSkipped = result.OriginSkipped,
            liveIdSkipped = result.LiveIdSkipped,
            duplicateIdSkipped = result.DuplicateIdSkipped,
            archiveBytesAfter = result.ArchiveBytesAfter,
            exceedsMaxArchiveRawBytes = result.ExceedsMaxArchiveRawBytes,
            refusalReason = result.RefusalReason,
            cutBy = result.CutBy.ToDictionary(kv => kv.Key, kv => kv.Value.ToString())
        });
    }

    // ─────────────────────────────────────────────────────────────────────────
    // NEW commands — read/mutate the backlog directly
    // ─────────────────────────────────────────────────────────────────────────

    private Task<object?> HandleAddTask(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(AddTaskShared(command, forceBacklogOnly: false));

    // Same addTask body, except backlogOnly is FORCED true.
    private Task<object?> HandleAddBacklogTask(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(AddTaskShared(command, forceBacklogOnly: true));

    /// <summary>
    /// Shared body of addTask and addBacklogTask. It validates every param here, hands creation to
    /// AddBacklogTaskCore, then decides the auto-start fields of the reply.
    /// </summary>
    private object? AddTaskShared(MeshCommandFrame command, bool forceBacklogOnly)
    {
        // Must be a JSON string with non-whitespace content; a missing or non-string value is
        // reported the same way as an empty one.
        var rawIdea = OptionalString(command.Params, "rawIdea");
        if (string.IsNullOrWhiteSpace(rawIdea))
            throw new MeshErrorException("INVALID_PARAMS", "team.addTask requires a non-empty 'rawIdea'.");
        // The length check is on the untrimmed string, so surrounding whitespace counts toward the
        // 50,000-character limit.
        if (rawIdea.Length > 50000)
            throw new MeshErrorException("INVALID_PARAMS", $"'rawIdea' exceeds maximum length of {TeamTaskLimits.MaxRawIdeaLengthText} characters.");

        var projectPath = OptionalString(command.Params, "projectPath")
            ?? throw new MeshErrorException("INVALID_PARAMS", "team.addTask requires 'projectPath'.");
        // Both checks run on this node's file system, so a path that exists only on the caller's
        // machine is refused.
        if (!Path.IsPathRooted(projectPath) || !Directory.Exists(projectPath))
            throw new MeshErrorException("INVALID_PARAMS", $"projectPath must be an absolute path to an existing directory: {projectPath}");

        // Defaults to 100; the accepted range is 1..1000 inclusive, and a non-integer value is
        // treated as absent and becomes 100.
        var priority = OptionalInt(command.Params, "priority") ?? 100;
        if (priority < 1 || priority > 1000)
            throw new MeshErrorException("INVALID_PARAMS", "Priority must be between 1 and 1000.");

        var createdByChatId = OptionalString(command.Params, "createdByChatId");
        if (createdByChatId != null)
        {
            if (!Guid.TryParse(createdByChatId, out var chatGuid))
                throw new MeshErrorException("INVALID_PARAMS", "createdByChatId must be a valid GUID.");
            // Re-serialized in the "D" form, so braces or uppercase hex in the input become the
            // lowercase hyphenated form.
            createdByChatId = chatGuid.ToString("D");
        }

        // addBacklogTask forces true; otherwise the optional flag applies, defaulting to false
        // when absent or not a JSON boolean.
        var backlogOnly = forceBacklogOnly || (OptionalBool(command.Params, "backlogOnly") ?? false);

        // Optional explicit dependency edges, validated inside AddBacklogTaskCore (throws
        // ArgumentException on an unknown id / self / cycle).
        var dependsOn = OptionalStringArray(command.Params, "dependsOn");

        (BacklogFeature Feature, IReadOnlyList<string> TruncatedDependsOn) added;
        // Only ArgumentException from the shared body becomes INVALID_PARAMS; any other exception
        // propagates unchanged.
        try
        {
            added = PipeApiServer.AddBacklogTaskCore(_backlog, projectPath, rawIdea, createdByChatId, priority, backlogOnly, null, dependsOn);
        }
        catch (ArgumentException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }

        // AutoStartTeamTasks, not IsRunning, is what counts as "running" here; a missing
        // orchestrator gives "NotAvailable" and false.
        var orchestratorAvailable = _orchestrator != null;
        var orchestratorState = _orchestrator?.State.ToString() ?? "NotAvailable";
        var planningAvailable = _planner != null;
        var orchestratorRunning = _orchestrator?.AutoStartTeamTasks ?? false;
        // Inline planning is fixed to not-started and external pickup to possible, because this
        // path never starts planning itself.
        var (willAutoStart, reason) = PipeApiServer.DecideAutoStart(
            orchestratorState, orchestratorRunning, orchestratorAvailable, inlinePlanningStarted: false,
            externalPickupPossible: true);
        // A backlog-only task never auto-starts, whatever the orchestrator state, and the reason
        // text is replaced accordingly.
        if (backlogOnly)
        {
            willAutoStart = false;
            reason = "Planned and parked in backlog; promote via the Team panel Add to Queue when ready.";
        }

        // dependsOn echoes the truncated list returned by the shared body, which can be shorter
        // than what the caller sent.
        return new
        {
            taskId = added.Feature.Id,
            status = added.Feature.Status.ToString(),
            dependsOn = added.TruncatedDependsOn.ToArray(),
            willAutoStart,
            orchestratorState,
            decisionReason = reason,
            titleGeneratorAvailable = planningAvailable
        };
    }

    /// <summary>
    /// A missing projectPath is passed to GetFeatures as null; what that selects is decided by the
    /// backlog.
    /// </summary>
    private Task<object?> HandleListTasks(MeshCommandFrame command, MeshConnectionContext _)
    {
        var projectPath = OptionalString(command.Params, "projectPath");
        FeatureStatus? statusFilter = null;
        // Matching is case-insensitive, so "queued" selects Queued; an unrecognised value lists
        // every valid name in the error.
        if (OptionalString(command.Params, "status") is { } statusStr)
        {
            if (!Enum.TryParse<FeatureStatus>(statusStr, ignoreCase: true, out var parsed))
                throw new MeshErrorException("INVALID_PARAMS", $"Invalid status filter: '{statusStr}'. Valid values: {string.Join(", ", Enum.GetNames<FeatureStatus>())}");
            statusFilter = parsed;
        }

        // Compute unmet dependencies over the whole fetched list, then optionally filter by status.
        var allFeatures = _backlog.GetFeatures(projectPath);
        var shown = statusFilter.HasValue ? allFeatures.Where(f => f.Status == statusFilter.Value).ToList() : allFeatures.ToList();
        // Lookups are per project so a same-id entry in a sibling project can't mask the real unmet count.
        var lookups = PipeApiServer.BuildProjectLookups(allFeatures);

        // rawIdea is cut to 2000 characters for the listing; team.getTask returns it in full.
        return Task.FromResult<object?>(new
        {
            features = shown.Select(f => new
            {
                id = f.Id,
                title = f.Title,
                rawIdea = TeamTaskLimits.TruncateForRemote(f.RawIdea, 2000),
                status = f.Status.ToString(),
                needsTriage = f.NeedsTriage,
                priority = f.Priority,
                queueOrder = f.QueueOrder,
                projectPath = f.ProjectPath,
                createdAt = f.CreatedAt,
                dependsOn = f.DependsOn.ToArray(),
                unsatisfiedDependencies = DependencyGraph.UnsatisfiedDependencies(f, PipeApiServer.ProjectLookupFor(lookups, f.ProjectPath)).ToArray()
            }).ToList()
        });
    }

    /// <summary>
    /// A missing task is reported as INVALID_PARAMS rather than as a separate not-found code.
    /// </summary>
    private Task<object?> HandleGetTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "team.getTask requires 'id'.");
        var feature = _backlog.GetFeatureById(id)
            ?? throw new MeshErrorException("INVALID_PARAMS", $"Task not found: {id}");

        // Unlike the list and state views, rawIdea and errorDetails are returned untruncated,
        // along with phase summaries and changed files.
        return Task.FromResult<object?>(new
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
            phases = feature.Phases.Select(p => new { id = p.Id, title = p.Title, status = p.Status.ToString(), summary = p.Summary, changedFiles = p.ChangedFiles, reviewRoundsCompleted = p.ReviewRoundsCompleted }).ToList(),
            rejectionReason = feature.RejectionReason,
            planReviewVerdict = feature.PlanReviewVerdict,
            planReviewComments = feature.PlanReviewComments,
            planReviewSuggestions = feature.PlanReviewSuggestions,
            errorSummary = feature.ErrorSummary,
            errorDetails = feature.ErrorDetails,
            sessionHistoryPaths = feature.SessionHistoryPaths
        });
    }

    /// <summary>
    /// All three fields fall back (to "NotAvailable", false, false) when this node hosts no
    /// orchestrator.
    /// </summary>
    private Task<object?> HandleStatus(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(new
        {
            state = _orchestrator?.State.ToString() ?? "NotAvailable",
            isRunning = _orchestrator?.IsRunning ?? false,
            isPaused = _orchestrator?.IsPaused ?? false
        });

    /// <summary>
    /// Returns every feature for the project, or whatever GetFeatures returns for null, in the
    /// compact MapFeatureDto shape, plus the orchestrator state.
    /// </summary>
    private Task<object?> HandleGetState(MeshCommandFrame command, MeshConnectionContext _)
    {
        var projectPath = OptionalString(command.Params, "projectPath");
        var features = _backlog.GetFeatures(projectPath)
            .Select(MapFeatureDto)
            .ToList();
        var parentState = _orchestrator?.State.ToString() ?? "NotAvailable";

        return Task.FromResult<object?>(new
        {
            features,
            parentState
        });
    }

    /// <summary>
    /// Remote-facing shape. rawIdea is cut to 2000 characters and errorDetails to 500, and every
    /// timestamp goes through EnsureUtc so clients get UTC-kind values.
    /// </summary>
    private static object MapFeatureDto(BacklogFeature f) => new
    {
        id = f.Id,
        projectPath = f.ProjectPath,
        rawIdea = TeamTaskLimits.TruncateForRemote(f.RawIdea, 2000),
        title = f.Title,
        status = f.Status.ToString(),
        needsTriage = f.NeedsTriage,
        priority = f.Priority,
        createdAt = EnsureUtc(f.CreatedAt),
        updatedAt = EnsureUtc(f.UpdatedAt),
        plannerQuestion = f.PlannerQuestion,
        errorSummary = f.ErrorSummary,
        errorDetails = TeamTaskLimits.TruncateForRemote(f.ErrorDetails, 500),
        phases = f.Phases.Select(p => new
        {
            id = p.Id,
            order = p.Order,
            title = p.Title,
            status = p.Status.ToString(),
            startedAt = p.StartedAt is { } s ? (DateTime?)EnsureUtc(s) : null,
            completedAt = p.CompletedAt is { } c ? (DateTime?)EnsureUtc(c) : null
        }).ToList()
    };

    /// <summary>
    /// An Unspecified kind is taken as host-local time. For example, an Unspecified 10:00 on a host
    /// at UTC+2 becomes 08:00 UTC; Local values are converted the same way and Utc ones pass
    /// through.
    /// </summary>
    private static DateTime EnsureUtc(DateTime dt) => dt.Kind switch
    {
        DateTimeKind.Utc => dt,
        DateTimeKind.Local => dt.ToUniversalTime(),
        _ => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime()
    };

    // ─────────────────────────────────────────────────────────────────────────
    // Team control commands
    // ─────────────────────────────────────────────────────────────────────────

    private Task<object?> HandleTeamPauseResume(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Unlike RequireOrchestrator, this handler reports a missing orchestrator as
        // INVALID_PARAMS.
        if (_orchestrator == null)
            throw new MeshErrorException("INVALID_PARAMS", "Orchestrator not available");

        // Matching on action is exact and case-sensitive; a null or unknown action falls to the
        // default branch and throws.
        var action = OptionalString(command.Params, "action");
        var projectPath = OptionalString(command.Params, "projectPath");

        // No project scope → whole-pipeline verbs, project path → the project-scoped ones.
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            switch (action)
            {
                // The whole-pipeline start passes no caller tag, while pause, resume and stop do.
                case "start": _orchestrator.Start(); break;
                case "pause": _orchestrator.SoftPause("mesh:" + nameof(HandleTeamPauseResume)); break;
                case "resume": _orchestrator.Resume("mesh:" + nameof(HandleTeamPauseResume)); break;
                case "stop": _orchestrator.Stop("mesh:" + nameof(HandleTeamPauseResume)); break;
                default: throw new MeshErrorException("INVALID_PARAMS", $"Unknown action: {action}");
            }
        }
        else
        {
            switch (action)
            {
                // Within a project, start and resume both map to StartOrResumeProject.
                case "start": _orchestrator.StartOrResumeProject(projectPath); break;
                // The project-scoped pause is always the soft variant.
                case "pause": _orchestrator.SoftPauseProject(projectPath, "mesh:" + nameof(HandleTeamPauseResume)); break;
                case "resume": _orchestrator.StartOrResumeProject(projectPath); break;
                case "stop": _orchestrator.StopProject(projectPath, "mesh:" + nameof(HandleTeamPauseResume)); break;
                default: throw new MeshErrorException("INVALID_PARAMS", $"Unknown action: {action}");
            }
        }

        return Task.FromResult<object?>(new { success = true });
    }

    /// <summary>
    /// Approves a plan: only a PlanReady feature qualifies. An epic materializes its children; any
    /// other feature moves to PlanApproved. Then the orchestrator is told there is new work.
    /// </summary>
    private Task<object?> HandleTeamApprovePlan(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (_orchestrator == null)
            throw new MeshErrorException("INVALID_PARAMS", "Orchestrator not available");

        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        var feature = _backlog.GetFeatureById(featureId);
        if (feature == null) throw new MeshErrorException("INVALID_PARAMS", "Feature not found");

        // Every other status is refused, including one already approved, so a repeated approve
        // fails instead of re-materializing children.
        if (feature.Status != FeatureStatus.PlanReady)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot approve: feature is in {feature.Status} status");

        // The planner discussion is stopped before the status changes.
        _planner?.StopDiscussion(featureId);

        // IsEpic and ProjectPath come from the snapshot read above, not from a fresh read after
        // the mutation.
        if (feature.IsEpic)
        {
            _backlog.MaterializeEpicChildren(featureId);
        }
        else
        {
            _backlog.ModifyFeature(featureId, f => f.Status = FeatureStatus.PlanApproved);
        }

        // Notifies the feature's project so the orchestrator can pick up the approved work.
        _orchestrator.NotifyNewWork(feature.ProjectPath);
        return Task.FromResult<object?>(new { success = true });
    }

    // A unit with work in flight on a running project is hard-paused first, then cancelled, then the
    // project is resumed again (unless the orchestrator is held by the user).
    private Task<object?> HandleTeamCancelTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Cancel works without an orchestrator or planner; the pause and resume steps then simply
        // do not happen.
        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        var feature = _backlog.GetFeatureById(featureId);
        if (feature == null) throw new MeshErrorException("INVALID_PARAMS", "Feature not found");

        // Only pre-terminal states are accepted; Paused, PlanningFailed and finished or already
        // cancelled features are refused.
        if (feature.Status is not (FeatureStatus.Planning or FeatureStatus.AwaitingUser or FeatureStatus.PlanReady or FeatureStatus.PlanApproved or FeatureStatus.Queued or FeatureStatus.InProgress))
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot cancel: feature is in {feature.Status} status");

        // Step 1 — decide BEFORE any terminal write whether an in-flight unit on a running project must
        // be paused first.
        var hadActiveRunAtCancel = feature.IsEpic
            ? _backlog.GetChildren(featureId).Any(c => c.Status == FeatureStatus.InProgress)
            : feature.Status == FeatureStatus.InProgress;
        // With no orchestrator the comparison is false, so no pause happens.
        var projectRunningAtCancel = _orchestrator?.GetProjectState(feature.ProjectPath) == OrchestratorState.Running;
        var pauseHappened = hadActiveRunAtCancel && projectRunningAtCancel;
        // The null-forgiving operator holds because pauseHappened requires projectRunningAtCancel,
        // which is false without an orchestrator.
        if (pauseHappened) _orchestrator!.HardPauseProject(feature.ProjectPath, "mesh:" + nameof(HandleTeamCancelTask));

        // Step 2 — the terminal backlog mutation.
        var terminalCommitted = false;
        try
        {
            // Planning and discussion are stopped before the status write.
            _planner?.StopPlanning(featureId);
            _planner?.StopDiscussion(featureId);
            // Setting CancelledByUser and clearing PausedByUser in one ModifyFeature call marks
            // the feature cancelled by the user and not paused.
            _backlog.ModifyFeature(featureId, f =>
            {
                f.Status = FeatureStatus.Cancelled;
                f.CancelledByUser = true;
                f.PausedByUser = false;
            });
            // Epic children are cancelled after the parent. If this call throws, the parent is
            // already Cancelled, and the retry below writes the parent again before retrying the
            // children.
            if (feature.IsEpic)
                _backlog.CancelEpicChildren(featureId);
            terminalCommitted = true;
        }
        finally
        {
            // Step 3 — after a pause, retry an uncommitted cancel once and ALWAYS resume the project, so
            // it is never left hard-paused; failures are logged, not thrown.
            if (pauseHappened && _orchestrator?.IsUserPaused != true)
            {
                // A retry happens only when the first attempt threw. Since this runs in finally,
                // that original exception still propagates afterwards, even if the retry commits.
                if (!terminalCommitted)
                {
                    try
                    {
                        _backlog.ModifyFeature(featureId, f =>
                        {
                            f.Status = FeatureStatus.Cancelled;
                            f.CancelledByUser = true;
                            f.PausedByUser = false;
                        });
                        if (feature.IsEpic)
                            _backlog.CancelEpicChildren(featureId);
                        terminalCommitted = true;
                    }
                    catch (Exception retryEx)
                    {
                        // A failed retry is logged and swallowed so the resume below still runs.
                        CoreDiagnostics.Log("TEAM_CANCEL_PARTIAL", $"mesh cancel of {featureId} did not commit and the retry failed ({retryEx.GetType().Name}: {retryEx.Message}); resuming {feature.ProjectPath} anyway — the unit may be half-cancelled (children left Queued under a Cancelled epic).");
                    }
                }

                try
                {
                    // Skipped entirely when the orchestrator is user-paused; the project then
                    // stays hard-paused from step 1.
                    _orchestrator!.StartOrResumeProject(feature.ProjectPath);
                }
                catch (Exception resumeEx)
                {
                    CoreDiagnostics.Log("TEAM_CANCEL_RESUME_FAILED", $"mesh cancel of {featureId}: StartOrResumeProject({feature.ProjectPath}) threw ({resumeEx.GetType().Name}: {resumeEx.Message}); the project may stay hard-paused.");
                }
            }
        }
        // Reached only when step 2 committed; a failure in step 2 leaves through the finally block
        // as an exception.
        return Task.FromResult<object?>(new { success = true });
    }

    /// <summary>team.pauseTask: pauses ONE queue unit (named by its own queue-row <c>id</c>) back to
    /// Paused, preserving its identity/planning state for a later resume. Delegates to
    /// <see cref="PipeApiServer.PauseFeatureUnit"/>.</summary>
    private Task<object?> HandleTeamPauseTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Requires an orchestrator, reported as INVALID_PARAMS, because the shared pause body
        // takes it.
        if (_orchestrator == null)
            throw new MeshErrorException("INVALID_PARAMS", "Orchestrator not available");

        // "id" wins over "featureId" when both are present.
        var featureId = OptionalString(command.Params, "id") ?? OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "id required");

        var feature = _backlog.GetFeatureById(featureId)
            ?? throw new MeshErrorException("INVALID_PARAMS", $"Feature '{featureId}' not found");

        // A Planning feature is owned by the planner, not a worker — there is nothing to pause.
        if (feature.Status == FeatureStatus.Planning)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot pause task '{featureId}': it is Planning (the planner is running, not a worker — nothing to pause). Cancel it via team.cancelTask instead.");
        // After the Planning special case, only InProgress and Queued remain pausable; every other
        // status gets this generic refusal.
        if (feature.Status is not (FeatureStatus.InProgress or FeatureStatus.Queued))
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot pause task '{featureId}': it is {feature.Status}. Only InProgress or Queued tasks can be paused.");

        // An epic passes its own id as the parent unit; any other row passes null.
        var parentUnitId = feature.IsEpic ? feature.Id : null;
        // For an epic, the "active" flag means any child is InProgress; for a plain task, it means
        // the task itself is.
        var epicHasActiveChild = feature.IsEpic
            ? _backlog.GetChildren(featureId).Any(c => c.Status == FeatureStatus.InProgress)
            : feature.Status == FeatureStatus.InProgress;

        var (paused, sourceUnitTerminalized) = PipeApiServer.PauseFeatureUnit(
            _backlog, _orchestrator, feature, parentUnitId, epicHasActiveChild,
            "mesh:" + nameof(HandleTeamPauseTask));
        // Re-read so the reply reports the status after the pause.
        var after = _backlog.GetFeatureById(featureId)!;
        return Task.FromResult<object?>(new
        {
            id = featureId,
            status = after.Status.ToString(),
            paused,
            sourceUnitTerminalized
        });
    }

    /// <summary>team.switchTo: pauses the project's in-flight InProgress unit, moves the selected
    /// Queued top-level task to the head of the queue and starts the project. Only a Queued task
    /// without unsatisfied dependencies can be switched to.
    /// </summary>
    private Task<object?> HandleTeamSwitchTo(MeshCommandFrame command, MeshConnectionContext _)
    {
        // An orchestrator is required because the switch pauses work and restarts the project.
        if (_orchestrator == null)
            throw new MeshErrorException("INVALID_PARAMS", "Orchestrator not available");

        // "id" wins over "featureId", as in pauseTask.
        var featureId = OptionalString(command.Params, "id") ?? OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "id required");

        var target = _backlog.GetFeatureById(featureId)
            ?? throw new MeshErrorException("INVALID_PARAMS", $"Feature '{featureId}' not found");

        var projectPath = target.ProjectPath;
        // The project path is needed both to find the in-flight unit and to restart the project.
        if (string.IsNullOrEmpty(projectPath))
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot switch to task '{featureId}': it has no project path.");

        // Already the InProgress head — idempotent no-op, no pause/reorder needed.
        if (target.Status == FeatureStatus.InProgress)
        {
            // The reply has the same shape as a real switch, with alreadyRunning=true and no
            // paused task.
            return Task.FromResult<object?>(new
            {
                id = featureId,
                alreadyRunning = true,
                message = $"Task '{featureId}' is already InProgress — nothing to switch to.",
                pausedTask = (object?)null,
                newQueueHeadId = QueueHeadId(projectPath),
                projectOrchestratorState = _orchestrator.GetProjectState(projectPath).ToString(),
                newTaskStillPaused = false,
            });
        }

        // A parked (PlanApproved or Paused) target must be re-queued explicitly first.
        if (target.Status is FeatureStatus.PlanApproved or FeatureStatus.Paused)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot switch to task '{featureId}': it is {target.Status} (parked), not Queued. Re-queue it first via " +
                $"team.updateTask {{\"id\":\"{featureId}\",\"status\":\"Queued\"}}, then switch to it.");
        // Every other status, including terminal ones, is refused here.
        if (target.Status != FeatureStatus.Queued)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot switch to task '{featureId}': it is {target.Status}. Only a Queued task can be switched to.");

        // The target is about to become the queue head, so it must be a top-level row whose
        // dependencies are all satisfied.
        if (!string.IsNullOrEmpty(target.ParentId))
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot switch to task '{featureId}': it is an epic child, not a top-level queue row. Switch to its epic container instead.");
        // This check runs after the epic-child check, so an epic child is refused for that reason
        // even if it also has unmet dependencies.
        var unsatisfied = _backlog.GetUnsatisfiedDependencies(target.Id);
        if (unsatisfied.Count > 0)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot switch to task '{featureId}': it has unsatisfied dependencies ({string.Join(", ", unsatisfied)}) that have not completed, so it cannot be moved to the front of the queue to run next. Complete or clear those dependencies first.");

        // paused ends up as the second value of PauseFeatureUnit's result, or true when the
        // orchestrator is user-paused; it is reported as newTaskStillPaused.
        object? pausedTask = null;
        var paused = false;
        try
        {
            // Takes the first InProgress feature in GetFeatures order; this can be an epic child,
            // which is resolved to its row next.
            var currentInFlight = _backlog.GetFeatures(projectPath)
                .FirstOrDefault(f => f.Status == FeatureStatus.InProgress);
            if (currentInFlight != null)
            {
                // The queue row that holds the in-flight work: the epic itself, or the parent of an
                // in-flight child.
                var inFlightRowId = currentInFlight.IsEpic
                    ? currentInFlight.Id
                    : (!string.IsNullOrEmpty(currentInFlight.ParentId) ? currentInFlight.ParentId! : currentInFlight.Id);

                // Gates are part of the unit list but skipped by both index searches, so the
                // indexes count gate positions as well.
                var units = QueueOrdering.GetQueueUnits(_backlog.GetFeatures(projectPath), _backlog.GetGates(projectPath));
                var inFlightUnitIndex = units.FindIndex(u => !u.IsGate && string.Equals(u.Id, inFlightRowId, StringComparison.Ordinal));
                var targetUnitIndex = units.FindIndex(u => !u.IsGate && string.Equals(u.Id, target.Id, StringComparison.Ordinal));
                // If the target is ahead of the in-flight row, it goes to 0; otherwise it goes
                // just after that row. For example, in-flight at 2 and target at 5 gives 3; target
                // at 1 gives 0; an in-flight row not found (-1) gives 0.
                var switchToIndex = targetUnitIndex >= 0 && targetUnitIndex < inFlightUnitIndex
                    ? 0
                    : inFlightUnitIndex + 1;
                // The reorder commits before the pause, so if the pause throws, the new order
                // stays and the finally block still restarts the project.
                _backlog.ReorderQueueUnanchored(projectPath, target.Id, switchToIndex);

                // Pause the whole in-flight unit.
                paused = PipeApiServer.PauseFeatureUnit(_backlog, _orchestrator, currentInFlight,
                    currentInFlight.IsEpic ? currentInFlight.Id : currentInFlight.ParentId,
                    true, "mesh:" + nameof(HandleTeamSwitchTo)).Item2;

                // Re-read so the reply shows the in-flight row's status after the pause.
                var pausedCurrent = _backlog.GetFeatureById(currentInFlight.Id);
                pausedTask = new { id = currentInFlight.Id, status = pausedCurrent.Status.ToString() };
            }
            else
            {
                // With nothing in flight, the target goes straight to index 0.
                _backlog.ReorderQueueUnanchored(projectPath, target.Id, 0);
            }

            // The check uses queue rows, not units. If it fails, the reorder and pause have
            // already committed, and the finally block still restarts the project before this
            // error reaches the caller.
            if (!string.Equals(QueueHeadId(projectPath), target.Id, StringComparison.Ordinal))
                throw new MeshErrorException("INVALID_PARAMS",
                    $"Could not move task '{featureId}' to the front of the queue: it did not become the queue head (another task may still be executing ahead of it).");
        }
        finally
        {
            // Start the project on its own lane, also after a partial switch, unless the orchestrator is
            // held by the user. A failed start is logged, not fatal — the reorder above already committed.
            if (!_orchestrator.IsUserPaused)
            {
                // A start failure is logged, not thrown, so it cannot replace an exception already
                // leaving the try block.
                try { _orchestrator.StartOrResumeProject(projectPath); }
                catch (Exception switchResumeEx)
                {
                    CoreDiagnostics.Log("TEAM_SWITCH_RESUME_FAILED", $"mesh switchTo of {featureId}: StartOrResumeProject({projectPath}) threw ({switchResumeEx.GetType().Name}: {switchResumeEx.Message}); the project may stay held.");
                }
            }
            else
            {
                // A user-paused orchestrator is not restarted, so the reply reports the
                // switched-to task as still paused.
                paused = true;
            }
        }

        // The head and state are read again after the restart, so they reflect the final result
        // rather than the plan.
        return Task.FromResult<object?>(new
        {
            id = featureId,
            alreadyRunning = false,
            pausedTask,
            newQueueHeadId = QueueHeadId(projectPath),
            projectOrchestratorState = _orchestrator.GetProjectState(projectPath).ToString(),
            newTaskStillPaused = paused,
        });
    }

    /// <summary>Id of the first row in the project's queue, or null when the queue is empty.</summary>
    private string? QueueHeadId(string? projectPath) =>
        QueueOrdering.GetQueueRows(_backlog.GetFeatures(projectPath)).FirstOrDefault()?.Id;

    /// <summary>team.deleteTask — irreversible delete. Tasks with work pending or in flight
    /// (AwaitingUser, PlanApproved, Queued, InProgress) and a task the planner is still planning are
    /// refused.</summary>
    private Task<object?> HandleTeamDeleteTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Only featureId is read here, unlike pauseTask and switchTo, which also accept "id".
        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        try
        {
            // The backlog applies CanDeleteFeature; a false return is reported as not found, and
            // an InvalidOperationException from the delete becomes INVALID_PARAMS below.
            if (!_backlog.DeleteFeature(featureId, CanDeleteFeature))
            {
                throw new MeshErrorException("INVALID_PARAMS", "Feature not found");
            }
            // Planner sessions are stopped only after the row is gone.
            _planner?.StopPlanning(featureId);
            _planner?.StopDiscussion(featureId);
            return Task.FromResult<object?>(new { success = true });
        }
        catch (InvalidOperationException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
    }

    /// <summary>
    /// A Planning row is refused only while the planner is actively planning it; with no planner,
    /// or no live session, it can be deleted.
    /// </summary>
    private bool CanDeleteFeature(BacklogFeature f) =>
        f.Status is not (FeatureStatus.AwaitingUser or FeatureStatus.InProgress or FeatureStatus.Queued or FeatureStatus.PlanApproved)
        && !(f.Status == FeatureStatus.Planning && _planner?.IsPlanning(f.Id) == true);

    /// <summary>
    /// Requires a planner, but the orchestrator is passed on even when null; the resolver decides
    /// what that means.
    /// </summary>
    private Task<object?> HandleTeamAnswerQuestion(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (_planner == null)
            throw new MeshErrorException("INVALID_PARAMS", "Team services not available");

        var featureId = OptionalString(command.Params, "featureId");
        var answer = OptionalString(command.Params, "answer");
        if (string.IsNullOrEmpty(featureId) || string.IsNullOrEmpty(answer))
            throw new MeshErrorException("INVALID_PARAMS", "featureId and answer required");
        // The length is checked here against the ~100 KB cap and the same cap is passed to the
        // resolver.
        if (answer.Length > MaxAnswerLength)
            throw new MeshErrorException("INVALID_PARAMS", $"Answer too large ({answer.Length} chars, max {MaxAnswerLength})");

        var outcome = TeamQuestionResolver.ApplyAnswer(_backlog, _planner, _orchestrator, featureId, answer, MaxAnswerLength);
        if (outcome.Ok)
            return Task.FromResult<object?>(new { success = true });

        // A failed planning restart is the one outcome reported as INTERNAL; every other rejection
        // is INVALID_PARAMS.
        if (outcome.Error is Services.AnswerQuestionError.PlanningRestartFailed)
            throw new MeshErrorException("INTERNAL", "Planning restart failed", false, outcome.ErrorMessage);

        // Falls back to a generic message when the resolver gives none.
        throw new MeshErrorException("INVALID_PARAMS", outcome.ErrorMessage ?? "Answer rejected");
    }

    /// <summary>
    /// Restarts planning for a feature whose planning failed: it resets the error and session
    /// fields, then starts the planner on the fresh row.
    /// </summary>
    private Task<object?> HandleTeamRetryTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (_planner == null)
            throw new MeshErrorException("INVALID_PARAMS", "Team services not available");

        var featureId = OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "featureId required");

        var feature = _backlog.GetFeatureById(featureId);
        if (feature == null) throw new MeshErrorException("INVALID_PARAMS", "Feature not found");

        // Only PlanningFailed can be retried; other statuses are refused without any write.
        if (feature.Status != FeatureStatus.PlanningFailed)
            throw new MeshErrorException("INVALID_PARAMS", $"Cannot retry: feature is in {feature.Status} status (only PlanningFailed allowed)");

        // Clears the error, session and rejection state and resets the empty-attempt count, so the
        // new planning run starts clean.
        _backlog.ModifyFeature(featureId, f =>
        {
            f.Status = FeatureStatus.Planning;
            f.ErrorSummary = null;
            f.ErrorDetails = null;
            f.PlannerSessionId = null;
            f.PlanningEmptyAttempts = 0;
            f.RejectionReason = null;
        });

        // Re-read so the planner gets the reset row. If the row has vanished, no planning starts
        // but success is still returned.
        feature = _backlog.GetFeatureById(featureId);
        if (feature != null) _planner.StartPlanning(feature);

        return Task.FromResult<object?>(new { success = true });
    }

    /// <summary>
    /// Promotion works without an orchestrator or planner.
    /// </summary>
    private Task<object?> HandleTeamPromoteProposal(MeshCommandFrame command, MeshConnectionContext _)
    {
        var featureId = OptionalString(command.Params, "id") ?? OptionalString(command.Params, "featureId");
        if (string.IsNullOrEmpty(featureId))
            throw new MeshErrorException("INVALID_PARAMS", "id required");

        var promoted = _backlog.PromoteProposal(featureId);
        // A false result for an existing feature is a normal reply with promoted=false; only a
        // missing feature is an error.
        if (!promoted && _backlog.GetFeatureById(featureId) == null)
            throw new MeshErrorException("INVALID_PARAMS", "Feature not found");

        return Task.FromResult<object?>(new { id = featureId, promoted });
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Core method bodies — shared with the named-pipe path in PipeApiServer; argument and state
    // errors from the shared body become INVALID_PARAMS.
    // ─────────────────────────────────────────────────────────────────────────

    private static Task<object?> RunCore(Func<object?> core)
    {
        // The core runs synchronously inside the try. ArgumentException, including its subclasses,
        // and InvalidOperationException become INVALID_PARAMS; every other exception propagates
        // unchanged.
        try
        {
            return Task.FromResult(core());
        }
        catch (ArgumentException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            throw new MeshErrorException("INVALID_PARAMS", ex.Message);
        }
    }

    /// <summary>
    /// Unlike RequireProjectKey, this also requires a rooted path that exists as a directory on
    /// this node.
    /// </summary>
    private static string RequireProjectPath(JsonElement? @params, string name)
    {
        var path = OptionalString(@params, name)
            ?? throw new MeshErrorException("INVALID_PARAMS", $"{name} is required.");
        if (!Path.IsPathRooted(path) || !Directory.Exists(path))
            throw new MeshErrorException("INVALID_PARAMS", $"{name} must be an absolute path to an existing directory: {path}");
        return path;
    }

    /// <summary>
    /// status and priority are each optional and passed as null when absent or of the wrong JSON
    /// type; UpdateTaskCore decides what a null means.
    /// </summary>
    private Task<object?> HandleTeamUpdateTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required.");
        var statusStr = OptionalString(command.Params, "status");
        var priority = OptionalInt(command.Params, "priority");
        return RunCore(() => PipeApiServer.UpdateTaskCore(_backlog, id, statusStr, priority));
    }

    /// <summary>
    /// The planner hooks fall back to "not planning" and a no-op stop when no planner is hosted.
    /// </summary>
    private Task<object?> HandleTeamArchiveTask(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required.");
        return RunCore(() => PipeApiServer.ArchiveTaskCore(_backlog, id,
            isPlanning: featureId => _planner?.IsPlanning(featureId) ?? false,
            stopPlanning: featureId =>
            {
                _planner?.StopPlanning(featureId);
                _planner?.StopDiscussion(featureId);
            }));
    }

    private Task<object?> HandleTeamSetDependencies(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required.");
        // A missing dependsOn becomes an empty list, not null, and SetDependenciesCore receives it
        // as-is.
        var dependsOn = OptionalStringArray(command.Params, "dependsOn");
        return RunCore(() => PipeApiServer.SetDependenciesCore(_backlog, id, dependsOn));
    }

    private Task<object?> HandleTeamAutoSortQueue(MeshCommandFrame command, MeshConnectionContext _)
    {
        // The path is validated on disk before the shared body runs.
        var projectPath = RequireProjectPath(command.Params, "projectPath");
        return RunCore(() => PipeApiServer.AutoSortQueueCore(_backlog, projectPath));
    }

    private Task<object?> HandleTeamReorderQueue(MeshCommandFrame command, MeshConnectionContext _)
    {
        var projectPath = RequireProjectPath(command.Params, "projectPath");
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required.");
        // A non-integer index is treated as missing.
        var index = OptionalInt(command.Params, "index")
            ?? throw new MeshErrorException("INVALID_PARAMS", "index is required (0 = first in the queue).");
        return RunCore(() => PipeApiServer.ReorderQueueTaskCore(_backlog, projectPath, id, index));
    }

    /// <summary>team.moveTaskFirst — moves a task to the front of its queue through the shared
    /// PipeApiServer.MoveTaskFirstCore body. An explicit <c>projectPath</c>, when given, must be an
    /// absolute path to an existing directory.</summary>
    private Task<object?> HandleTeamMoveTaskFirst(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required.");
        var explicitPath = OptionalString(command.Params, "projectPath");
        // The validated value is discarded; this call only checks the path, and the raw
        // explicitPath is passed on. An empty string fails because it is not rooted.
        if (explicitPath != null) RequireProjectPath(command.Params, "projectPath");
        return RunCore(() => PipeApiServer.MoveTaskFirstCore(_backlog, id, explicitPath));
    }

    private Task<object?> HandleTeamProgress(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id");
        var projectPath = OptionalString(command.Params, "projectPath");
        // Both filters are optional and passed as null when absent.
        return RunCore(() => PipeApiServer.ProgressCore(_backlog, id, projectPath));
    }

    /// <summary>
    /// Takes no params; the shared body scans the whole backlog.
    /// </summary>
    private Task<object?> HandleTeamGetNeedingInput(MeshCommandFrame command, MeshConnectionContext _) =>
        RunCore(() => PipeApiServer.GetNeedingInputCore(_backlog));

    private Task<object?> HandleTeamGetArchived(MeshCommandFrame command, MeshConnectionContext _)
    {
        var projectPath = OptionalString(command.Params, "projectPath");
        // projectPath is optional and passed as null when absent.
        return RunCore(() => PipeApiServer.GetArchivedCore(_backlog, projectPath));
    }

    private Task<object?> HandleTeamDumpTranscript(MeshCommandFrame command, MeshConnectionContext _)
    {
        var id = OptionalString(command.Params, "id")
            ?? throw new MeshErrorException("INVALID_PARAMS", "id is required.");
        // The per-file cap defaults to 256 KiB and is clamped to 1 KiB..256 KiB: 10 becomes 1024
        // and 1,000,000 becomes 262,144.
        var perFileCap = Math.Clamp(OptionalInt(command.Params, "maxBytesPerFile") ?? 256 * 1024, 1024, 256 * 1024);
        // The total cap defaults to 1 MiB and is clamped to 1 KiB..1 MiB.
        var totalCap = Math.Clamp(OptionalInt(command.Params, "maxBytesTotal") ?? 1024 * 1024, 1024, 1024 * 1024);
        // The task is looked up before RunCore, so a missing id is reported directly as
        // INVALID_PARAMS.
        var feature = _backlog.GetFeatureById(id)
            ?? throw new MeshErrorException("INVALID_PARAMS", $"Feature not found: {id}");
        // Copied to a list so the shared body works on a snapshot of the paths.
        var paths = feature.SessionHistoryPaths.ToList();
        return RunCore(() => PipeApiServer.DumpTranscriptCore(id, paths, perFileCap, totalCap));
    }

    /// <summary>
    /// Published immediately for every phase completion, without going through the coalescing
    /// timer.
    /// </summary>
    private void HandlePhaseCompleted(string featureId, string phaseId, PhaseStatus status) =>
        EmitPoke("task.updated", new
        {
            id = featureId,
            phaseId,
            phaseStatus = status.ToString()
        });

    /// <summary>Schedules the coalesced <c>team.statusChanged</c> poke clients use to invalidate their
    /// next <c>team.getState</c>/<c>team.getTask</c> read. The payload is the orchestrator's state
    /// string; clients poll <c>team.getState</c> once per poke.</summary>
    private void ScheduleStatusPoke()
    {
        // Dispose may run while backlog events are still being raised; a disposed service arms
        // nothing.
        if (_disposed) return;

        // Only the thread that flips the flag 0 → 1 arms the one pending emit; every further
        // notification inside the same window piggybacks on that emit instead of spawning its own.
        if (Interlocked.Exchange(ref _statusPokePending, 1) == 0)
        {
            // Arms a single fire after the window. Changes at 0, 40 and 90 ms all land in one poke
            // at about 150 ms, and a change after the callback has reset the flag arms the next
            // one.
            try { _statusPokeTimer.Change(StatusCoalesceWindow, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { /* disposed between the check above and here */ }
        }
    }

    private void FireStatusPoke(object? _)
    {
        // Re-arm BEFORE emitting so a notification that lands mid-emit schedules the NEXT window
        // rather than being lost behind a flag that is about to reset anyway.
        Interlocked.Exchange(ref _statusPokePending, 0);
        // A disposed service still resets the flag but publishes nothing.
        if (_disposed) return;

        // The state is read when the timer fires, not when the change happened.
        EmitPoke("team.statusChanged", new
        {
            state = _orchestrator?.State.ToString() ?? "NotAvailable"
        });
    }

    /// <summary>
    /// Each event gets a fresh id. Corr and SessionId are null and Seq is 0 because these events
    /// answer no command and belong to no session.
    /// </summary>
    private void EmitPoke(string method, object payload)
    {
        _hub.Publish(new MeshEventFrame
        {
            EventId = Guid.NewGuid().ToString("N"),
            Corr = null,
            Seq = 0,
            SessionId = null,
            Ts = _clock().ToString("O"),
            From = _identity.MachineId,
            Method = method,
            Payload = payload
        });
    }

    /// <summary>
    /// Returns null for absent or non-object params, a missing property, or a non-string value such
    /// as a number or JSON null; an empty string comes back as "".
    /// </summary>
    private static string? OptionalString(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } el
            && el.TryGetProperty(name, out var prop)
            && prop.ValueKind == JsonValueKind.String)
        {
            return prop.GetString();
        }
        return null;
    }

    /// <summary>
    /// Only JSON numbers that fit an Int32 are returned; a numeric string like "5", a fractional
    /// value or one beyond Int32 range gives null.
    /// </summary>
    private static int? OptionalInt(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } el
            && el.TryGetProperty(name, out var prop)
            && prop.ValueKind == JsonValueKind.Number
            && prop.TryGetInt32(out var value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Only JSON true and false count; the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? OptionalBool(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } el
            && el.TryGetProperty(name, out var prop))
        {
            if (prop.ValueKind == JsonValueKind.True) return true;
            if (prop.ValueKind == JsonValueKind.False) return false;
        }
        return null;
    }

    /// <summary>
    /// Never returns null. Non-string items, empty strings and repeats are dropped, keeping
    /// first-seen order: ["a", 1, "", "b", "a"] becomes ["a", "b"].
    /// </summary>
    private static List<string> OptionalStringArray(JsonElement? @params, string name)
    {
        var list = new List<string>();
        if (@params is { ValueKind: JsonValueKind.Object } el
            && el.TryGetProperty(name, out var prop)
            && prop.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in prop.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) continue;
                var v = item.GetString();
                if (!string.IsNullOrEmpty(v) && !list.Contains(v)) list.Add(v);
            }
        }
        return list;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before unsubscribing, so a handler already running sees it and arms no
        // new poke.
        _disposed = true;

        _backlog.OnChanged -= _backlogChangedHandler;
        _backlog.OnExternalChange -= _backlogChangedHandler;

        if (_orchestrator != null)
        {
            // The null checks cover the handler fields that stay unset when no orchestrator was
            // given.
            if (_phaseCompletedHandler != null) _orchestrator.OnPhaseCompleted -= _phaseCompletedHandler;
            if (_orchestratorStateHandler != null) _orchestrator.OnStateChanged -= _orchestratorStateHandler;
        }

        // The timer is disposed last; a callback already queued still checks _disposed in
        // FireStatusPoke and publishes nothing.
        _statusPokeTimer.Dispose();
    }
}
