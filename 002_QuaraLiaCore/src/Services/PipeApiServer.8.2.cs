/*
 * Runs a named-pipe request server and several of its command handlers. Start launches a
 * background loop that creates a pipe restricted to the current Windows user and waits for a
 * client. It hands each connection to a tracked task, which must take a slot from the shared
 * _connectionGate semaphore before HandleConnectionAsync serves it. The other methods are command
 * handlers: they read a session, orchestrators, token usage records or the backlog and return
 * anonymous objects or lists, or they change backlog features and stop the related planner and
 * orchestrator work.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    /// <summary>
    /// Start the listener loop. Creates a new pipe instance per connection.
    /// </summary>
    public void Start(CancellationToken ct)
    {
        // The loop runs on a thread-pool task that is not awaited, so Start returns at once, and
        // failures inside it are only logged.
        Task.Run(async () =>
        {
            // Either the caller's token or the server's own _cts stops the loop, including a
            // pending WaitForConnectionAsync.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            try
            {
                CoreDiagnostics.Log("PIPE_API", $"Listening on \\\\.\\pipe\\{_pipeName}");
                while (!linked.IsCancellationRequested)
                {
                    // A fresh ACL is built for each pipe instance; when the current user SID is
                    // null, no allow rule is added.
                    var pipeSecurity = new PipeSecurity();
                    var ownerSid = WindowsIdentity.GetCurrent().User;
                    if (ownerSid != null)
                        pipeSecurity.AddAccessRule(new PipeAccessRule(
                            ownerSid, PipeAccessRights.FullControl, AccessControlType.Allow));

                    // MaxAllowedServerInstances lets a new instance be created for the next client
                    // while earlier connections are still being served.
                    var pipe = NamedPipeServerStreamAcl.Create(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        0, // inBufferSize — 0 = OS default
                        0, // outBufferSize — 0 = OS default
                        pipeSecurity);

                    // Cancellation here throws OperationCanceledException, which is caught at the
                    // bottom and ends the loop without logging.
                    await pipe.WaitForConnectionAsync(linked.Token).ConfigureAwait(false);

                    // Capture pipe for the task; track it while in flight
                    var connectedPipe = pipe;
                    // The lambda is invoked at once and not awaited, so the loop goes straight
                    // back to creating the next pipe instance.
                    var connectionTask = ((Func<Task>)(async () =>
                    {
                        // If no slot frees up within two seconds, the client gets one JSON error
                        // line and the connection closes; the slot was never taken, so nothing is
                        // released on that path.
                        try
                        {
                            // Try to acquire a connection slot
                            if (!await _connectionGate.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false))
                            {
                                CoreDiagnostics.Log("PIPE_API", "Connection rejected: too many concurrent connections");
                                // AutoFlush sends the line right away; disposing the writer also
                                // disposes the pipe, which the outer finally disposes again.
                                using var writer = new StreamWriter(connectedPipe, Encoding.UTF8) { AutoFlush = true };
                                await writer.WriteLineAsync("{\"ok\":false,\"error\":\"Server busy, too many concurrent connections\"}");
                                return;
                            }

                            try
                            {
                                // The release in the finally below pairs only with the successful
                                // wait above; a gate that is already disposed is ignored.
                                await HandleConnectionAsync(connectedPipe).ConfigureAwait(false);
                            }
                            finally
                            {
                                // Always release the semaphore, even if HandleConnectionAsync throws
                                try { _connectionGate.Release(); } catch (ObjectDisposedException) { }
                            }
                        }
                        catch (ObjectDisposedException) { }
                        catch (Exception ex)
                        {
                            // Client disconnect, malformed request or a faulted handler:
                            // surfaced to the diagnostics log.
                            CoreDiagnostics.Log("PIPE_API", $"Connection task error: {ex.GetType().Name}: {ex.Message}");
                        }
                        finally { connectedPipe.Dispose(); }
                    }))();

                    // Tracking happens under _inflightLock because the removal continuation runs
                    // on another thread.
                    lock (_inflightLock)
                        _inflightConnections.Add(connectionTask);

                    // The continuation is attached after Add, so the removal never runs before the
                    // task is in the set, even if the task has already finished.
                    _ = connectionTask.ContinueWith(
                        _ => { lock (_inflightLock) _inflightConnections.Remove(connectionTask); },
                        TaskScheduler.Default);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other exception ends the loop for good; nothing restarts listening.
                CoreDiagnostics.LogError("PIPE_API", "Listener loop crashed", ex);
            }
        });
    }

    // ---------------------------------------------------------------------
    // Context / history helpers
    // ---------------------------------------------------------------------

    private object ContextGetStats(JsonElement p)
    {
        // Only a JSON true enables the map; a string "true" or a missing property leaves it off,
        // and indexMap stays null.
        var includeIndexMap = p.TryGetProperty("includeIndexMap", out var mapVal)
                              && mapVal.ValueKind == JsonValueKind.True;
        var session = ResolveSession(p);

        // raw counts archived messages and is reported as hiddenMessages; uaOnly counts user and
        // assistant messages, which form the index space for lastSummarizedIndex.
        int raw = 0, uaOnly = 0;
        var indexMap = includeIndexMap ? new List<int>() : null;
        for (int i = 0; i < session.Messages.Count; i++)
        {
            var m = session.Messages[i];
            if (m.IsArchived) raw++;
            if (m.Role is MessageRole.User or MessageRole.Assistant)
            {
                // indexMap[k] is the full Messages index of the k-th user/assistant message; for
                // example, one other message followed by a user and an assistant message gives [1,
                // 2].
                indexMap?.Add(i);
                uaOnly++;
            }
        }
        // With 10 user/assistant messages and LastSummarizedIndex 3, remainingUnsummarized is 10 -
        // 3 - 1 = 6; a negative index means nothing has been summarized, giving 10.
        // summarySizeRatio is the summary length as a percent of 10000 characters, so 2500
        // characters gives 25 and 15000 is clamped to 100.
        return new
        {
            rawIndexMode = "user_assistant_only",
            rawIndexNote = "All context.* commands accept both 'index' (full Messages[]) and 'uaIndex' (user/assistant-only). context.updateSummary uses UA-only indices for lastSummarizedIndex. Pass includeIndexMap:true to get the full mapping.",
            summaryExists = !string.IsNullOrEmpty(session.RunningContextSummary),
            lastSummarizedIndex = session.LastSummarizedIndex,
            totalMessages = uaOnly,
            rawMessages = session.Messages.Count,
            remainingUnsummarized = session.LastSummarizedIndex >= 0 ? (uaOnly - session.LastSummarizedIndex - 1) : uaOnly,
            hiddenMessages = raw,
            indexMap = indexMap?.ToArray(),
            summarySize = session.RunningContextSummary?.Length ?? 0,
            summarySizeRatio = session.RunningContextSummary != null
                ? Math.Clamp((int)Math.Round(100.0 * session.RunningContextSummary.Length / 10000), 0, 100)
                : 0,
            summaryPreview = session.RunningContextSummary is { } sp
                ? PromptStructureSanitizer.Sanitize(sp.Length > 200 ? sp[..200] + "..." : sp)
                : null,
            activeChatId = session.CurrentChatId
        };
    }

    // ---------------------------------------------------------------------
    // Orchestrator control
    // ---------------------------------------------------------------------

    private List<string> ListOrchestratorSessions(string? projectPath)
    {
        // Chooses one orchestrator: the one whose working directory matches projectPath via
        // PathKeyEquals, or the only one when no path is given; otherwise it throws and lists the
        // available paths.
        var orchestrators = _orchestratorsProvider();
        TeamOrchestratorService orch;
        if (!string.IsNullOrEmpty(projectPath))
        {
            orch = orchestrators.FirstOrDefault(o => PathKeyEquals(o.ConfiguredWorkingDirectory, projectPath))
                   ?? throw new InvalidOperationException(
                       $"No orchestrator for projectPath '{projectPath}'; available: {AvailablePaths(orchestrators)}");
        }
        else if (orchestrators.Count == 1)
        {
            orch = orchestrators[0];
        }
        else
        {
            throw new InvalidOperationException($"projectPath required; available: {AvailablePaths(orchestrators)}");
        }
        return orch.GetAllSessionSnapshots()
            .Select(s => $"project={s.Project ?? "<none>"} state={s.State} phase={s.Phase} " +
                         $"feature={s.Feature ?? "-"} running={s.IsOrchestratorRunning} paused={s.IsPaused}")
            .ToList();
    }

    // ---------------------------------------------------------------------
    // Usage stats
    // ---------------------------------------------------------------------

    private object UsageGetChatStats(PlannerPayload payload, JsonElement _)
    {
        var chatId = payload.ChatId;
        var projectPath = payload.ProjectPath;

        if (string.IsNullOrEmpty(chatId))
            throw new ArgumentException("chatId (or 'session') required");

        // Records are loaded fresh on each call and filtered by exact chatId, then by project path
        // ignoring case when one is given.
        var svc = new TokenUsageStatsService();
        var rawRecords = svc.Load();

        var filtered = rawRecords.Where(r => r.ChatId == chatId);
        if (!string.IsNullOrEmpty(projectPath))
        {
            filtered = filtered.Where(r => r.ProjectPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase));
        }

        var list = filtered.ToList();

        // Compute per-category aggregates directly from raw records
        var costCalc = _backlogService?.GetCostCalculator();
        var ratioSvc = _backlogService != null ? new UsageRatioService(_backlogService) : null;
        // Groups are ordered by the string form of the record type.
        var categories = list
            .GroupBy(r => r.RecordType)
            .OrderBy(g => g.Key.ToString())
            .Select(g =>
            {
                // Sorting ascending lets the percentile index pick the value directly; the average
                // is truncated to a whole token count.
                var tokens = g.Select(r => (long)r.TotalTokens).OrderBy(t => t).ToList();
                var n = tokens.Count;
                var avg = n > 0 ? (long)tokens.Average() : 0;
                // A negative index from GetPercentileIndex falls back to 0.
                var p95Idx = TokenUsageStatsService.GetPercentileIndex(n, 0.95);
                var p95Val = p95Idx >= 0 ? tokens[p95Idx] : 0;

                decimal? usdAvg = null, usdP95 = null;
                // The usd-named values come from ComputeEur and are returned as eurAvg and eurP95;
                // both stay null when there is no cost calculator.
                if (costCalc != null)
                {
                    // The cost list is sorted on its own, so its p95 is the 95th-percentile cost,
                    // not the cost of the record that has the p95 token count.
                    var usdList = g.Select(r => costCalc.ComputeEur(r, r.Model)).OrderBy(c => c).ToList();
                    usdAvg = n > 0 ? usdList.Average() : 0m;
                    var usdP95Idx = TokenUsageStatsService.GetPercentileIndex(n, 0.95);
                    usdP95 = usdP95Idx >= 0 ? usdList[usdP95Idx] : 0m;
                }
                // The percent fields are null when there is no backlog service, since ratioSvc is
                // then null.
                return new { cat = g.Key.ToString(), n, avgTokens = avg, p95Tokens = p95Val,
                              eurAvg = (decimal?)usdAvg, eurP95 = (decimal?)usdP95,
                              sessionAvgPct = ratioSvc?.GetSessionPercent(avg), sessionP95Pct = ratioSvc?.GetSessionPercent(p95Val),
                              weeklyAvgPct = ratioSvc?.GetWeeklyPercent(avg), weeklyP95Pct = ratioSvc?.GetWeeklyPercent(p95Val) };
            })
            .ToList();

        return new { chatId, projectPath, totalRecords = list.Count, categories };
    }

    // ---------------------------------------------------------------------
    // Underlying model stats
    // ---------------------------------------------------------------------

    private object UsageGetUnderlyingChatStats(PlannerPayload payload, JsonElement _)
    {
        var chatId = payload.ChatId;
        var projectPath = payload.ProjectPath;

        if (string.IsNullOrEmpty(chatId))
            throw new ArgumentException("chatId (or 'session') required");

        var svc = new TokenUsageStatsService();
        var rawRecords = svc.Load();

        // forChat is a deferred query, so each grouping, sum and count below re-runs the filter
        // over the loaded records.
        var forChat = rawRecords.Where(r => r.ChatId == chatId);
        if (!string.IsNullOrEmpty(projectPath))
        {
            forChat = forChat.Where(r => r.ProjectPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase));
        }

        var costCalc = _backlogService?.GetCostCalculator();
        // Tokens are summed as long so that large totals don't overflow int; the cost totals are
        // null without a cost calculator.
        var byType = forChat
            .GroupBy(r => r.RecordType)
            .OrderBy(g => g.Key.ToString())
            .Select(g =>
            {
                var totalTokens = g.Sum(r => (long)r.TotalTokens);
                decimal? totalUsd = costCalc != null ? g.Sum(r => costCalc.ComputeUsd(r, r.Model)) : null;
                decimal? totalEur = costCalc != null ? g.Sum(r => costCalc.ComputeEur(r, r.Model)) : null;
                return new
                {
                    recordType = g.Key.ToString(),
                    records = g.Count(),
                    totalTokens,
                    usdTotal = totalUsd,
                    eurTotal = totalEur
                };
            })
            .ToList();

        // The same sums are repeated per model, ordered by model name with the default string
        // ordering.
        var byModel = forChat
            .GroupBy(r => r.Model)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var totalTokens = g.Sum(r => (long)r.TotalTokens);
                decimal? totalUsd = costCalc != null ? g.Sum(r => costCalc.ComputeUsd(r, r.Model)) : null;
                decimal? totalEur = costCalc != null ? g.Sum(r => costCalc.ComputeEur(r, r.Model)) : null;
                return new
                {
                    model = g.Key,
                    totalTokens,
                    usdTotal = totalUsd,
                    eurTotal = totalEur
                };
            })
            .ToList();

        // The overall totals cover the same records as either breakdown.
        decimal? usdTotal = costCalc != null ? forChat.Sum(r => costCalc.ComputeUsd(r, r.Model)) : null;
        decimal? eurTotal = costCalc != null ? forChat.Sum(r => costCalc.ComputeEur(r, r.Model)) : null;

        return new
        {
            chatId,
            projectPath,
            totalRecords = forChat.Count(),
            usdTotal,
            eurTotal,
            byRecordType = byType,
            byModel
        };
    }

    // ---------------------------------------------------------------------
    // Backlog mutations
    // ---------------------------------------------------------------------

    private bool DeleteBacklogFeature(PlannerPayload payload, JsonElement _)
    {
        // A missing featureId throws before anything changes.
        var id = payload.FeatureId ?? throw new ArgumentException("featureId required");
        // The predicate lets the service delete unless the feature is InProgress, or is
        // Investigating with a planner session it owns; for example, an Investigating feature with
        // no owned session may be deleted.
        var deleted = _backlogService.DeleteFeature(id, f =>
            !(f.Status is FeatureStatus.Investigating or FeatureStatus.InProgress)
            || (f.Status == FeatureStatus.Investigating && !PlannerOwnsSession(f.Id)));
        // Planner work for the id is stopped only when the service reports a deletion; a null
        // provider or planner skips this.
        if (deleted)
        {
            var planner = _plannerProvider?.Invoke();
            planner?.StopPlanning(id);
            planner?.StopDiscussion(id);
        }
        return deleted;
    }

    private bool ArchiveBacklogFeature(PlannerPayload payload, JsonElement _)
    {
        var id = payload.FeatureId ?? throw new ArgumentException("featureId required");
        // Same guard as deletion: InProgress always blocks, and Investigating blocks only while
        // PlannerOwnsSession is true.
        var updated = _backlogService.ArchiveFeature(id, f =>
            !(f.Status is FeatureStatus.Investigating or FeatureStatus.InProgress)
            || (f.Status == FeatureStatus.Investigating && !PlannerOwnsSession(f.Id)));
        // As with deletion, planning and discussion stop only after a successful archive.
        if (updated)
        {
            var planner = _plannerProvider?.Invoke();
            planner?.StopPlanning(id);
            planner?.StopDiscussion(id);
        }
        return updated;
    }

    private bool CancelBacklogFeature(PlannerPayload payload, JsonElement _)
    {
        var id = payload.FeatureId ?? throw new ArgumentException("featureId required");
        // An unknown id throws ArgumentException; a status outside the six cancellable ones, such
        // as Cancelled itself, throws InvalidOperationException.
        var feature = _backlogService.GetFeatureById(id)
                      ?? throw new ArgumentException($"Feature '{id}' not found");
        if (feature.Status is not (FeatureStatus.Proposed or FeatureStatus.Investigating
            or FeatureStatus.ReadyForApproval or FeatureStatus.NeedsConsultant
            or FeatureStatus.ReadyForImplementation or FeatureStatus.InProgress))
            throw new InvalidOperationException($"Cannot cancel: feature is in {feature.Status} status");

        // If InProgress, hard-pause the orchestrator of the feature's project before
        // flipping status.
        var wasRunning = false;
        TeamOrchestratorService? releasedOrchestrator = null;
        // Only an InProgress feature touches an orchestrator; the one for the feature's project is
        // found by PathKeyEquals and is paused only when it is running, which wasRunning records.
        if (feature.Status == FeatureStatus.InProgress)
        {
            releasedOrchestrator = _orchestratorsProvider()
                .FirstOrDefault(o => PathKeyEquals(o.ConfiguredWorkingDirectory, feature.ProjectPath));
            wasRunning = releasedOrchestrator?.IsRunning ?? false;
            if (wasRunning) releasedOrchestrator!.HardPause();
        }

        // Look up the OWNING planner from the feature's recorded ids.
        var planner = ResolveOwningPlanner(id);
        planner?.StopPlanning(id);
        planner?.StopDiscussion(id);

        // The status changes only after the pause and the planner stops.
        _backlogService.MarkFeatureStatus(id, FeatureStatus.Cancelled);

        // If we hard-paused, resume dispatch only when another active feature in the same project needs it.
        if (wasRunning && releasedOrchestrator != null)
        {
            // Resume happens only for an orchestrator this call paused, and only when another
            // feature in the project is ReadyForImplementation or InProgress; the is-pattern binds
            // tighter than &&, so the id check applies to both statuses.
            var pendingFeatures = _backlogService.GetFeatures(feature.ProjectPath);
            if (pendingFeatures.Any(f => f.Id != id && f.Status is FeatureStatus.ReadyForImplementation or FeatureStatus.InProgress))
                releasedOrchestrator.Resume();
        }

        // Every path that reaches here reports true; refusals are signalled by exceptions.
        return true;
    }
}
