/*
 * Serves the pipe API requests for mesh machine listing and Team backlog tasks. The machine list
 * asks each online peer to describe itself, all at once and on a best-effort basis. Adding a task
 * checks every parameter first, then creates the feature, picks a planner and works out the
 * progress hint, all inside one UI-dispatcher callback. Listing tasks and reporting status also
 * read the backlog and orchestrator sessions through that dispatcher. The handlers share the
 * injected `_backlog`, `_uiDispatcher`, `_plannerProvider`, `_planningStarter`, `_settings` and
 * `_machineCallContext` fields and throw or degrade when one of them is absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// <c>mesh.machine_list</c>: lists the profile's machines with mesh reachability. Online
    /// peers other than this machine are asked to describe themselves; a failed describe
    /// leaves those fields empty.
    /// </summary>
    internal async Task<object> HandleMachineList(JsonElement p)
    {
        // Throws when no machine call context is wired. `selfId` stays null when the identity
        // can't be read, and that later decides both the warning and `isThisMachine`.
        var ctx = _machineCallContext ?? throw MachineAddressingUnavailable();
        var machines = ctx.Machines;
        var selfId = ctx.TryReadSelfIdentity()?.Item1;

        // With no machines, a warning is added only when the link is not "connected". The detail
        // goes in parentheses when present, and a connected link with zero machines returns an
        // empty list with no warning.
        if (machines.Count == 0)
        {
            var (linkState, linkDetail) = ctx.LinkState;
            if (linkState != "connected")
            {
                var warning = linkDetail == null
                    ? "machine list unavailable: mesh link is " + linkState
                    : $"machine list unavailable: mesh link is {linkState} ({linkDetail})";
                return new { machines = Array.Empty<object>(), warning };
            }
            return new { machines = Array.Empty<object>() };
        }

        // Every machine is described at the same time. `Task.WhenAll` keeps the input order, so
        // the rows follow the order of `ctx.Machines`.
        var rows = await Task.WhenAll(machines.Select(async m =>
        {
            var descriptor = SanitizePipeField(m.Descriptor);
            var sanitizedId = SanitizePipeField(m.MachineId);
            // A descriptor that is blank after sanitizing falls back to the sanitized id as the
            // display name.
            var displayName = string.IsNullOrWhiteSpace(descriptor) ? sanitizedId : descriptor;
            object? os = null;
            object? headlessVersion = null;
            object? capabilities = null;
            object? teamPipeline = null;

            // Offline machines and this machine keep null extra fields. When `selfId` is null,
            // every online machine is described, this one included.
            if (m.Online && m.MachineId != selfId)
            {
                try
                {
                    // Each describe has a fixed 10-second timeout and can't be cancelled by the
                    // caller. A throw or timeout is absorbed by the catch below.
                    var result = await ctx.SendCommandAsync(
                        "machine.describe", m.MachineId, null, TimeSpan.FromSeconds(10), CancellationToken.None)
                        .ConfigureAwait(false);
                    // The result must be Ok and convertible to a JSON object. Each field is then
                    // taken only when it has the expected JSON kind, so a wrongly typed field
                    // stays null instead of throwing.
                    if (result.Ok && TryAsElement(result.Data) is { ValueKind: JsonValueKind.Object } data)
                    {
                        if (data.TryGetProperty("os", out var osElement) && osElement.ValueKind == JsonValueKind.String)
                            os = osElement.GetString();
                        if (data.TryGetProperty("headlessVersion", out var versionElement) && versionElement.ValueKind == JsonValueKind.String)
                            headlessVersion = versionElement.GetString();
                        if (data.TryGetProperty("capabilities", out var capabilitiesElement) && capabilitiesElement.ValueKind == JsonValueKind.Array)
                        {
                            // Array entries that are not strings are dropped, for example ["a", 1,
                            // "b"] becomes ["a", "b"].
                            capabilities = capabilitiesElement.EnumerateArray()
                                .Where(x => x.ValueKind == JsonValueKind.String)
                                .Select(x => x.GetString())
                                .ToArray();
                        }
                        // Only a literal JSON true or false is accepted, so the string "true"
                        // leaves `teamPipeline` null.
                        if (data.TryGetProperty("teamPipeline", out var teamPipelineElement)
                            && teamPipelineElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        {
                            teamPipeline = teamPipelineElement.GetBoolean();
                        }
                    }
                }
                catch
                {
                    // Describe is best-effort; the machine is still listed without the extra fields.
                }
            }

            // `isThisMachine` compares the raw ids, while the emitted `machineId` is the sanitized
            // one.
            return new
            {
                machineId = sanitizedId,
                displayName,
                online = m.Online,
                isThisMachine = selfId != null && m.MachineId == selfId,
                lastSeenAt = m.LastSeenAt != null ? SanitizePipeField(m.LastSeenAt) : null,
                os,
                headlessVersion,
                capabilities,
                teamPipeline,
            };
        })).ConfigureAwait(false);

        // Both warnings are checked after all rows are built. The second is raised when an
        // identity was read but no machine in the list carries it.
        if (selfId == null)
            return new { machines = rows, warning = "this machine's identity could not be read; no row is marked isThisMachine" };
        if (!machines.Any(m => m.MachineId == selfId))
            return new { machines = rows, warning = "this machine's row was not found in the profile machine list" };
        return new { machines = rows };
    }

    /// <summary>
    /// Turns command result data into a JsonElement. An element passes through, any other object is
    /// serialized with `CompactJson`, and null input or a serialization failure gives null, which
    /// the caller treats as no data.
    /// </summary>
    private static JsonElement? TryAsElement(object? data)
    {
        if (data == null)
            return null;
        if (data is JsonElement element)
            return element;
        try
        {
            // Serializing as `object` uses the runtime type of `data`, so every public property of
            // the concrete result is included.
            return JsonSerializer.SerializeToElement<object>(data, CompactJson);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The normal add path: passing false lets the request's own `backlogOnly` flag decide.
    /// </summary>
    private Task<object> HandleTeamAddTask(JsonElement p) => HandleTeamAddTaskCore(p, false);

    /// <summary>
    /// Dependencies are checked before the feature is created, so a rejected list leaves the
    /// backlog untouched. The returned dependency list is the one `SetDependencies` accepted, and
    /// it is empty when none were requested.
    /// </summary>
    internal static (BacklogFeature Feature, IReadOnlyList<string> DependsOn) AddBacklogTaskCore(
        BacklogService backlog,
        string projectPath,
        string rawIdea,
        string createdByChatId,
        int priority,
        bool backlogOnly,
        string? handoffInstructions,
        List<string> dependsOn)
    {
        IReadOnlyList<string> acceptedDependencies = Array.Empty<string>();
        if (dependsOn.Count > 0)
        {
            var validation = ValidateNewFeatureDependencies(backlog, projectPath, dependsOn);
            // A rejection becomes an `ArgumentException` carrying the validator's reason, or a
            // generic message when it gives none.
            if (!validation.Accepted)
                throw new ArgumentException(validation.Reason ?? "The proposed dependencies are invalid.");
        }

        var feature = backlog.AddFeature(projectPath, rawIdea, createdByChatId, priority, backlogOnly, false);
        if (dependsOn.Count > 0)
            acceptedDependencies = backlog.SetDependencies(feature.Id, dependsOn).DependsOn;
        // Only null skips this step; an empty string is still written as the hand-off
        // instructions.
        if (handoffInstructions != null)
            backlog.ModifyFeature(feature.Id, x => x.HandoffInstructions = handoffInstructions);

        return (feature, acceptedDependencies);
    }

    /// <summary>
    /// Every parameter is checked before the dispatcher is touched, so bad input fails fast without
    /// any UI-thread work or backlog change.
    /// </summary>
    private async Task<object> HandleTeamAddTaskCore(JsonElement p, bool forceBacklogOnly)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");

        var rawIdea = GetString(p, "rawIdea");
        if (string.IsNullOrWhiteSpace(rawIdea))
            throw new ArgumentException("rawIdea is required and must not be blank");
        // The length limit is 50,000 characters, checked on the raw string before any other field
        // is read.
        if (rawIdea.Length > 50000)
            throw new ArgumentException("rawIdea exceeds maximum length of " + TeamTaskLimits.MaxRawIdeaLengthText + " characters");

        var projectPath = GetString(p, "projectPath") ?? throw new ArgumentException("projectPath is required");

        // Priority defaults to 100 when absent, and the allowed range is 1 to 1000 inclusive.
        var priority = GetInt(p, "priority", 100);
        if (priority < 1 || priority > 1000)
            throw new ArgumentException("Priority must be between 1 and 1000");

        var createdByChatId = GetString(p, "createdByChatId")
            ?? throw new ArgumentException("createdByChatId is required — pass the chat ID that should receive the completion notification (see iml-api preamble: 'Current chat ID: ...').");
        if (createdByChatId.Length > 200)
            throw new ArgumentException("createdByChatId exceeds maximum length of 200 characters");

        // `forceBacklogOnly` overrides the request, so a forced call always parks the task
        // whatever the caller sent.
        var backlogOnly = forceBacklogOnly || GetBool(p, "backlogOnly", false);

        var handoffInstructions = GetString(p, "handoffInstructions");
        if (handoffInstructions != null && handoffInstructions.Length > 10000)
            throw new ArgumentException("handoffInstructions exceeds maximum length of 10,000 characters");

        var dependsOn = GetStringArray(p, "dependsOn");

        if (!Guid.TryParse(createdByChatId, out var chatGuid))
            throw new ArgumentException("createdByChatId must be a valid GUID");
        // The id is rewritten in canonical "D" form (lower-case, hyphenated, no braces), so the
        // same chat given with braces or upper case is stored identically.
        createdByChatId = chatGuid.ToString("D");

        // The value returned by `ValidateProjectPath` replaces the input, and all later path
        // comparisons and backlog calls use it.
        projectPath = ValidateProjectPath(projectPath, "projectPath");

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        // Planner choice, backlog mutation and the progress calculation all run inside this single
        // dispatcher callback.
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            // The active-tab planner is kept only when it has a working directory equal to the
            // requested project. Otherwise the app-lifetime starter below is used.
            var planner = _plannerProvider?.Invoke();
            var workingDirectory = planner?.WorkingDirectory;
            if (planner != null && workingDirectory == null)
                planner = null;

            if (planner != null)
            {
                try
                {
                    // Both paths are compared as full paths, ignoring case. `GetFullPath` can
                    // throw on a malformed path, and that also falls back to the app-lifetime
                    // planner.
                    var plannerPath = Path.GetFullPath(workingDirectory!);
                    var requestedPath = Path.GetFullPath(projectPath);
                    if (!string.Equals(plannerPath, requestedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        CoreDiagnostics.Log("PIPE_API", "Active tab planner targets different project, deferring to app-lifetime planner");
                        planner = null;
                    }
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("PIPE_API", "Path comparison failed (" + ex.Message + "), skipping active-tab auto-plan");
                    planner = null;
                }
            }

            // A dependency rejection thrown here escapes the callback before any planning begins.
            var (feature, acceptedDependencies) = AddBacklogTaskCore(
                backlog, projectPath, rawIdea, createdByChatId, priority, backlogOnly, handoffInstructions, dependsOn);

            bool planningStarted;
            if (planner != null)
            {
                // The active-tab planner is started unconditionally once the feature is marked as
                // planning.
                backlog.MarkPlanningActive(feature.Id);
                planner.StartPlanning(feature, null);
                planningStarted = true;
            }
            else
            {
                var planningStarter = _planningStarter;
                if (planningStarter != null)
                {
                    // The app-lifetime starter is skipped when planning is already active for this
                    // feature anywhere. The response still reports `planningStarted` as true,
                    // because some planner owns it.
                    if (!backlog.IsPlanningActiveAnywhere(feature.Id))
                    {
                        backlog.MarkPlanningActive(feature.Id);
                        planningStarter.StartPlanning(feature, null);
                    }
                    planningStarted = true;
                }
                else
                {
                    // With no planner of either kind, `planningStarted` is false and the task
                    // waits for the planning sweep.
                    CoreDiagnostics.Log("PIPE_API", "No planner wired (active-tab or app-lifetime); feature " + feature.Id + " left to the planning sweep");
                    planningStarted = false;
                }
            }

            // For backlog-only tasks, auto-start and the next-step text are overridden, but the
            // orchestrator state is still reported.
            var (willAutoStart, orchestratorState, nextStep) = ResolveAddTaskProgress(projectPath, planningStarted);
            if (backlogOnly)
            {
                willAutoStart = false;
                nextStep = "Planned and parked in backlog; promote via the Team panel Add to Queue when ready.";
            }

            return new
            {
                id = feature.Id,
                status = feature.Status.ToString(),
                dependsOn = acceptedDependencies.ToArray(),
                willAutoStart,
                orchestratorState,
                nextStep,
                planningStarted,
            };
        });
    }

    /// <summary>
    /// The state is "NotAvailable" with no orchestrator, and the first matching project session's
    /// state otherwise. `NoWorkerForProjectState` is used when no session matches or the session's
    /// state is null. Auto-start counts as on when settings are missing.
    /// </summary>
    private (bool WillAutoStart, string OrchestratorState, string NextStep) ResolveAddTaskProgress(string projectPath, bool inlinePlanningStarted)
    {
        var orchestrators = SnapshotOrchestrators();
        var autoStartEnabled = _settings?.AutoStartTeamTasks ?? true;
        var hasOrchestrator = orchestrators.Count > 0;
        var orchestratorState = "NotAvailable";

        if (hasOrchestrator)
        {
            var projectSessions = orchestrators
                .SelectMany(o => o.GetAllSessionSnapshots())
                .Where(s => PathKeyEquals(s.ProjectPath, projectPath))
                .ToList();
            orchestratorState = projectSessions.Count > 0
                ? projectSessions[0].State ?? NoWorkerForProjectState
                : NoWorkerForProjectState;
        }

        // `externalPickupPossible` is passed as false, so with no orchestrator the result is
        // always the "No Team tab is open" message.
        var (decidedAutoStart, nextStep) = DecideAutoStart(orchestratorState, autoStartEnabled, hasOrchestrator, inlinePlanningStarted, false);
        // The first orchestrator that gives a non-null answer decides, and later ones are not
        // consulted.
        var wouldStart = orchestrators
            .Select(o => o.WouldProjectAutoStart(projectPath))
            .FirstOrDefault(r => r.HasValue);

        return (ResolveWillAutoStart(decidedAutoStart, wouldStart), orchestratorState, nextStep);
    }

    /// <summary>
    /// True when the decision is true or an orchestrator says it would start. For example (false,
    /// true) gives true, while (false, null) and (false, false) give false.
    /// </summary>
    internal static bool ResolveWillAutoStart(bool decidedAutoStart, bool? wouldStart) =>
        decidedAutoStart || wouldStart.GetValueOrDefault();

    /// <summary>
    /// Maps an orchestrator state and flags to the auto-start answer and the user-facing next-step
    /// text.
    /// </summary>
    internal static (bool WillAutoStart, string NextStep) DecideAutoStart(
        string orchestratorState,
        bool autoStartEnabled,
        bool hasOrchestrator,
        bool inlinePlanningStarted,
        bool externalPickupPossible = false)
    {
        if (!hasOrchestrator)
        {
            if (!externalPickupPossible)
                return (false, "No Team tab is open — open or assign the project in a tab for this task to run.");
            return (false, "No Team orchestrator is active in this process — the task is saved to the backlog and will run when an orchestrator on the mesh picks it up. No user action needed now.");
        }

        // Running, WaitingForWork and both resumable pauses report true whatever the setting, and
        // Soft or Hard paused report false. Stopped, no-worker and unknown states depend on
        // `autoStartEnabled`.
        switch (orchestratorState)
        {
            case "Running":
            case "WaitingForWork":
                return (true, inlinePlanningStarted
                    ? "Planning has started; the orchestrator will carry the task through automatically. No user action needed."
                    : "The orchestrator is active and will start this task automatically. No user action needed.");
            case "PausedForLimit":
                return (true, "The orchestrator is paused on the reserved-budget limit; it resumes on its own once the usage window resets (this can take a while). No user action needed.");
            case "PausedForOffline":
                return (true, "The orchestrator is paused because there is no internet connection; it resumes automatically once connectivity is restored. No user action needed.");
            case "SoftPaused":
                return (false, "The orchestrator is finishing its current task and then pausing — resume it from the Orchestrator menu for this task to run.");
            case "HardPaused":
                return (false, "The orchestrator is paused — resume it from the Orchestrator menu for this task to run.");
            case "Stopped":
                if (!autoStartEnabled)
                    return (false, "Auto-start is off and the orchestrator is stopped — press Run in the Orchestrator menu (or enable auto-start) for this task to run.");
                return (true, "Auto-start is on — the orchestrator will start this task automatically. No user action needed.");
            case NoWorkerForProjectState:
                if (!autoStartEnabled)
                    return (false, "Auto-start is off — planning runs automatically, but the task then waits at the queue until you press Run in the Orchestrator menu (or enable auto-start).");
                return (true, "A Team tab is open — this task starts on its own: the global planner picks it up automatically (within ~60s) and an on-demand worker then runs it. No user action needed.");
            default:
                if (!autoStartEnabled)
                    return (false, "Auto-start is off — press Run in the Orchestrator menu for this task to run.");
                return (true, "The orchestrator will pick up this task automatically. No user action needed.");
        }
    }

    /// <summary>
    /// Groups features by project path, with null becoming "", and then by id, using ordinal
    /// comparison. A duplicate id within one project keeps its first occurrence.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, BacklogFeature>> BuildProjectLookups(IEnumerable<BacklogFeature> features)
    {
        var lookups = new Dictionary<string, Dictionary<string, BacklogFeature>>(StringComparer.Ordinal);
        foreach (var feature in features)
        {
            var key = feature.ProjectPath ?? "";
            if (!lookups.TryGetValue(key, out var lookup))
            {
                lookup = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
                lookups[key] = lookup;
            }
            lookup.TryAdd(feature.Id, feature);
        }
        return lookups;
    }

    /// <summary>
    /// An unknown project gets the shared `EmptyProjectLookup` instance, so callers must treat the
    /// result as read-only.
    /// </summary>
    internal static Dictionary<string, BacklogFeature> ProjectLookupFor(
        Dictionary<string, Dictionary<string, BacklogFeature>> lookups, string? projectPath) =>
        lookups.TryGetValue(projectPath ?? "", out var lookup) ? lookup : EmptyProjectLookup;

    internal async Task<object> HandleTeamListTasks(JsonElement p)
    {
        var backlog = _backlog ?? throw new InvalidOperationException("BacklogService not available");

        var projectPath = GetString(p, "projectPath");
        if (projectPath != null)
            projectPath = ValidateProjectPath(projectPath, "projectPath");

        var statusText = GetString(p, "status");

        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            throw new InvalidOperationException("Application dispatcher not available");

        FeatureStatus? statusFilter = null;
        if (statusText != null)
        {
            // Parsing ignores case, and a bad value lists every valid status name in the error.
            if (!Enum.TryParse<FeatureStatus>(statusText, true, out var parsed))
                throw new ArgumentException("Invalid status filter: '" + statusText + "'. Valid values: " + string.Join(", ", Enum.GetNames<FeatureStatus>()));
            statusFilter = parsed;
        }

        var capturedProjectPath = projectPath;
        var capturedStatus = statusFilter;
        return await uiDispatcher.InvokeAsync(() =>
        {
            List<BacklogFeature> features;
            // Only the combination of project and status uses the backlog's status query. Every
            // other combination loads features and filters them in memory.
            if (capturedProjectPath != null && capturedStatus.HasValue)
            {
                features = backlog.GetFeaturesByStatus(capturedProjectPath, capturedStatus.Value);
            }
            else
            {
                features = backlog.GetFeatures(capturedProjectPath);
                if (capturedStatus.HasValue)
                    features = features.Where(f => f.Status == capturedStatus.Value).ToList();
            }

            // Dependency satisfaction needs every project feature, not just the filtered ones.
            var lookupSource = capturedStatus.HasValue ? backlog.GetFeatures(capturedProjectPath) : features;
            // Lookups are kept per project, so each feature's dependencies are resolved only
            // against features of its own project.
            var lookups = BuildProjectLookups(lookupSource);

            return features.Select(f => new
            {
                id = f.Id,
                title = f.Title,
                rawIdea = TeamTaskLimits.TruncateForRemote(f.RawIdea, 2000),
                status = f.Status.ToString(),
                needsTriage = f.NeedsTriage,
                priority = f.Priority,
                queueOrder = f.QueueOrder,
                projectPath = f.ProjectPath,
                phaseCount = f.Phases.Count,
                createdAt = f.CreatedAt,
                dependsOn = f.DependsOn.ToArray(),
                unsatisfiedDependencies = DependencyGraph.UnsatisfiedDependencies(f, ProjectLookupFor(lookups, f.ProjectPath)).ToArray(),
            }).ToArray();
        });
    }

    /// <summary>
    /// Returns "NotAvailable" without a `projects` field when there is no dispatcher, and with an
    /// empty `projects` array when there are no orchestrators.
    /// </summary>
    internal async Task<object> HandleTeamStatus(JsonElement p)
    {
        var uiDispatcher = _uiDispatcher;
        if (uiDispatcher == null || !uiDispatcher.IsAvailable)
            return new { state = "NotAvailable", isRunning = false, isPaused = false };

        // The orchestrator list is captured before dispatching, and the session snapshots are then
        // read on the UI thread.
        var orchestrators = SnapshotOrchestrators();
        return await uiDispatcher.InvokeAsync<object>(() =>
        {
            if (orchestrators.Count == 0)
                return new { state = "NotAvailable", isRunning = false, isPaused = false, projects = Array.Empty<object>() };

            // One row per project; a running session wins over an idle one for the same project.
            var sessions = new List<(string State, bool SessionRunning, bool Paused, bool SoftPausePending, string FeatureId, string Phase, string ProjectPath)>();
            foreach (var session in orchestrators.SelectMany(o => o.GetAllSessionSnapshots()))
            {
                // The first session seen for a project is kept, unless a later running session
                // replaces an idle one. Of two running sessions, the first stays.
                var index = sessions.FindIndex(d => PathKeyEquals(d.ProjectPath, session.ProjectPath));
                if (index < 0)
                    sessions.Add(session);
                else if (session.SessionRunning && !sessions[index].SessionRunning)
                    sessions[index] = session;
            }

            var projects = sessions.Select(s => new
            {
                projectPath = s.ProjectPath,
                state = s.State,
                isRunning = s.SessionRunning,
                isPaused = s.Paused,
                currentTaskId = s.FeatureId,
                currentTaskTitle = s.FeatureId == null ? null : _backlog?.GetFeatureById(s.FeatureId)?.Title,
            }).ToArray();

            // `isPaused` is reported true only when no project is running, so the two flags are
            // never both true.
            var state = AggregateOrchestratorState(orchestrators);
            var isRunning = projects.Any(x => x.isRunning);
            var isPaused = !isRunning && projects.Any(x => x.isPaused);
            return new { state, isRunning, isPaused, projects };
        });
    }

    /// <summary>
    /// Builds the dependency lookup for a single task, returning an empty lookup when it has no
    /// dependencies. Without a project path, each dependency is fetched by id and missing ones are
    /// skipped; otherwise every feature of the task's project is included.
    /// </summary>
    private static Dictionary<string, BacklogFeature> BuildGetTaskDepLookup(BacklogService backlog, BacklogFeature subject)
    {
        var lookup = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        if (subject.DependsOn.Count == 0)
            return lookup;

        if (string.IsNullOrEmpty(subject.ProjectPath))
        {
            foreach (var dependencyId in subject.DependsOn)
            {
                var dependency = backlog.GetFeatureById(dependencyId);
                if (dependency != null)
                    lookup.TryAdd(dependencyId, dependency);
            }
            return lookup;
        }

        foreach (var feature in backlog.GetFeatures(subject.ProjectPath))
            lookup.TryAdd(feature.Id, feature);
        return lookup;
    }
}
