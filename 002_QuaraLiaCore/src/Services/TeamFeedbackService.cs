using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Keeps one feedback report per Done feature in reports.json, which other processes also write.
/// _lock guards the in-memory list and the cross-process store lock guards the file. Every path
/// takes _lock first and the store lock second.
/// </summary>
public class TeamFeedbackService : IDisposable
{
    private static readonly string DefaultDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "team-feedback");

    private readonly string _dir;
    private readonly string _path;
    private readonly object _lock = new();
    private List<TeamFeedbackReport> _reports = new();
    private readonly CrossProcessStoreLock _storeLock;
    private readonly BacklogService _backlogService;
    private volatile bool _disposed;
    private ITeamPhaseEventSource? _subscribedOrchestrator;

    public TeamFeedbackService(BacklogService backlogService, string? dirOverride = null)
    {
        _backlogService = backlogService;
        _dir = dirOverride ?? DefaultDir;
        _path = Path.Combine(_dir, "reports.json");
        // Cross-process lock: other processes may mutate reports.json too; reports.json remains the sole store.
        _storeLock = new CrossProcessStoreLock(_path, "TEAM_FEEDBACK");
        Load();
    }

    /// <summary>True when the cross-process store lock reports that mutations may have run unlocked.</summary>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    public void SubscribeToOrchestrator(ITeamPhaseEventSource orchestrator)
    {
        lock (_lock)
        {
            if (_disposed) return;
            if (_subscribedOrchestrator != null)
                _subscribedOrchestrator.OnPhaseCompleted -= OnPhaseCompleted;
            _subscribedOrchestrator = orchestrator;
            orchestrator.OnPhaseCompleted += OnPhaseCompleted;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            if (_subscribedOrchestrator != null)
            {
                _subscribedOrchestrator.OnPhaseCompleted -= OnPhaseCompleted;
                _subscribedOrchestrator = null;
            }
        }
    }

    // All work is wrapped: a feedback failure must never break the team loop.
    private void OnPhaseCompleted(string featureId, string phaseId, PhaseStatus phaseStatus)
    {
        // Unlocked early exit only. The check that counts is repeated under _lock before anything
        // is written.
        if (_disposed) return;
        try
        {
            var feature = _backlogService.GetFeatureById(featureId);
            if (feature == null) return;
            // Phase completions also fire for failed/in-progress features. The report is a summary
            // written once the feature reaches Done — skip others.
            if (feature.Status != FeatureStatus.Done) return;

            // Classification needs the live feature — take it while `feature` is guaranteed non-null.
            var outcome = FeatureOutcomeClassifier.Classify(feature);

            // Fields and lists are copied into locals, with ToList before projecting, so
            // GenerateReport runs on a snapshot without holding _lock.
            var featureTitle = feature.Title;
            var projectPath = feature.ProjectPath;
            var createdAt = feature.CreatedAt;
            var updatedAt = feature.UpdatedAt;
            var startedAt = feature.StartedAt;
            var completedAt = feature.CompletedAt;
            var errorSummary = feature.ErrorSummary;
            var phases = (feature.Phases ?? new List<BacklogPhase>()).ToList()
                .Select(p => (p.Title, p.Status, p.ReviewRoundsCompleted, p.TestRoundsCompleted,
                              p.StartedAt, p.CompletedAt, p.ErrorMessage,
                              Changed: (p.ChangedFiles ?? new List<string>()).ToList()))
                .ToList();

            // Built outside _lock, so a duplicate report may be generated and then discarded by
            // the FeatureId check below.
            var report = GenerateReport(featureId, featureTitle, projectPath, createdAt, updatedAt,
                startedAt, completedAt, errorSummary, phases, outcome);

            lock (_lock)
            {
                if (_disposed) return;

                // Load under the store lock (cross-process freshness), then mutate + write under it.
                using (_storeLock.Acquire())
                {
                    // Reload right before mutating so the write starts from disk state, not from
                    // this instance's last load.
                    if (!ReloadLocked())
                    {
                        // Writing here would replace the file with our stale in-memory copy and
                        // erase every report recorded out-of-process. Skip instead.
                        CoreDiagnostics.Log("TEAM_FEEDBACK",
                            "Reports unreadable — report NOT recorded (writing our stale copy would erase peer reports).");
                        return;
                    }

                    // Idempotent under the lock: another process may have recorded this feature already.
                    if (_reports.Any(r => r.FeatureId == featureId))
                        return;

                    _reports.Add(report);
                    // Runs before the write so the pruned list is what gets persisted.
                    PruneReadReportsLocked();
                    if (!PersistJson(SerializeLocked()))
                    {
                        // A failed write must not leave the report half-recorded: discard this
                        // un-persisted addition and resync from disk.
                        DiscardUnpersistedMutationLocked();
                        CoreDiagnostics.Log("TEAM_FEEDBACK",
                            $"Report FAILED to persist and was DROPPED (no retry fires for this feature): '{featureTitle}' ({featureId})");
                        return;
                    }
                }
            }
            CoreDiagnostics.Log("TEAM_FEEDBACK", $"Generated report for '{featureTitle}' ({featureId})");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEAM_FEEDBACK", $"Error generating report: {ex.Message}");
        }
    }

    /// <summary>
    /// Snapshot-based report generation (pure, no backlog-service lock interaction).
    /// <paramref name="outcome"/> is supplied by the caller because its classification requires a
    /// live BacklogFeature.
    /// </summary>
    internal static TeamFeedbackReport GenerateReport(
        string featureId,
        string? featureTitle,
        string? projectPath,
        DateTime featureCreatedAt,
        DateTime featureUpdatedAt,
        DateTime? featureStartedAt,
        DateTime? featureCompletedAt,
        string? errorSummary,
        List<(string Title, PhaseStatus Status, int ReviewRoundsCompleted, int TestRoundsCompleted,
              DateTime? StartedAt, DateTime? CompletedAt, string? ErrorMessage, List<string> Changed)> phases,
        FeatureOutcome outcome)
    {
        // Uses the same helper as the review-cap issue text, so totals and issue lines agree.
        var totalReviewRounds = phases.Sum(p => BacklogPhase.ComputeReviewerExecutions(p.Status, p.ReviewRoundsCompleted));
        var totalTestRounds = phases.Sum(p => p.TestRoundsCompleted);
        var successful = phases.Count(p => p.Status == PhaseStatus.Done);
        // A phase that hit the review cap counts as failed, even though it is not
        // PhaseStatus.Failed.
        var failed = phases.Count(p => p.Status is PhaseStatus.Failed or PhaseStatus.MaxReviewReached);
        // A file changed in several phases counts once. Phase A changes a.cs and b.cs, phase B
        // changes b.cs, so the count is 2.
        var changedAll = phases.SelectMany(p => p.Changed).Distinct().ToList();

        var span = FeatureTimings.PhaseSpan(phases.Select(p => (p.StartedAt, p.CompletedAt)));
        // Status is always Done here, so the feature's completion rule applies.
        var span2 = FeatureTimings.ResolveSpan(featureStartedAt, featureCompletedAt, FeatureStatus.Done,
            featureCreatedAt, featureUpdatedAt, span.start, span.end, DateTime.UtcNow);
        var wall = FeatureTimings.WallClock(span2.start, span2.end, DateTime.UtcNow);
        // Truncates toward zero: 89.9 minutes becomes 89. A null wall clock gives 0.
        var durationMinutes = (int)(wall ?? TimeSpan.Zero).TotalMinutes;

        var issues = new List<string>();
        foreach (var p in phases)
        {
            if (p.Status == PhaseStatus.MaxReviewReached)
            {
                var rounds = BacklogPhase.ComputeReviewerExecutions(p.Status, p.ReviewRoundsCompleted);
                issues.Add($"Phase '{p.Title}': review cap reached ({rounds} {BacklogPhase.RoundWord(rounds)})");
            }
            else if (p.Status == PhaseStatus.Failed)
            {
                // Messages over 120 chars keep 117 chars plus "...", for exactly 120.
                var reason = !string.IsNullOrEmpty(p.ErrorMessage) ? " — " + TruncateIssue(p.ErrorMessage) : "";
                issues.Add($"Phase '{p.Title}': FAILED{reason}");
            }
        }
        if (!string.IsNullOrEmpty(errorSummary))
            issues.Add(errorSummary!);

        // CompletedAt is the generation time, not the feature's completion time. Preamble and
        // GetReports order by it.
        return new TeamFeedbackReport
        {
            FeatureId = featureId,
            FeatureTitle = featureTitle ?? "Untitled",
            ProjectPath = NormalizePath(projectPath),
            CompletedAt = DateTime.UtcNow,
            TotalPhases = phases.Count,
            SuccessfulPhases = successful,
            FailedPhases = failed,
            TotalReviewRounds = totalReviewRounds,
            TotalTestRounds = totalTestRounds,
            DurationMinutes = durationMinutes,
            ChangedFilesCount = changedAll.Count,
            Issues = issues,
            IsRead = false,
            Outcome = outcome,
        };
    }

    private static string TruncateIssue(string text) =>
        text.Length <= 120 ? text : text[..117] + "...";

    /// <summary>
    /// Stored as a full path so the case-insensitive comparison against
    /// Path.GetFullPath(projectPath) in queries can match. An unresolvable path is kept as given.
    /// </summary>
    private static string NormalizePath(string? projectPath)
    {
        if (string.IsNullOrEmpty(projectPath)) return "";
        try { return Path.GetFullPath(projectPath); }
        catch { return projectPath; }
    }

    /// <summary>
    /// Returns (markdown, featureIds) — markdown is null if no unread reports, featureIds lists included reports.
    /// Optional projectPath filters to only reports matching that project.
    /// </summary>
    public (string? Markdown, List<string> FeatureIds) BuildPreambleSection(string? projectPath = null)
    {
        // Read under the lock; rendering is pure string work over the just-loaded snapshot.
        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;
        // At most the 10 newest unread reports are rendered. Older unread ones stay unread for
        // later calls.
        List<TeamFeedbackReport> unread;
        List<string> ids;
        StringBuilder sb;
        lock (_lock)
        {
            // TryAcquire so prompt building never waits on a peer. A failed or skipped reload
            // leaves the current in-memory list in use.
            if (_storeLock.TryAcquire(out var held))
            {
                using (held) ReloadLocked();
            }
            // else: peer mid-write — prompt assembly proceeds on the in-process content.

            unread = _reports
                .Where(r => !r.IsRead)
                .Where(r => normalizedPath == null || string.Equals(r.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.CompletedAt)
                .Take(10)
                .ToList();
        }

        if (unread.Count == 0)
            return (null, new List<string>());

        // Exactly the rendered ids are returned, so MarkRead flips only reports the caller
        // actually showed.
        ids = unread.Select(r => r.FeatureId).ToList();
        sb = new StringBuilder();
        sb.AppendLine("<team-feedback>");
        sb.AppendLine("## Recent Team Task Results");
        sb.AppendLine("Use these to improve future task descriptions.\n");
        // Newest→oldest: a reader given only the prefix keeps the most recent reports.
        foreach (var r in unread)
            sb.Append(RenderReportLine(r));
        sb.Append("</team-feedback>");

        return (sb.ToString(), ids);
    }

    /// <summary>
    /// The outcome a report is surfaced under. Normally `report.Outcome`; a Clean report that
    /// nonetheless counts failed phases is surfaced as partially failed.
    /// </summary>
    internal static FeatureOutcome EffectiveOutcome(TeamFeedbackReport r) =>
        r.Outcome != FeatureOutcome.CleanSuccess || r.FailedPhases <= 0
            ? r.Outcome
            : FeatureOutcome.PartiallyFailed;

    /// <summary>
    /// One report line, exactly as `BuildPreambleSection` embeds it.
    /// </summary>
    internal static string RenderReportLine(TeamFeedbackReport r)
    {
        var sb = new StringBuilder();
        sb.Append($"- **{PreambleSanitizer.Sanitize(r.FeatureTitle)}**: ");
        // EffectiveOutcome, not Outcome. A CleanSuccess report with FailedPhases > 0 renders as
        // "partial (x/y phases succeeded, …)".
        if (EffectiveOutcome(r) == FeatureOutcome.CleanSuccess)
            sb.Append($"completed ({r.TotalPhases} phases, {r.TotalReviewRounds} review {BacklogPhase.RoundWord(r.TotalReviewRounds)}");
        else
            sb.Append($"partial ({r.SuccessfulPhases}/{r.TotalPhases} phases succeeded, {r.FailedPhases} failed, {r.TotalReviewRounds} review {BacklogPhase.RoundWord(r.TotalReviewRounds)}");
        if (r.TotalTestRounds > 0)
            sb.Append($", {r.TotalTestRounds} test rounds");
        sb.Append($", {r.DurationMinutes}min, {r.ChangedFilesCount} files changed)");
        if (r.Issues.Count > 0)
        {
            sb.AppendLine();
            // Only the first 3 issues are embedded.
            foreach (var issue in r.Issues.Take(3))
                sb.AppendLine($"  - Issue: {PreambleSanitizer.Sanitize(issue)}");
        }
        else
        {
            // Both branches end the line so the next report starts on its own line.
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public void MarkRead(List<string> featureIds)
    {
        // An empty list returns before taking any lock or touching the file.
        if (featureIds.Count == 0) return;

        var idSet = new HashSet<string>(featureIds);
        lock (_lock)
        {
            if (_disposed) return;
            using (_storeLock.Acquire())
            {
                if (!ReloadLocked())
                {
                    // Read marks live in reports.json — a stale-snapshot write would also resurrect
                    // reports a peer pruned. Skip rather than corrupt.
                    CoreDiagnostics.Log("TEAM_FEEDBACK", "Reports unreadable — MarkRead skipped (writing our stale copy would erase peer reports).");
                    return;
                }

                var anyChanged = false;
                // Only reports still unread are flipped. Ids that are already read or unknown
                // cause no write.
                foreach (var r in _reports.Where(r => !r.IsRead && idSet.Contains(r.FeatureId)))
                {
                    r.IsRead = true;
                    anyChanged = true;
                }
                if (anyChanged && !PersistJson(SerializeLocked()))
                {
                    // Marks must be rolled back on a failed write — otherwise in-memory state
                    // would disagree with what is on disk.
                    DiscardUnpersistedMutationLocked();
                    CoreDiagnostics.Log("TEAM_FEEDBACK", $"MarkRead FAILED to persist ({idSet.Count} id(s) still unread on disk) — marks rolled back.");
                }
            }
        }
    }

    public List<TeamFeedbackReport> GetReports(string? projectPath = null, bool unreadOnly = false)
    {
        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;
        lock (_lock)
        {
            // Cross-process freshness: another process may have recorded reports since this
            // instance last loaded. Load under the store lock.
            using (_storeLock.Acquire())
            {
                // The result is ignored. After a transient read failure the previous in-memory
                // list is returned.
                ReloadLocked();
                return _reports
                    .Where(r => !unreadOnly || !r.IsRead)
                    .Where(r => normalizedPath == null || string.Equals(r.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.CompletedAt)
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Caller MUST already hold the cross-process store lock (_storeLock.Acquire()) and _lock.
    /// Never writes reports.json itself (a corrupt file is only copied to a backup).
    /// Returns false when the disk state could not be read (transient read error) — mutators MUST then
    /// skip their write: rewriting the store from a stale in-memory snapshot would erase reports
    /// recorded by other processes. Callers that only serve already-loaded content
    /// (BuildPreambleSection) ignore a false.
    /// </summary>
    private bool ReloadLocked()
    {
        // Real I/O failure is transient (e.g. concurrent writer momentarily locking the file): retry once,
        // then KEEP the in-memory snapshot. A genuinely corrupt file is different: there is nothing to
        // preserve and the next write overwrites it, so drop it, but only after backing the corrupt
        // bytes up (see the catch below).
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Checked on every attempt, since the file may vanish between the retry and the
                // first try.
                if (!File.Exists(_path))
                {
                    // Absent is a true empty state (nothing on disk can be erased) — mutators may
                    // proceed and create the file from their in-memory additions.
                    return true;
                }
                var json = File.ReadAllText(_path);
                _reports = JsonSerializer.Deserialize<List<TeamFeedbackReport>>(json, JsonDefaults.ReadOptions) ?? new();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One retry after 100 ms. A second I/O failure reports false and leaves _reports
                // untouched.
                if (attempt == 0) { Thread.Sleep(100); continue; }
                CoreDiagnostics.Log("TEAM_FEEDBACK", $"Reload unavailable (transient, no backup taken): {ex.Message}");
                return false; // transient — callers of mutating paths skip
            }
            catch (Exception ex)
            {
                // A corrupt reports.json would otherwise silently discard all team feedback.
                // Back it up before discarding.
                CoreDiagnostics.Log("TEAM_FEEDBACK", $"Load failed: {ex.Message}");
                try
                {
                    var corrupt = _path + ".corrupt";
                    // overwrite: true keeps only the latest corrupt copy.
                    File.Copy(_path, corrupt, overwrite: true);
                    CoreDiagnostics.Log("TEAM_FEEDBACK", $"Corrupt file backed up to {corrupt}");
                }
                catch { /* best-effort backup */ }
                // Returning true lets the next mutation overwrite the corrupt file.
                _reports = new();
                return true; // existing-but-corrupt is treated as empty
            }
        }
    }

    private void PruneReadReportsLocked()
    {
        var readReports = _reports.Where(r => r.IsRead).OrderByDescending(r => r.CompletedAt).ToList();
        // Unread reports are never pruned. With 130 read reports, the 30 oldest by CompletedAt are
        // removed.
        if (readReports.Count <= 100) return;

        // Membership uses TeamFeedbackReport's own equality on the instances taken from _reports.
        var toRemove = new HashSet<TeamFeedbackReport>(readReports.Skip(100));
        _reports = _reports.Where(r => !toRemove.Contains(r)).ToList();
    }

    private void Load()
    {
        lock (_lock)
        {
            // Startup-only (called from the constructor).
            FileHelper.SweepAbandonedTemps(_path);
            // The result is ignored. On failure the instance starts with an empty list.
            ReloadLocked();
        }
    }

    /// <summary>
    /// Revert a mutation that could not be persisted. AtomicWrite leaves the PRIOR file in place on
    /// failure, and that prior file may already carry a different process's additions — so instead of
    /// rolling back to this process's own snapshot, resync from disk: un-persisted mutations vanish,
    /// committed peer state survives. If the file is missing or unreadable, the in-memory list is cleared.
    /// </summary>
    private void DiscardUnpersistedMutationLocked()
    {
        // A missing file means nothing was committed, so the list is cleared.
        if (!File.Exists(_path)) { _reports = new(); return; }
        // Unlike mutators, a transient read failure here clears the list rather than keeping the
        // unpersisted mutation.
        if (!ReloadLocked()) _reports = new();
    }

    private string SerializeLocked() =>
        JsonSerializer.Serialize(_reports, JsonDefaults.Options);

    private bool PersistJson(string json)
    {
        // Write exceptions become false so callers can roll back instead of unwinding.
        try { FileHelper.AtomicWrite(_path, json); return true; }
        catch (Exception ex) { CoreDiagnostics.Log("TEAM_FEEDBACK", $"Save failed: {ex.Message}"); return false; }
    }

}
