using System.Text.Json;
using System.Text;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Turns completed features into outcome reports, persisted as one JSON list, and serves unread
/// ones as a preamble section. _reports is only touched under _lock, and _lastDiskWrite tracks the
/// file time this instance last wrote or read.
/// </summary>
public class TeamFeedbackService : IDisposable
{
    private static readonly string FeedbackDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraLia", "team-feedback");
    private static readonly string FeedbackPath = Path.Combine(FeedbackDir, "reports.json");

    private readonly BacklogService _backlogService;
    private readonly object _lock = new();
    private List<TeamFeedbackReport> _reports = new();
    /// <summary>
    /// MinValue makes the first stale check reload any existing file when Load found none.
    /// </summary>
    private DateTime _lastDiskWrite = DateTime.MinValue;
    private volatile bool _disposed;
    private ITeamPhaseEventSource? _subscribedOrchestrator;

    public TeamFeedbackService(BacklogService backlogService)
    {
        _backlogService = backlogService;
        Load();
    }

    public void SubscribeToOrchestrator(ITeamPhaseEventSource orchestrator)
    {
        lock (_lock)
        {
            // Once disposed, a new subscription would never be removed, so it is refused.
            if (_disposed) return;
            // Only one source is kept; switching sources detaches the old handler so events are
            // not counted twice.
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

    private void OnPhaseCompleted(string featureId, string phaseId, PhaseStatus phaseStatus)
    {
        // _disposed is volatile so this unlocked check sees Dispose from other threads; an event
        // already in flight can still slip past it.
        if (_disposed) return;
        try
        {
            var feature = _backlogService.GetFeatureById(featureId);
            if (feature == null) return;
            // Reports are generated only once the whole feature is Done, not per phase; earlier
            // phase events fall through here.
            if (feature.Status != FeatureStatus.Done) return;

            var outcome = FeatureOutcomeClassifier.Classify(feature);
            var title = feature.Title;
            var projectPath = feature.ProjectPath;
            var createdAt = feature.CreatedAt;
            var errorSummary = feature.ErrorSummary;
            // Backlog data is copied into plain values and fresh lists before leaving the try, so
            // report building holds no reference to live backlog objects.
            var phasesList = (feature.Phases ?? new List<BacklogPhase>()).ToList();

            var phases = phasesList.Select(p => (
                p.Title,
                p.Status,
                p.ReviewRoundsCompleted,
                p.TestRoundsCompleted,
                p.StartedAt,
                p.CompletedAt,
                p.ErrorMessage,
                ChangedFiles: (p.ChangedFiles ?? new List<string>()).ToList()
            )).ToList();

            var report = GenerateReport(featureId, title, projectPath, createdAt, errorSummary, phases, outcome);

            lock (_lock)
            {
                // Several phase events can arrive after the feature is Done; the first report wins
                // and later ones are dropped.
                if (_reports.Any(r => r.FeatureId == featureId)) return;
                _reports.Add(report);
                PruneReadReportsLocked();
                // Writing inside the lock keeps the saved file and _lastDiskWrite in step with
                // _reports.
                var written = PersistJson(SerializeLocked());
                if (written.HasValue) _lastDiskWrite = written.Value;
            }

            CoreDiagnostics.Log("TEAM_FEEDBACK", $"Generated report for '{title}' ({featureId})");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEAM_FEEDBACK", $"Error generating report: {ex.Message}");
        }
    }

    internal static TeamFeedbackReport GenerateReport(
        string featureId,
        string featureTitle,
        string projectPath,
        DateTime featureCreatedAt,
        string? errorSummary,
        List<(string Title, PhaseStatus Status, int ReviewRoundsCompleted, int TestRoundsCompleted, DateTime? StartedAt, DateTime? CompletedAt, string? ErrorMessage, List<string> ChangedFiles)> phases,
        FeatureOutcome outcome)
    {
        // Reviewer executions depend on the phase status, so the total is not simply the sum of
        // completed rounds.
        var totalReviewRounds = phases.Sum(p => BacklogPhase.ComputeReviewerExecutions(p.Status, p.ReviewRoundsCompleted));
        var totalTestRounds = phases.Sum(p => p.TestRoundsCompleted);
        var succeeded = phases.Count(p => p.Status == PhaseStatus.Done);
        // MaxReviewReached counts as failed, so successful plus failed may be fewer than total
        // when phases are still pending or skipped.
        var failed = phases.Count(p => p.Status == PhaseStatus.Failed || p.Status == PhaseStatus.MaxReviewReached);

        // A file touched by several phases is counted once.
        var allFiles = phases
            .SelectMany(p => p.ChangedFiles)
            .Distinct()
            .ToList();

        // Min and Max ignore null dates; with no timestamps at all the span falls back to creation
        // time and now, so duration may include waiting time.
        var earliest = phases.Min(p => p.StartedAt) ?? featureCreatedAt;
        var latest = phases.Max(p => p.CompletedAt) ?? DateTime.UtcNow;
        var duration = latest - earliest;

        var issues = new List<string>();
        foreach (var p in phases)
        {
            if (p.Status == PhaseStatus.MaxReviewReached)
            {
                var executions = BacklogPhase.ComputeReviewerExecutions(p.Status, p.ReviewRoundsCompleted);
                issues.Add($"Phase '{p.Title}': max review reached ({executions} {BacklogPhase.RoundWord(executions)})");
            }
            if (p.Status == PhaseStatus.Failed && !string.IsNullOrEmpty(p.ErrorMessage))
                issues.Add($"Phase '{p.Title}': {TruncateIssue(p.ErrorMessage)}");
        }
        if (!string.IsNullOrEmpty(errorSummary))
            issues.Add(errorSummary);

        return new TeamFeedbackReport
        {
            FeatureId = featureId,
            FeatureTitle = featureTitle ?? "Untitled",
            ProjectPath = projectPath ?? "",
            CompletedAt = DateTime.UtcNow,
            TotalPhases = phases.Count,
            SuccessfulPhases = succeeded,
            FailedPhases = failed,
            TotalReviewRounds = totalReviewRounds,
            TotalTestRounds = totalTestRounds,
            DurationMinutes = (int)duration.TotalMinutes,
            ChangedFilesCount = allFiles.Count,
            Issues = issues,
            IsRead = false,
            Outcome = outcome,
        };
    }

    /// <summary>
    /// Keeps 117 characters plus "..." so the result is exactly 120 long.
    /// </summary>
    private static string TruncateIssue(string text) =>
        text.Length <= 120 ? text : text[..117] + "...";

    public (string? FeedbackSection, List<string> IncludedFeatureIds) BuildPreambleSection(
        string? projectPath = null)
    {
        // Reports store full paths, so the filter is normalized the same way and compared
        // case-insensitively.
        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;
        List<TeamFeedbackReport> snapshot;
        lock (_lock)
        {
            ReloadIfStaleLocked();
            snapshot = _reports
                .Where(r => !r.IsRead)
                .Where(r => normalizedPath == null ||
                            string.Equals(r.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.CompletedAt)
                .Take(10)
                .ToList();
        }

        // Null section and an empty id list mean nothing to inject; the returned ids are what the
        // caller passes to MarkRead.
        if (snapshot.Count == 0) return (null, new List<string>());

        var ids = snapshot.Select(r => r.FeatureId).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("<team-feedback>");
        sb.AppendLine("## Recent Team Task Results");
        sb.AppendLine("Use these to improve future task descriptions.\n");
        foreach (var report in snapshot)
            sb.Append(RenderReportLine(report));
        sb.Append("</team-feedback>");

        return (sb.ToString(), ids);
    }

    // For reports written before Outcome existed, a Done feature with failed phases is partial.
    // (A Failed-status feature can't flow here — it never transitions to Done.)
    internal static FeatureOutcome EffectiveOutcome(TeamFeedbackReport r) =>
        r.Outcome != FeatureOutcome.Completed || r.FailedPhases <= 0 ? r.Outcome : FeatureOutcome.NeedsAttention;

    internal static string RenderReportLine(TeamFeedbackReport r)
    {
        var sb = new StringBuilder();
        sb.Append($"- **{QuaraLia.Core.Infrastructure.PreambleSanitizer.Sanitize(r.FeatureTitle)}**: ");
        if (EffectiveOutcome(r) == FeatureOutcome.Completed)
            sb.Append($"completed ({r.TotalPhases} phases, {r.TotalReviewRounds} review {BacklogPhase.RoundWord(r.TotalReviewRounds)}");
        else
            sb.Append($"partial ({r.SuccessfulPhases}/{r.TotalPhases} phases succeeded, {r.FailedPhases} failed, {r.TotalReviewRounds} review {BacklogPhase.RoundWord(r.TotalReviewRounds)}");
        // Test rounds are omitted when zero to keep the line short.
        if (r.TotalTestRounds > 0)
            sb.Append($", {r.TotalTestRounds} test rounds");
        sb.Append($", {r.DurationMinutes}min, {r.ChangedFilesCount} files changed)");
        if (r.Issues.Count > 0)
        {
            sb.AppendLine();
            // Only the first three issues are listed; errorSummary is added last, so it is dropped
            // when three phase issues exist.
            foreach (var issue in r.Issues.Take(3))
                sb.AppendLine($"  - Issue: {QuaraLia.Core.Infrastructure.PreambleSanitizer.Sanitize(issue)}");
        }
        else
            sb.AppendLine();
        return sb.ToString();
    }

    public void MarkRead(List<string> featureIds)
    {
        // An empty list returns early to skip building the set and taking the lock.
        if (featureIds.Count == 0) return;
        var idSet = new HashSet<string>(featureIds);
        lock (_lock)
        {
            bool changed = false;
            foreach (var r in _reports)
            {
                if (r.IsRead || !idSet.Contains(r.FeatureId)) continue;
                r.IsRead = true;
                changed = true;
            }
            // The file is rewritten only when at least one report actually changed to read.
            if (changed)
            {
                var written = PersistJson(SerializeLocked());
                if (written.HasValue) _lastDiskWrite = written.Value;
            }
        }
    }

    public List<TeamFeedbackReport> GetReports(string? projectPath = null, bool unreadOnly = false)
    {
        var normalizedPath = projectPath != null ? Path.GetFullPath(projectPath) : null;
        lock (_lock)
        {
            ReloadIfStaleLocked();
            return _reports
                .Where(r => !unreadOnly || !r.IsRead)
                .Where(r => normalizedPath == null ||
                            string.Equals(r.ProjectPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.CompletedAt)
                .ToList();
        }
    }

    private void ReloadIfStaleLocked()
    {
        try
        {
            if (!File.Exists(FeedbackPath)) return;
            var diskWrite = File.GetLastWriteTimeUtc(FeedbackPath);
            // Another process or instance wrote newer data; its list replaces memory completely,
            // discarding anything not yet on disk here.
            if (diskWrite <= _lastDiskWrite) return;
            var json = File.ReadAllText(FeedbackPath);
            _reports = JsonSerializer.Deserialize<List<TeamFeedbackReport>>(json, JsonDefaults.ReadOptions) ?? new();
            _lastDiskWrite = diskWrite;
        }
        catch { /* keep current in-memory state */ }
    }

    private void PruneReadReportsLocked()
    {
        var readReports = _reports.Where(r => r.IsRead).OrderByDescending(r => r.CompletedAt).ToList();
        // Unread reports are never pruned; read ones keep the newest 100, e.g. 130 read reports
        // lose the oldest 30.
        if (readReports.Count <= 100) return;
        var toRemove = new HashSet<TeamFeedbackReport>(readReports.Skip(100));
        _reports = _reports.Where(r => !toRemove.Contains(r)).ToList();
    }

    private void Load()
    {
        lock (_lock)
        {
            if (!File.Exists(FeedbackPath)) { _reports = new(); return; }
            try
            {
                var tmpPath = FeedbackPath + ".tmp";
                // A leftover temp file from an interrupted save is removed; the main file is still
                // the last complete write.
                if (File.Exists(tmpPath)) File.Delete(tmpPath);
            }
            catch { }
            try
            {
                var json = File.ReadAllText(FeedbackPath);
                _reports = JsonSerializer.Deserialize<List<TeamFeedbackReport>>(json, JsonDefaults.ReadOptions) ?? new();
                _lastDiskWrite = File.GetLastWriteTimeUtc(FeedbackPath);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("TEAM_FEEDBACK", $"Load failed: {ex.Message}");
                try
                {
                    var corruptPath = FeedbackPath + ".corrupt";
                    // The unreadable file is copied aside before the next save overwrites it with
                    // an empty list.
                    File.Copy(FeedbackPath, corruptPath, overwrite: true);
                    CoreDiagnostics.Log("TEAM_FEEDBACK", $"Corrupt file backed up to {corruptPath}");
                }
                catch { }
                _reports = new();
            }
        }
    }

    private string SerializeLocked() => JsonSerializer.Serialize(_reports, JsonDefaults.Options);

    private DateTime? PersistJson(string json)
    {
        try
        {
            Directory.CreateDirectory(FeedbackDir);
            var tmpPath = FeedbackPath + ".tmp";
            // Write to a temp file then move over the target, so readers never see a half-written
            // reports file.
            File.WriteAllText(tmpPath, json);
            File.Move(tmpPath, FeedbackPath, overwrite: true);
            // The file's own timestamp is returned so the stale check compares like with like.
            return File.GetLastWriteTimeUtc(FeedbackPath);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEAM_FEEDBACK", $"Save failed: {ex.Message}");
            return null;
        }
    }
}
