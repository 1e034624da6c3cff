/*
 * Serves the orchestrator commands of the pipe server. Each handler reads its parameters from a
 * JsonElement, chooses a TeamOrchestratorService from the list SnapshotOrchestrators returns, and
 * runs the work inside the UI dispatcher's InvokeAsync, returning an anonymous object as the
 * reply. Orchestrators are chosen in one of two ways. InvokeOrchestratorResolved requires a
 * projectPath matching a configured working directory, unless exactly one orchestrator is
 * registered and no path is given. InvokeSharedDispatcher also accepts an instance that has the
 * project waiting for a slot or among its freeze-diagnostic workers. The static Core methods take
 * an orchestrator directly and build the replies, so they run without pipe or dispatcher. Tail
 * reads a day's stream log from disk and falls back to session snapshots; activity, sub-chat and
 * escalation listings close the class.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Services
{
    public sealed partial class PipeApiServer : IDisposable
    {
        /// <summary>
        /// Picks exactly one orchestrator for a command and returns whatever action produces for
        /// it. The dispatcher check and the registry snapshot happen on the calling thread, while
        /// the choice and action run inside the dispatcher callback. Example: with two registered
        /// orchestrators and no projectPath in p, the callback throws "projectPath required" and
        /// lists both configured directories.
        /// </summary>
        private async Task<object?> InvokeOrchestratorResolved(
            JsonElement p,
            Func<TeamOrchestratorService, object?> action)
        {
            // The field is read once into a local, so the availability check and the later
            // InvokeAsync use the same dispatcher instance.
            var dispatcher = _uiDispatcher;
            if (dispatcher == null || !dispatcher.IsAvailable)
                throw new InvalidOperationException("UI dispatcher not available");
            // Null or empty when the request carries no projectPath; both cases take the no-path
            // branches below.
            var projectPath = GetString(p, "projectPath");
            // Taken before dispatching, so the diagnostic log's count and the selection inside the
            // callback see the same list.
            var orchestrators = SnapshotOrchestrators();
            // TEAM real-instrumentation — dispatcher-resolution log: records which orchestrator
            // instance served a command.
            CoreDiagnostics.Log("ORCH_REGISTRY",
                $"Resolve server=#{RuntimeHelpers.GetHashCode(this)} count={orchestrators.Count} " +
                $"projectPath={(string.IsNullOrEmpty(projectPath) ? "<none>" : projectPath)}");
            return await dispatcher.InvokeAsync(() =>
            {
                // An empty registry fails here even when a projectPath was supplied.
                if (orchestrators.Count == 0)
                    throw new InvalidOperationException("Orchestrator not available");
                TeamOrchestratorService? orch;
                if (!string.IsNullOrEmpty(projectPath))
                {
                    // An explicit path is strict: only a ConfiguredWorkingDirectory equal under
                    // PathKeyEquals qualifies, and a miss throws even when just one orchestrator
                    // is registered. The error names every available directory.
                    orch = orchestrators.FirstOrDefault(o => PathKeyEquals(o.ConfiguredWorkingDirectory, projectPath))
                        ?? throw new InvalidOperationException(
                            $"No orchestrator for projectPath '{projectPath}'; available: {AvailablePaths(orchestrators)}");
                }
                else if (orchestrators.Count == 1)
                {
                    // No path and a single registered orchestrator: that one serves the command.
                    orch = orchestrators[0];
                }
                else
                {
                    // No path with two or more orchestrators is ambiguous, so the command is
                    // refused instead of guessing.
                    throw new InvalidOperationException(
                        $"projectPath required; available: {AvailablePaths(orchestrators)}");
                }

                return action(orch);
            });
        }

        private static string AvailablePaths(IReadOnlyList<TeamOrchestratorService> orchestrators) =>
            string.Join(", ", orchestrators.Select(o => o.ConfiguredWorkingDirectory ?? "<none>"));

        /// <summary>orchestrator_start core — testable without the pipe/dispatcher plumbing.</summary>
        internal static object? OrchestratorStartCore(TeamOrchestratorService orch)
        {
            // State is read after Start returns, so the reply shows the state Start left behind.
            orch.Start();
            return new { ok = true, state = orch.State.ToString() };
        }

        /// <summary>orchestrator_status core. lastControl exposes the most recent operator control
        /// action; null when no control action has been handled.</summary>
        internal static object? OrchestratorStatusCore(TeamOrchestratorService orch)
        {
            // State, freeze diagnostics and the last control action are read one after another
            // from the same orchestrator to build one reply.
            return new
            {
                ok = true,
                state = orch.State.ToString(),
                freezeDiagnostics = BuildFreezeDiagnostics(orch),
                lastControl = BuildLastControl(orch),
            };
        }

        /// <summary>
        /// The source string is handed to the orchestrator with the stop; the pipe handlers pass
        /// "pipe:" plus their own method name.
        /// </summary>
        internal static object? OrchestratorStopCore(TeamOrchestratorService orch, string source)
        {
            orch.Stop(source);
            return new { ok = true, state = orch.State.ToString(), freezeDiagnostics = BuildFreezeDiagnostics(orch) };
        }

        internal static object? OrchestratorSoftPauseCore(TeamOrchestratorService orch, string source)
        {
            orch.SoftPause(source);
            // isSoftPausePending reports IsSoftPauseRequested as read right after SoftPause, so a
            // caller can tell a pending soft pause from one already in effect.
            return new { ok = true, state = orch.State.ToString(), isSoftPausePending = orch.IsSoftPauseRequested };
        }

        internal static object? OrchestratorHardPauseCore(TeamOrchestratorService orch, string source)
        {
            orch.HardPause(source);
            return new { ok = true, state = orch.State.ToString(), freezeDiagnostics = BuildFreezeDiagnostics(orch) };
        }

        internal static object? OrchestratorResumeCore(TeamOrchestratorService orch, string source)
        {
            orch.Resume(source);
            return new { ok = true, state = orch.State.ToString() };
        }

        /// <summary>
        /// Three calls in a fixed order: the pending soft-pause request is cleared, a soft-paused
        /// state is resumed, then Resume runs with the source. Only the last call receives the
        /// source, and the reply also names the orchestrator's configured directory.
        /// </summary>
        internal static object? OrchestratorForceResumeCore(TeamOrchestratorService orch, string source)
        {
            orch.ClearPendingSoftPause();
            orch.ResumeIfSoftPaused();
            orch.Resume(source);
            return new { ok = true, projectPath = orch.ConfiguredWorkingDirectory, state = orch.State.ToString() };
        }

        internal static object? OrchestratorExtendReviewCore(TeamOrchestratorService orch, string featureId, string phaseId)
        {
            // The orchestrator's Ok and Reason are passed through unchanged, so a refused
            // extension comes back as ok=false with a reason rather than as an exception.
            var result = orch.ExtendPhaseReview(featureId, phaseId);
            return new { ok = result.Ok, reason = result.Reason };
        }

        internal static object? OrchestratorHardResetStuckCore(TeamOrchestratorService orch, string featureId)
        {
            // The reply echoes featureId and whether HardResetStuckFeature found it; it carries no
            // ok field.
            var found = orch.HardResetStuckFeature(featureId);
            return new { featureId, found };
        }

        // ---- ProjectRuntimeState operator-control commands ----
        // Per-project hard/soft pause, resume and stop, plus a per-project status probe. Thin
        // adapters over the TeamOrchestratorService primitives; mode is the wire default hard.

        internal static object? OrchestratorPauseProjectCore(
            TeamOrchestratorService orch, string projectPath, string mode, string source)
        {
            // Any mode other than "soft" takes the hard path; HandleOrchestratorPauseProject has
            // already narrowed mode to "soft" or "hard".
            if (mode == "soft")
                orch.SoftPauseProject(projectPath, source);
            else
                orch.HardPauseProject(projectPath, source);
            // State is the per-project state read after the pause, while isUserPaused is the
            // orchestrator-wide flag.
            return new { ok = true, projectPath, mode, state = orch.GetProjectState(projectPath).ToString(),
                isUserPaused = orch.IsUserPaused, lastControl = BuildLastControl(orch) };
        }

        internal static object? OrchestratorResumeProjectCore(TeamOrchestratorService orch, string projectPath)
        {
            // started carries StartOrResumeProject's result. The reply sends the same IsUserPaused
            // value under two names, isProjectPaused and isUserPaused.
            var started = orch.StartOrResumeProject(projectPath);
            var isUserPaused = orch.IsUserPaused;
            return new { ok = true, projectPath, started,
                isProjectPaused = isUserPaused,
                isUserPaused,
                state = orch.GetProjectState(projectPath).ToString(),
                isWaitingForSlot = orch.IsProjectWaitingForSlot(projectPath), lastControl = BuildLastControl(orch) };
        }

        internal static object? OrchestratorStopProjectCore(TeamOrchestratorService orch, string projectPath, string source)
        {
            // The reply adds the StopProjectNotAtomicNote text under atomicityNote next to the
            // post-stop project state.
            orch.StopProject(projectPath, source);
            // isUserPaused deliberately NOT exposed (2026-07-07): it is HOST-global, so exposing it
            // here would tempt MT/remote-control clients to act on it per-project, undoing this very
            // method's blast-radius containment. It remains available via orchestrator_project_status.
            return new { ok = true, projectPath, state = orch.GetProjectState(projectPath).ToString(),
                atomicityNote = StopProjectNotAtomicNote,
                lastControl = BuildLastControl(orch) };
        }

        internal static object? OrchestratorProjectStatusCore(TeamOrchestratorService orch, string projectPath)
        {
            // Picks the first freeze-diagnostics worker whose ProjectPath matches, shaped like the
            // worker rows of BuildFreezeDiagnostics. FirstOrDefault over these anonymous objects
            // gives null when no worker matches.
            var runtimeFlags = orch.GetFreezeDiagnostics().Workers
                .Where(w => PathKeyEquals(w.ProjectPath, projectPath))
                .Select(w => new
                {
                    projectPath = w.ProjectPath,
                    state = w.State.ToString(),
                    limitResumeTimerArmed = w.LimitResumeTimerArmed,
                    limitRetryTimerArmed = w.LimitRetryTimerArmed,
                    transportRetryTimerArmed = w.TransportRetryTimerArmed,
                    internetRetryTimerArmed = w.InternetRetryTimerArmed,
                })
                .FirstOrDefault();
            // The per-project fields come from project-scoped queries; only isUserPaused and
            // lastControl describe the whole orchestrator.
            return new
            {
                ok = true,
                projectPath,
                state = orch.GetProjectState(projectPath).ToString(),
                softPausePending = orch.IsProjectSoftPausePendingWhileRunning(projectPath),
                isWaitingForSlot = orch.IsProjectWaitingForSlot(projectPath),
                // Context only — on a shared host this flag is not actionable for THIS project;
                // resume via orchestrator_resume_project, never an unscoped orchestrator_resume.
                isUserPaused = orch.IsUserPaused,
                // Freeze/limit liveness flags of this project's worker. null = no freeze data for
                // the path.
                projectFreeze = runtimeFlags,
                lastControl = BuildLastControl(orch),
            };
        }

        /// <summary>
        /// Builds the active-session reply across all registered orchestrators; an empty list
        /// throws. Example: if orchestrator A reports path X with running=false and B reports X
        /// with running=true, B's snapshot replaces A's. If both or neither are running, the one
        /// seen first stays.
        /// </summary>
        internal static object? OrchestratorGetActiveSessionCore(IReadOnlyList<TeamOrchestratorService> orchestrators)
        {
            if (orchestrators.Count == 0)
                throw new InvalidOperationException("Orchestrator not available");
            // Top-level state/sessionId/isSoftPause* stay pinned to orchestrators[0]
            // for byte compatibility with the single-orchestrator reply. When N>1
            // independent orchestrators are live in this desktop process, fold every
            // host snapshot into activeSessions[], keyed by projectPath. Per
            // path keep the snapshot that has isSessionRunning=true.
            var activeSessions = new List<(string State, bool SessionRunning, bool Paused, bool SoftPausePending, string? FeatureId, string Phase, string? ProjectPath)>();
            // The loop variable is a session snapshot tuple, not an orchestrator. Snapshots are
            // visited in registry order and then in each orchestrator's own order, and this order
            // decides which entry is kept on ties.
            foreach (var orch in orchestrators.SelectMany(o => o.GetAllSessionSnapshots()))
            {
                // Linear search by path; each distinct path keeps a single entry in
                // activeSessions.
                var existing = activeSessions.FindIndex(s => PathKeyEquals(s.ProjectPath, orch.ProjectPath));
                if (existing < 0)
                {
                    activeSessions.Add(orch);
                    continue;
                }

                // Replacement happens only when the newcomer is running and the kept entry is not,
                // so the first running snapshot for a path wins.
                if (orch.SessionRunning && !activeSessions[existing].SessionRunning)
                    activeSessions[existing] = orch;
            }
            var activeSessionsSnapshot = activeSessions.Select(s => new
            {
                state = s.State,
                isSessionRunning = s.SessionRunning,
                isPaused = s.Paused,
                isSoftPausePending = s.SoftPausePending,
                currentFeatureId = s.FeatureId,
                currentPhase = s.Phase,
                projectPath = s.ProjectPath,
            }).ToArray();
            // The top-level fields come from orchestrators[0].GetSessionSnapshot() on its own,
            // independent of the merging above. They can therefore differ from the activeSessions
            // entry for the same path.
            var orch0 = orchestrators[0].GetSessionSnapshot();
            return new
            {
                state = orch0.State.ToString(),
                isSessionRunning = orch0.SessionRunning,
                isPaused = orch0.Paused,
                isSoftPausePending = orch0.SoftPausePending,
                currentFeatureId = orch0.FeatureId,
                currentPhase = orch0.Phase.ToString(),
                projectPath = orch0.ProjectPath,
                activeSessions = activeSessionsSnapshot,
            };
        }

        /// <summary>
        /// Unlike the active-session reply, no merging and no throw: every snapshot of every
        /// orchestrator becomes a row. An empty registry yields registeredProjects=0, workerCount=0
        /// and an empty array.
        /// </summary>
        internal static object? OrchestratorListWorkersCore(IReadOnlyList<TeamOrchestratorService> orchestrators)
        {
            // An operator-facing snapshot of EVERY live orchestrator worker, so a
            // single-slot cap no longer hides the 2nd/3rd parallel sessions. Host-global (the shared
            // worker cap spans all projects).
            var workerRows = new List<object>();
            for (int i = 0; i < orchestrators.Count; i++)
            {
                // The orchestrator's configured directory is kept next to each worker's own
                // ProjectPath, so a row shows both which registry entry reported it and which
                // project the worker runs.
                var projectPath = orchestrators[i].ConfiguredWorkingDirectory;
                foreach (var w in orchestrators[i].GetAllSessionSnapshots())
                {
                    workerRows.Add(new
                    {
                        orchestratorIndex = i,
                        projectPath,
                        workerProjectPath = w.ProjectPath,
                        state = w.State,
                        isSessionRunning = w.SessionRunning,
                        isPaused = w.Paused,
                        isSoftPausePending = w.SoftPausePending,
                        featureId = w.FeatureId,
                        phase = w.Phase,
                    });
                }
            }
            return new { registeredProjects = orchestrators.Count, workerCount = workerRows.Count,
                workers = workerRows.ToArray() };
        }

        internal static List<string> OrchestratorTailSnapshotLines(TeamOrchestratorService orch)
        {
            return orch.GetAllSessionSnapshots()
                .Select(s => (string)($"project={s.ProjectPath ?? "<none>"} state={s.State} phase={s.Phase} " +
                          $"feature={s.FeatureId ?? "-"} running={s.SessionRunning} paused={s.Paused}"))
                .ToList();
        }

        internal Task<object?> HandleOrchestratorStart(JsonElement p) => InvokeOrchestratorResolved(p, orch => OrchestratorStartCore(orch));

        /// <summary>
        /// Deconstructs the GetFreezeDiagnostics tuple. The manager state and each worker state
        /// become strings, and each worker's four timer flags are copied through.
        /// </summary>
        private static object BuildFreezeDiagnostics(TeamOrchestratorService orch)
        {
            var (managerState, activeSessions, paused, workers) = orch.GetFreezeDiagnostics();
            return new
            {
                managerState = managerState.ToString(),
                activeSessions,
                paused,
                workers = workers.Select(w => new
                {
                    projectPath = w.ProjectPath,
                    state = w.State.ToString(),
                    limitResumeTimerArmed = w.LimitResumeTimerArmed,
                    limitRetryTimerArmed = w.LimitRetryTimerArmed,
                    transportRetryTimerArmed = w.TransportRetryTimerArmed,
                    internetRetryTimerArmed = w.InternetRetryTimerArmed,
                }).ToArray(),
            };
        }

        /// <summary>The most recent operator control action on this orchestrator,
        /// serialized for the command responses — verb + source + utc round-trip timestamp + the
        /// project it targeted. Null when no control action was handled since the orchestrator was
        /// constructed.</summary>
        private static object? BuildLastControl(TeamOrchestratorService orch)
        {
            // The property pattern makes a null result yield null. Otherwise utcTime is written in
            // the "o" round-trip format with the invariant culture, so the text does not depend on
            // the host's locale.
            var last = orch.GetLastControlAction();
            if (last is not { } action) return null;
            return new
            {
                verb = action.Verb,
                source = action.Source,
                utcTime = action.UtcTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                projectPath = action.ProjectPath,
            };
        }

        internal Task<object?> HandleOrchestratorStatus(JsonElement p) => InvokeOrchestratorResolved(p, orch => OrchestratorStatusCore(orch));

        /// <summary>
        /// Each control handler passes its own "pipe:" source string, which the orchestrator
        /// receives with the control call.
        /// </summary>
        internal Task<object?> HandleOrchestratorStop(JsonElement p) => InvokeOrchestratorResolved(p, orch => OrchestratorStopCore(orch, "pipe:HandleOrchestratorStop"));

        private Task<object?> HandleOrchestratorSoftPause(JsonElement p) => InvokeOrchestratorResolved(p, orch => OrchestratorSoftPauseCore(orch, "pipe:HandleOrchestratorSoftPause"));

        internal Task<object?> HandleOrchestratorHardPause(JsonElement p) => InvokeOrchestratorResolved(p, orch => OrchestratorHardPauseCore(orch, "pipe:HandleOrchestratorHardPause"));

        private Task<object?> HandleOrchestratorResume(JsonElement p) => InvokeOrchestratorResolved(p, orch => OrchestratorResumeCore(orch, "pipe:HandleOrchestratorResume"));

        // ---- ProjectRuntimeState operator-control handlers ----
        // Bind through InvokeSharedDispatcher: unlike the orchestrator_start/stop/soft_pause/
        // hard_pause/resume/status family (which resolve STRICTLY via InvokeOrchestratorResolved), a call
        // whose projectPath matches no configured orchestrator is still delivered when only one is
        // registered, and with several goes to the one that knows the project —
        // so pausing/resuming/stopping a project that is still queued waiting for a worker slot is
        // delivered, instead of being rejected as "No orchestrator for projectPath".
        private async Task<object?> InvokeSharedDispatcher(string? projectPath, Func<TeamOrchestratorService, object?> action)
        {
            // Same dispatcher guard and registry snapshot as InvokeOrchestratorResolved, but the
            // selection rule inside the callback differs.
            var dispatcher = _uiDispatcher;
            if (dispatcher == null || !dispatcher.IsAvailable)
                throw new InvalidOperationException("UI dispatcher not available");
            var orchestrators = SnapshotOrchestrators();
            // TEAM real-instrumentation — see the twin in InvokeOrchestratorResolved; the resolved
            // orchestrator can differ PER REQUEST on this path, so this line is what distinguishes
            // which registered instance served the command.
            CoreDiagnostics.Log("ORCH_REGISTRY",
                $"Shared server=#{RuntimeHelpers.GetHashCode(this)} count={orchestrators.Count} " +
                $"projectPath={(string.IsNullOrEmpty(projectPath) ? "<none>" : projectPath)}");
            return await dispatcher.InvokeAsync(() =>
            {
                if (orchestrators.Count == 0)
                    throw new InvalidOperationException("Orchestrator not available");
                TeamOrchestratorService? orch;
                // With exactly one orchestrator, it serves the request whatever projectPath says,
                // even a path it does not know.
                if (orchestrators.Count == 1)
                {
                    orch = orchestrators[0];
                }
                else
                {
                    // 2+ orchestrators: a blind FirstOrDefault is exactly the cross-mutation wrong-surface
                    // claim the release review flagged (whichever instance happened to register first
                    // could flip a DIFFERENT project's pause state). Prefer the instance that genuinely
                    // owns the requested project; fail fast — naming every available path, never a
                    // silent wrong-project fallback — when no registered instance does.
                    orch = (!string.IsNullOrEmpty(projectPath)
                               ? orchestrators.FirstOrDefault(o => DispatcherKnowsProject(o, projectPath))
                               : null)
                        ?? throw new InvalidOperationException(
                            $"{orchestrators.Count} orchestrators are registered and none holds " +
                            $"projectPath '{projectPath}'; available: {AvailablePaths(orchestrators)}");
                }

                return action(orch);
            });
        }

        /// <summary>
        /// True when the orchestrator's configured directory matches, when the project is waiting
        /// for a worker slot there, or when one of its freeze-diagnostic workers runs that path.
        /// The checks run in that order and stop at the first match. An empty path never matches,
        /// so InvokeSharedDispatcher then fails with two or more orchestrators.
        /// </summary>
        private static bool DispatcherKnowsProject(TeamOrchestratorService o, string projectPath)
        {
            if (string.IsNullOrEmpty(projectPath)) return false;
            if (PathKeyEquals(o.ConfiguredWorkingDirectory, projectPath)) return true;
            if (o.IsProjectWaitingForSlot(projectPath)) return true;
            return o.GetFreezeDiagnostics().Workers.Any(w => PathKeyEquals(w.ProjectPath, projectPath));
        }

        /// <summary>
        /// The path and mode are checked before the dispatcher is touched, so malformed requests
        /// fail with ArgumentException and never reach an orchestrator.
        /// </summary>
        internal Task<object?> HandleOrchestratorPauseProject(JsonElement p)
        {
            var projectPath = GetString(p, "projectPath");
            if (string.IsNullOrWhiteSpace(projectPath))
                throw new ArgumentException("projectPath is required");
            // A missing mode defaults to "hard", and the value is trimmed and lower-cased: " Soft
            // " becomes "soft", while "medium" is rejected by the next check.
            var mode = (GetString(p, "mode") ?? "hard").Trim().ToLowerInvariant();
            if (mode != "soft" && mode != "hard")
                throw new ArgumentException($"mode must be \"soft\" or \"hard\" (got '{mode}')");
            return InvokeSharedDispatcher(projectPath, orch => OrchestratorPauseProjectCore(orch, projectPath, mode, "pipe:HandleOrchestratorPauseProject"));
        }

        internal Task<object?> HandleOrchestratorResumeProject(JsonElement p)
        {
            // Whitespace-only paths count as missing here, although the resolvers themselves only
            // test for null or empty.
            var projectPath = GetString(p, "projectPath");
            if (string.IsNullOrWhiteSpace(projectPath))
                throw new ArgumentException("projectPath is required");
            return InvokeSharedDispatcher(projectPath, orch => OrchestratorResumeProjectCore(orch, projectPath));
        }

        internal Task<object?> HandleOrchestratorStopProject(JsonElement p)
        {
            var projectPath = GetString(p, "projectPath");
            if (string.IsNullOrWhiteSpace(projectPath))
                throw new ArgumentException("projectPath is required");
            // On a host with several registered orchestrators a path
            // that matches NONE is a likely caller bug and is rejected, except in the
            // single-orchestrator case (keeps the classic fallback on the usual one-registry setups).
            return InvokeSharedDispatcher(projectPath, orch => OrchestratorStopProjectCore(orch, projectPath, "pipe:HandleOrchestratorStopProject"));
        }

        /// <summary>
        /// Status goes through the shared resolver too, so a project still queued for a slot can be
        /// queried when several orchestrators are registered.
        /// </summary>
        internal Task<object?> HandleOrchestratorProjectStatus(JsonElement p)
        {
            var projectPath = GetString(p, "projectPath");
            if (string.IsNullOrWhiteSpace(projectPath))
                throw new ArgumentException("projectPath is required");
            return InvokeSharedDispatcher(projectPath, orch => OrchestratorProjectStatusCore(orch, projectPath));
        }

        /// <summary>
        /// p is not read: the reply always covers every registered orchestrator, and no path
        /// resolution takes place.
        /// </summary>
        internal async Task<object?> HandleOrchestratorGetActiveSession(JsonElement p)
        {
            var dispatcher = _uiDispatcher;
            if (dispatcher == null || !dispatcher.IsAvailable)
                throw new InvalidOperationException("UI dispatcher not available");
            var orchestrators = SnapshotOrchestrators();
            return await dispatcher.InvokeAsync(() => OrchestratorGetActiveSessionCore(orchestrators));
        }

        private async Task<object?> HandleOrchestratorExtendReview(JsonElement p)
        {
            // Only null is rejected, so an empty featureId or phaseId passes on to the
            // orchestrator. Both checks run before the dispatcher or orchestrator lookup.
            var featureId = GetString(p, "featureId") ?? throw new ArgumentException("featureId is required");
            var phaseId = GetString(p, "phaseId") ?? throw new ArgumentException("phaseId is required");
            return await InvokeOrchestratorResolved(p, orch => OrchestratorExtendReviewCore(orch, featureId, phaseId));
        }

        private async Task<object?> HandleOrchestratorHardResetStuck(JsonElement p)
        {
            var featureId = GetString(p, "featureId") ?? throw new ArgumentException("featureId is required");
            return await InvokeOrchestratorResolved(p, orch => OrchestratorHardResetStuckCore(orch, featureId));
        }

        internal async Task<object?> HandleOrchestratorListWorkers(JsonElement p)
        {
            var dispatcher = _uiDispatcher;
            if (dispatcher == null || !dispatcher.IsAvailable)
                throw new InvalidOperationException("UI dispatcher not available");
            var orchestrators = SnapshotOrchestrators();
            return await dispatcher.InvokeAsync(() => OrchestratorListWorkersCore(orchestrators));
        }

        internal Task<object?> HandleOrchestratorForceResume(JsonElement p) => InvokeOrchestratorResolved(p, orch => OrchestratorForceResumeCore(orch, "pipe:HandleOrchestratorForceResume"));

        internal async Task<object?> HandleOrchestratorTail(JsonElement p)
        {
            // Clamp bounds the requested count: 0 becomes 1, 2000 becomes 500, and a missing value
            // becomes 50.
            const int MaxLines = 500;
            var lines = Math.Clamp(GetInt(p, "lines", 50), 1, MaxLines);
            var projectPath = GetString(p, "projectPath");
            // Defaults to today's local date in the same yyyy-MM-dd shape the log file names use.
            var date = GetString(p, "date") ?? DateTime.Now.ToString("yyyy-MM-dd");

            // Exact yyyy-MM-dd parsing limits the date to digits and dashes before it is built
            // into a file name.
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _))
                throw new ArgumentException("Invalid date format: '" + date + "'. Expected yyyy-MM-dd.");

            // The disk log wins when it yields any matching line. A missing file (null) or a file
            // with no orchestration lines falls through to the snapshot source.
            var diskLines = TryTailDiskLog(date, lines);
            if (diskLines is not null && diskLines.Length > 0)
                return new { ok = true, source = $"stream-{date}.log", lines = diskLines };

            var dispatcher = _uiDispatcher;
            if (dispatcher != null && dispatcher.IsAvailable)
            {
                var orchestrators = SnapshotOrchestrators();
                if (orchestrators.Count > 0)
                {
                    // Snapshot lines from every orchestrator are gathered on the dispatcher and
                    // joined in registry order.
                    var snapshotLines = await dispatcher.InvokeAsync(() => orchestrators.SelectMany(OrchestratorTailSnapshotLines).ToList());
                    if (snapshotLines.Count > 0)
                    {
                        // Keeps the last lines entries: with 7 snapshot lines and lines=5, the
                        // first 2 are skipped.
                        var trimmed = snapshotLines.Skip(Math.Max(0, snapshotLines.Count - lines)).ToArray();
                        return new { ok = true, source = "snapshots", lines = trimmed };
                    }
                }
            }

            // With neither source available, the reply reports ok=false instead of throwing.
            return new { ok = false, error = "no orchestrator log source" };
        }

        /// <summary>
        /// Returns up to lines of the newest orchestration lines from stream-{date}.log under
        /// LogsDir, or null when the file or folder does not exist. Other I/O errors reach the
        /// caller. The file is read with FileShare.ReadWrite, so it can be read while another
        /// writer still has it open.
        /// </summary>
        internal static string[]? TryTailDiskLog(string date, int lines)
        {
            var fullPath = Path.GetFullPath(
                Path.Combine(LogsDir, $"stream-{date}.log"));
            // The resolved path must begin with LogsDir plus a separator; a date that would
            // resolve outside that folder is refused.
            if (!fullPath.StartsWith(Path.GetFullPath(LogsDir + Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid date parameter.");
            // A sliding window: the queue briefly holds lines+1 items before the oldest is
            // dropped. Example with lines=3 and matches a, b, c, d: after d the queue holds b, c,
            // d. Memory stays bounded by lines whatever the file size.
            var queue = new Queue<string>(lines + 1);
            try
            {
                using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!IsOrchestrationLine(line))
                        continue;
                    queue.Enqueue(line);
                    if (queue.Count > lines)
                        queue.Dequeue();
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
            return queue.ToArray();
        }

        private static bool IsOrchestrationLine(string line)
        {
            // Matching ignores case. The second test has no closing bracket, so any tag that
            // begins with "[ORCHESTRATOR" also counts.
            return line.Contains("[TEAM]", StringComparison.OrdinalIgnoreCase)
                || line.Contains("[ORCHESTRATOR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on the calling thread without the dispatcher and wraps the result in a completed
        /// task. A missing activity source throws.
        /// </summary>
        internal Task<object?> HandleActivityList(JsonElement p)
        {
            var src = _activitySource;
            if (src == null)
                throw new InvalidOperationException("QuaraLia desktop is not running — local activity cannot be read");
            string? projectPath = null;
            // projectPath is taken only when p is an object with a string-valued projectPath; any
            // other shape passes null to GetActivity.
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("projectPath", out var pp) && pp.ValueKind == JsonValueKind.String)
                projectPath = pp.GetString();
            var result = src.GetActivity(projectPath);
            return Task.FromResult<object?>(new
            {
                scope = result.Scope,
                projects = result.Projects.Select(g => new
                {
                    projectPath = g.ProjectPath,
                    projectLabel = g.ProjectLabel,
                    activeCount = g.ActiveCount,
                    entries = g.Entries.Select(e => new
                    {
                        kind = ActivityKindNames.ToContractString(e.Kind),  // STABLE contract, never the raw enum
                        label = e.Label,
                        startedAtUtc = e.StartedAtUtc,
                        chatId = e.ChatId,
                        role = e.Role,
                        featureId = e.FeatureId,
                    }).ToArray(),
                }).ToArray(),
                totalActive = result.TotalActive,
            });
        }

        private async Task<object?> HandleSubChatList(JsonElement p)
        {
            var dispatcher = _uiDispatcher;
            if (dispatcher == null || !dispatcher.IsAvailable)
                throw new InvalidOperationException("Application dispatcher not available");
            return await dispatcher.InvokeAsync(() =>
            {
                // The tab host is fetched inside the dispatcher callback; a null provider or a
                // null host both throw "TabHost not available".
                var host = _tabHostProvider?.Invoke();
                if (host == null)
                    throw new InvalidOperationException("TabHost not available");
                // Each sub-chat becomes a flat record with Type and Status as strings; p is not
                // read, so every global sub-chat is returned.
                return host.GlobalSubChatItems.Select(s => new
                {
                    id = s.Id,
                    title = s.Title,
                    type = s.Type.ToString(),
                    status = s.Status.ToString(),
                    isSessionActive = s.IsSessionActive,
                    needsEscalation = s.NeedsEscalation,
                    isReviewFixSession = s.IsReviewFixSession,
                    sessionMessageCount = s.SessionMessageCount,
                    projectName = s.ProjectName,
                    elapsedText = s.ElapsedText,
                    startTime = s.StartTime,
                }).ToArray();
            });
        }

        internal async Task<object?> HandleEscalationList(JsonElement p)
        {
            var dispatcher = _uiDispatcher;
            if (dispatcher == null || !dispatcher.IsAvailable)
                throw new InvalidOperationException("Application dispatcher not available");
            // The coordinator is read once outside the callback. When it is null, the reply is an
            // empty array rather than an error.
            var coordinator = _inboxCoordinator;
            // The coordinator's pending escalation items, whichever chat they wait for.
            return await dispatcher.InvokeAsync(() => (coordinator?.ListAllPending() ?? [])
                .Where(e => e.SourceKind == nameof(InboxSourceKind.Escalation))
                .Select(e => new
                {
                    sourceId = e.EscalationCorrelationId ?? e.Id,
                    source = e.SourceKind,
                    chatId = e.ChatId,
                    previewText = e.Preview,
                    createdAt = e.CreatedAt,
                    text = e.Text,
                }).ToArray());
        }
    }
}
