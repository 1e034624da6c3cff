using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The team backlog: every project's features and queue gates in one store (backlog.json), with
/// retired features moved to archive.json. Reads hand out deep clones; every edit goes through a
/// method here, is saved at once and raises <see cref="OnChanged"/>. A change written to the file
/// by another process is picked up by a watcher and raises <see cref="OnExternalChange"/>.
/// </summary>
public class BacklogService : IDisposable
{
    /// <summary>Why the archive could not be read: locked right now (Transient) or unreadable (Corrupt).</summary>
    public enum ArchiveReadFault { None, Transient, Corrupt }

    /// <summary>The outcome of <see cref="SetDependencies"/>.</summary>
    public readonly record struct DependencyUpdateResult(
        bool Accepted, string? Reason, IReadOnlyList<string> DependsOn, bool Changed);

    private sealed class BacklogDocument
    {
        public List<BacklogFeature> Features { get; set; } = new();
        public List<QueueGate> Gates { get; set; } = new();
    }

    private readonly Lock _lock = new();
    private readonly string _directory;
    private List<BacklogFeature> _features = new();
    private List<QueueGate> _gates = new();
    private readonly HashSet<string> _planningActive = new(StringComparer.Ordinal);
    private readonly Func<int> _archiveRetentionDays;
    private string? _lastWritten;
    private FileSystemWatcher? _watcher;

    public event Action? OnChanged;
    public event Action? OnExternalChange;

    /// <param name="archiveRetentionDays">Days an archived feature stays in archive.json before a prune moves it to a pruned sidecar.</param>
    public BacklogService(string? directory = null, Func<int>? archiveRetentionDays = null)
    {
        _directory = directory ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "team");
        _archiveRetentionDays = archiveRetentionDays ?? (() => new AppSettings().ArchiveRetentionDays);
    }

    /// <summary>Entry cap of archive.json; older entries are pruned to a sidecar.</summary>
    private const int ArchiveCapCount = 200;
    /// <summary>Raw byte budget of archive.json.</summary>
    private const long MaxArchiveRawBytes = 64L * 1024 * 1024;

    private string BacklogPath => Path.Combine(_directory, "backlog.json");
    private string ArchivePath => Path.Combine(_directory, "archive.json");
    /// <summary>Where the team worker writes its phase sessions' history files (a feature's SessionHistoryPaths).</summary>
    public string SessionHistoryDirectory => Path.Combine(_directory, "sessions");

    // ─────────────────────────── load / save ───────────────────────────

    /// <summary>
    /// Reads backlog.json (a missing file is an empty backlog) and starts watching it. A file that
    /// does not parse is kept as backlog.json.corrupt and the backlog starts empty, as the other
    /// stores do.
    /// </summary>
    public void Load()
    {
        try
        {
            ReadFromDisk();
        }
        catch (JsonException ex)
        {
            CoreDiagnostics.Log("BACKLOG", $"backlog.json is corrupt ({ex.Message}); kept as backlog.json.corrupt, starting empty");
            File.Copy(BacklogPath, BacklogPath + ".corrupt", overwrite: true);
        }
        StartWatcher();
    }

    /// <summary>
    /// Reads the file under the lock, so a read cannot interleave with this process's own save;
    /// content this process wrote last is not reloaded.
    /// </summary>
    private bool ReadFromDisk()
    {
        lock (_lock)
        {
            string? json = File.Exists(BacklogPath) ? File.ReadAllText(BacklogPath) : null;
            if (json != null && json == _lastWritten) return false;
            var doc = string.IsNullOrWhiteSpace(json)
                ? new BacklogDocument()
                : JsonSerializer.Deserialize<BacklogDocument>(json, JsonDefaults.Options) ?? new BacklogDocument();
            _features = doc.Features;
            _gates = doc.Gates;
            _lastWritten = json;
            return true;
        }
    }

    private void StartWatcher()
    {
        if (_watcher != null) return;
        Directory.CreateDirectory(_directory);
        _watcher = new FileSystemWatcher(_directory, "backlog.json")
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
        };
        _watcher.Changed += (_, _) => ReloadExternal();
        _watcher.Created += (_, _) => ReloadExternal();
        _watcher.Renamed += (_, _) => ReloadExternal();
        _watcher.EnableRaisingEvents = true;
    }

    private void ReloadExternal()
    {
        try
        {
            if (ReadFromDisk()) OnExternalChange?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A half-written or locked file is read again on the next change event.
        }
    }

    /// <summary>Writes the board; the caller holds the lock.</summary>
    private void SaveLocked()
    {
        var json = JsonSerializer.Serialize(new BacklogDocument { Features = _features, Gates = _gates }, JsonDefaults.Options);
        _lastWritten = json;
        FileHelper.AtomicWrite(BacklogPath, json);
    }

    /// <summary>Runs an edit under the lock, saves when it reports a change, then raises OnChanged outside the lock.</summary>
    private bool Mutate(Func<bool> edit)
    {
        bool changed;
        lock (_lock)
        {
            changed = edit();
            if (changed) SaveLocked();
        }
        if (changed) OnChanged?.Invoke();
        return changed;
    }

    private BacklogFeature? FindLocked(string id) =>
        _features.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));

    private IEnumerable<BacklogFeature> ProjectLocked(string? projectPath) =>
        projectPath == null ? _features : _features.Where(f => PathHelper.PathEqualsSafe(f.ProjectPath, projectPath));

    private IEnumerable<QueueGate> ProjectGatesLocked(string projectPath) =>
        _gates.Where(g => PathHelper.PathEqualsSafe(g.ProjectPath, projectPath));

    /// <summary>Re-densifies one project's queue spine after a status or membership change.</summary>
    private void RenumberLocked(string? projectPath)
    {
        if (string.IsNullOrEmpty(projectPath)) return;
        var features = ProjectLocked(projectPath).ToList();
        var gates = ProjectGatesLocked(projectPath).ToList();
        QueueOrdering.AutoPlaceNewQueueEntries(features, gates);
        QueueOrdering.AssignDenseQueueOrder(features, gates);
    }

    private static bool IsTerminal(FeatureStatus s) => s is FeatureStatus.Done or FeatureStatus.Cancelled;

    /// <summary>A detached copy for callers (cross-thread snapshots): edits go through this service only.</summary>
    private static BacklogFeature Clone(BacklogFeature f) =>
        JsonSerializer.Deserialize<BacklogFeature>(JsonSerializer.Serialize(f, JsonDefaults.Options), JsonDefaults.Options)!;

    // ─────────────────────────── reads ───────────────────────────

    /// <summary>Clones of the features of one project (null: every project), in persistent queue order.</summary>
    public List<BacklogFeature> GetFeatures(string? projectPath = null)
    {
        lock (_lock) return ProjectLocked(projectPath).InPersistentOrder().Select(Clone).ToList();
    }

    public BacklogFeature? GetFeatureById(string id)
    {
        lock (_lock) return FindLocked(id) is { } found ? Clone(found) : null;
    }

    public List<BacklogFeature> GetFeaturesByStatus(string? projectPath, FeatureStatus status)
    {
        lock (_lock) return ProjectLocked(projectPath).Where(f => f.Status == status)
            .InPersistentOrder().Select(Clone).ToList();
    }

    public List<BacklogFeature> GetChildren(string parentId)
    {
        lock (_lock) return _features.Where(f => f.ParentId == parentId)
            .InPersistentOrder().Select(Clone).ToList();
    }

    public List<QueueGate> GetGates(string projectPath)
    {
        lock (_lock) return ProjectGatesLocked(projectPath).Select(g => g.DeepClone()).ToList();
    }

    /// <summary>
    /// The feature and a dependency lookup over the whole live backlog, read under one lock so
    /// both describe the same moment. A miss gives (null, null).
    /// </summary>
    public (BacklogFeature?, Dictionary<string, BacklogFeature>?) SnapshotFeatureConsistent(string id)
    {
        lock (_lock)
        {
            var feature = FindLocked(id);
            if (feature == null) return (null, null);
            var lookup = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
            foreach (var f in _features) lookup.TryAdd(f.Id, Clone(f));
            return (Clone(feature), lookup);
        }
    }

    public List<BacklogFeature> GetFeaturesNeedingUserInput()
    {
        lock (_lock) return _features.Where(f => f.Status == FeatureStatus.AwaitingUser || f.NeedsUserInput)
            .Select(Clone).ToList();
    }

    /// <summary>The ids in the feature's DependsOn that are not yet done or retired.</summary>
    public List<string> GetUnsatisfiedDependencies(string id)
    {
        lock (_lock)
        {
            var feature = FindLocked(id);
            return feature == null ? new List<string>() : DependencyGraph.UnsatisfiedDependencies(feature, LookupLocked());
        }
    }

    private Dictionary<string, BacklogFeature> LookupLocked()
    {
        var lookup = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        foreach (var f in _features) lookup.TryAdd(f.Id, f);
        return lookup;
    }

    /// <summary>Unfinished features of one project (null: every project).</summary>
    public int CountUnfinished(string? projectPath = null)
    {
        lock (_lock) return ProjectLocked(projectPath).Count(f => !IsTerminal(f.Status));
    }

    /// <summary>The team strip's pipeline counters over every project (see <see cref="TeamStripTally"/>).</summary>
    public (int Backlog, int Planning, int Paused, int Queued, int Executing, int Done, int Total) CountStripBuckets()
    {
        lock (_lock) return TeamStripTally.Count(_features);
    }

    /// <summary>Projects that hold any unfinished feature.</summary>
    public List<string> GetProjectsWithTeamWork()
    {
        lock (_lock) return PlanningPolicy.DistinctProjectPaths(_features.Where(f => !IsTerminal(f.Status)));
    }

    /// <summary>Projects with work a worker can run now: a startable queued task or one in progress.</summary>
    public List<string> GetProjectsWithPendingWork()
    {
        lock (_lock) return PlanningPolicy.DistinctProjectPaths(
            _features.Where(f => f.Status == FeatureStatus.InProgress && !f.IsEpic).Concat(StartableLocked(null)));
    }

    /// <summary>Projects holding a feature whose integration review round is still pending.</summary>
    public List<string> GetProjectsWithDeferredIntegrationRounds()
    {
        lock (_lock) return PlanningPolicy.DistinctProjectPaths(_features.Where(f => f.IntegrationReviewPending));
    }

    /// <summary>Queued, non-epic tasks whose dependencies are all satisfied, in execution order.</summary>
    private IEnumerable<BacklogFeature> StartableLocked(string? projectPath)
    {
        var lookup = LookupLocked();
        return ProjectLocked(projectPath)
            .Where(f => f.Status == FeatureStatus.Queued && !f.IsEpic)
            .Where(f => DependencyGraph.UnsatisfiedDependencies(f, lookup).Count == 0)
            .InExecutionOrder();
    }

    public int CountStartableTasks(string projectPath)
    {
        lock (_lock) return StartableLocked(projectPath).Count();
    }

    /// <summary>
    /// The project whose next startable task was queued first, skipping <paramref name="exclude"/>
    /// and, when <paramref name="candidates"/> is given, looking only at those projects.
    /// </summary>
    public string? GetNextQueuedProject(IEnumerable<string>? exclude, IEnumerable<string>? candidates = null)
    {
        var excluded = exclude?.ToList() ?? new List<string>();
        var only = candidates?.ToList();
        lock (_lock)
        {
            return StartableLocked(null)
                .Where(f => !string.IsNullOrEmpty(f.ProjectPath))
                .Where(f => !excluded.Any(e => PathHelper.PathEqualsSafe(e, f.ProjectPath)))
                .Where(f => only == null || only.Any(c => PathHelper.PathEqualsSafe(c, f.ProjectPath)))
                .OrderBy(f => f.CreatedAt)
                .Select(f => f.ProjectPath)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// The feature the project's worker runs next and its first unfinished phase: the running
    /// task first, then the head of the startable queue. Null when nothing is left to run.
    /// </summary>
    public (BacklogFeature, BacklogPhase)? GetNextPendingPhase(string projectPath)
    {
        lock (_lock)
        {
            var candidates = ProjectLocked(projectPath)
                .Where(f => f.Status == FeatureStatus.InProgress && !f.IsEpic)
                .Concat(StartableLocked(projectPath));
            foreach (var f in candidates)
            {
                var phase = f.Phases.OrderBy(p => p.Order).FirstOrDefault(p => !BacklogPhase.IsTerminalStatus(p.Status));
                if (phase != null) return (Clone(f), phase.DeepClone());
            }
            return null;
        }
    }

    /// <summary>The project's Done features completed after the previous gate was released, up to this gate.</summary>
    public List<BacklogFeature> GetFeaturesCompletedSinceLastGate(string projectPath, QueueGate gate)
    {
        lock (_lock)
        {
            var since = ProjectGatesLocked(projectPath)
                .Where(g => g.Id != gate.Id && g.ReleasedAt is not null)
                .Select(g => g.ReleasedAt!.Value)
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();
            return ProjectLocked(projectPath)
                .Where(f => f.Status == FeatureStatus.Done && (f.CompletedAt ?? f.UpdatedAt) > since)
                .OrderBy(f => f.CompletedAt ?? f.UpdatedAt)
                .Select(Clone).ToList();
        }
    }

    // ─────────────────────────── edits ───────────────────────────

    /// <summary>
    /// Adds a new idea to the backlog. A backlog-only feature stops at PlanApproved after planning;
    /// a triage one is a proposal that waits for the user to promote it.
    /// </summary>
    public BacklogFeature AddFeature(string? projectPath, string rawIdea, string? createdByChatId,
        int? priority = null, bool backlogOnly = false, bool needsTriage = false)
    {
        var feature = new BacklogFeature
        {
            ProjectPath = projectPath,
            RawIdea = rawIdea,
            CreatedByChatId = createdByChatId,
            BacklogOnly = backlogOnly,
            NeedsTriage = needsTriage,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
        if (priority is { } p) feature.Priority = p;
        Mutate(() =>
        {
            _features.Add(feature);
            RenumberLocked(projectPath);
            return true;
        });
        return Clone(feature);
    }

    /// <summary>
    /// Applies <paramref name="edit"/> to the live feature and saves. False when the id is unknown.
    /// An exception thrown by the edit leaves the board unsaved and propagates.
    /// </summary>
    public bool ModifyFeature(string id, Action<BacklogFeature> edit)
    {
        var found = false;
        Mutate(() =>
        {
            var feature = FindLocked(id);
            if (feature == null) return false;
            var before = Clone(feature);
            try { edit(feature); }
            catch
            {
                _features[_features.IndexOf(feature)] = before;
                throw;
            }
            found = true;
            feature.UpdatedAt = DateTime.UtcNow;
            if (feature.Status == FeatureStatus.Done && before.Status != FeatureStatus.Done)
                feature.CompletedAt ??= DateTime.UtcNow;
            RenumberLocked(feature.ProjectPath);
            return true;
        });
        return found;
    }

    public bool MarkFeatureStatus(string id, FeatureStatus status) =>
        ModifyFeature(id, f => f.Status = status);

    public bool MarkPhaseStatus(string featureId, string phaseId, PhaseStatus status) =>
        ModifyFeature(featureId, f =>
        {
            var phase = f.Phases.FirstOrDefault(p => p.Id == phaseId);
            if (phase != null) phase.Status = status;
        });

    public bool ModifyGate(string id, Action<QueueGate> edit) => Mutate(() =>
    {
        var gate = _gates.FirstOrDefault(g => g.Id == id);
        if (gate == null) return false;
        edit(gate);
        RenumberLocked(gate.ProjectPath);
        return true;
    });

    /// <summary>
    /// Removes the feature (and its epic children) when <paramref name="canDelete"/> allows it; false
    /// when the id is unknown, an InvalidOperationException when <paramref name="canDelete"/> refuses.
    /// </summary>
    public bool DeleteFeature(string id, Func<BacklogFeature, bool> canDelete) => Mutate(() =>
    {
        var feature = FindLocked(id);
        if (feature == null) return false;
        if (!canDelete(feature)) throw new InvalidOperationException($"Feature '{id}' is {feature.Status} and cannot be deleted.");
        _features.RemoveAll(f => f.Id == id || f.ParentId == id);
        _planningActive.Remove(id);
        RenumberLocked(feature.ProjectPath);
        return true;
    });

    public bool RemoveFeature(string id) => DeleteFeature(id, _ => true);

    /// <summary>
    /// Moves the feature (and its epic children) out of the live backlog into archive.json when
    /// <paramref name="canArchive"/> allows it.
    /// </summary>
    public bool ArchiveFeature(string id, Func<BacklogFeature, bool> canArchive) => Mutate(() =>
    {
        var feature = FindLocked(id);
        if (feature == null || !canArchive(feature)) return false;
        var moved = _features.Where(f => f.Id == id || f.ParentId == id).ToList();
        var now = DateTime.UtcNow;
        foreach (var f in moved)
        {
            f.ArchivedAt = now;
            f.QueueOrder = null;
        }
        var archive = ReadArchive(out var fault);
        if (fault != ArchiveReadFault.None)
            throw new InvalidOperationException("archive.json could not be read; the feature stays in the backlog.");
        archive.AddRange(moved.Select(Clone));
        PruneToSidecar(archive, now);
        FileHelper.AtomicWrite(ArchivePath, JsonSerializer.Serialize(archive, JsonDefaults.Options));
        _features.RemoveAll(moved.Contains);
        _planningActive.Remove(id);
        RenumberLocked(feature.ProjectPath);
        return true;
    });

    /// <summary>Sends every queued or running task back to the plan-approved backlog, phases reset to Pending.</summary>
    public void ReturnAllInFlightToBacklog() => Mutate(() =>
    {
        var changed = false;
        foreach (var f in _features.Where(f => f.Status is FeatureStatus.Queued or FeatureStatus.InProgress))
        {
            f.Status = FeatureStatus.PlanApproved;
            foreach (var ph in f.Phases.Where(p => p.Status is PhaseStatus.InProgress or PhaseStatus.InReview))
                ph.Status = PhaseStatus.Pending;
            f.UpdatedAt = DateTime.UtcNow;
            changed = true;
        }
        foreach (var project in PlanningPolicy.DistinctProjectPaths(_features)) RenumberLocked(project);
        return changed;
    });

    // ─────────────────────────── planning claims ───────────────────────────

    /// <summary>Claims the feature for a planner, before its session is up, so no second planner starts on it.</summary>
    public void MarkPlanningActive(string id)
    {
        lock (_lock) _planningActive.Add(id);
    }

    public void MarkPlanningInactive(string id)
    {
        lock (_lock) _planningActive.Remove(id);
    }

    public bool IsPlanningActiveAnywhere(string id)
    {
        lock (_lock) return _planningActive.Contains(id);
    }

    // ─────────────────────────── proposals ───────────────────────────

    /// <summary>An untriaged proposal: still flagged for triage and not yet planned or started.</summary>
    public bool IsUntriagedProposal(string id)
    {
        lock (_lock)
        {
            var f = FindLocked(id);
            return f != null && f.NeedsTriage && f.Status == FeatureStatus.Planning;
        }
    }

    /// <summary>Accepts a proposal into the backlog, where the planning sweep picks it up.</summary>
    public bool PromoteProposal(string id) => Mutate(() =>
    {
        var f = FindLocked(id);
        if (f == null || !f.NeedsTriage || f.Status != FeatureStatus.Planning) return false;
        f.NeedsTriage = false;
        f.UpdatedAt = DateTime.UtcNow;
        return true;
    });

    /// <summary>Cancels a proposal that is still untriaged; false once it was promoted, started or is gone.</summary>
    public bool CancelUntriagedProposal(string id, string reason) => Mutate(() =>
    {
        var f = FindLocked(id);
        if (f == null || !f.NeedsTriage || f.Status != FeatureStatus.Planning) return false;
        f.Status = FeatureStatus.Cancelled;
        f.ErrorSummary = reason;
        f.UpdatedAt = DateTime.UtcNow;
        return true;
    });

    // ─────────────────────────── epics ───────────────────────────

    /// <summary>
    /// Turns an epic's held sub-task plans (<see cref="BacklogFeature.PendingSubTasks"/>) into child
    /// tasks, each carrying its sub-task plan as its one phase, and approves the unit: the children are queued, or held
    /// at PlanApproved for a backlog-only epic. Children that already exist are kept.
    /// </summary>
    public void MaterializeEpicChildren(string epicId) => Mutate(() =>
    {
        var epic = FindLocked(epicId);
        if (epic == null || !epic.IsEpic) return false;
        var childStatus = epic.BacklogOnly ? FeatureStatus.PlanApproved : FeatureStatus.Queued;
        if (!_features.Any(f => f.ParentId == epicId))
        {
            var created = epic.CreatedAt;
            foreach (var sub in epic.PendingSubTasks)
            {
                var child = new BacklogFeature
                {
                    ProjectPath = epic.ProjectPath,
                    ParentId = epic.Id,
                    Title = sub.Title,
                    RawIdea = sub.Description,
                    CreatedByChatId = epic.CreatedByChatId,
                    Priority = epic.Priority,
                    Status = childStatus,
                    BacklogOnly = epic.BacklogOnly,
                    Phases = new List<BacklogPhase> { BacklogPhase.CreateNew(1, sub.Title, sub.Description) },
                    CreatedAt = created = created.AddTicks(1),
                    UpdatedAt = DateTime.UtcNow,
                };
                _features.Add(child);
            }
        }
        epic.PendingSubTasks = new List<SubTaskPlan>();
        epic.Status = childStatus;
        epic.UpdatedAt = DateTime.UtcNow;
        RenumberLocked(epic.ProjectPath);
        return true;
    });

    private bool SetUnitStatusLocked(string epicId, FeatureStatus status, Func<BacklogFeature, bool> applies)
    {
        var epic = FindLocked(epicId);
        if (epic == null) return false;
        var changed = false;
        foreach (var f in _features.Where(f => f.Id == epicId || f.ParentId == epicId).Where(applies))
        {
            f.Status = status;
            f.PausedByUser = status == FeatureStatus.Paused;
            var active = f.Phases.FirstOrDefault(ph => ph.Status is PhaseStatus.InProgress or PhaseStatus.InReview);
            if (active != null && status != FeatureStatus.Queued)
            {
                if (active.Status == PhaseStatus.InReview) active.SkipDevelopment = true;
                active.Status = PhaseStatus.Pending;
            }
            f.UpdatedAt = DateTime.UtcNow;
            changed = true;
        }
        RenumberLocked(epic.ProjectPath);
        return changed;
    }

    /// <summary>Queues the epic unit: the epic and every unfinished child that waits in the backlog or is paused.</summary>
    public void QueueEpicChildren(string epicId) => Mutate(() => SetUnitStatusLocked(epicId, FeatureStatus.Queued,
        f => f.Status is FeatureStatus.PlanApproved or FeatureStatus.Paused));

    /// <summary>Pauses the epic unit: the epic and every queued or running child.</summary>
    public void PauseEpicChildren(string epicId) => Mutate(() => SetUnitStatusLocked(epicId, FeatureStatus.Paused,
        f => f.Status is FeatureStatus.Queued or FeatureStatus.InProgress or FeatureStatus.PlanApproved));

    /// <summary>Cancels the epic's unfinished children.</summary>
    public void CancelEpicChildren(string epicId) => Mutate(() => SetUnitStatusLocked(epicId, FeatureStatus.Cancelled,
        f => f.ParentId == epicId && !IsTerminal(f.Status)));

    // ─────────────────────────── queue ───────────────────────────

    /// <summary>
    /// A feature is held back from the queue while a dependency is neither satisfied nor itself
    /// already queued or running ahead of it.
    /// </summary>
    public bool IsPromotionDependencyBlocked(string id) => IsPromotionDependencyBlocked(id, out _);

    public bool IsPromotionDependencyBlocked(string id, out IReadOnlyList<string> blockers)
    {
        lock (_lock)
        {
            var feature = FindLocked(id);
            var lookup = LookupLocked();
            blockers = feature == null
                ? Array.Empty<string>()
                : DependencyGraph.UnsatisfiedDependencies(feature, lookup)
                    .Where(d => lookup[d].Status is not (FeatureStatus.Queued or FeatureStatus.InProgress))
                    .ToList();
            return blockers.Count > 0;
        }
    }

    /// <summary>
    /// Moves an approved feature (with its whole epic unit) into the queue. Refuses a feature that
    /// is not PlanApproved, has no plan, or is blocked by dependencies.
    /// </summary>
    public bool PromoteToQueue(string id, out int unitCount, out string? refusal, out IReadOnlyList<string> promotedIds)
    {
        int count = 0;
        string? why = null;
        var ids = new List<string>();
        IsPromotionDependencyBlocked(id, out var blockers);
        Mutate(() =>
        {
            var f = FindLocked(id);
            if (f == null) { why = $"Feature '{id}' not found"; return false; }
            if (f.Status != FeatureStatus.PlanApproved) { why = $"Feature '{id}' is {f.Status}, not PlanApproved"; return false; }
            if (PlanningPolicy.RejectsQueueWithoutPlan(f)) { why = $"Feature '{id}' has an empty plan"; return false; }
            if (blockers.Count > 0) { why = $"Blocked by dependencies: {string.Join(", ", blockers)}"; return false; }
            var epicId = f.IsEpic ? f.Id : f.ParentId;
            var unit = epicId == null
                ? new List<BacklogFeature> { f }
                : _features.Where(x => (x.Id == epicId || x.ParentId == epicId) && x.Status == FeatureStatus.PlanApproved).ToList();
            foreach (var x in unit)
            {
                x.Status = FeatureStatus.Queued;
                x.UpdatedAt = DateTime.UtcNow;
                ids.Add(x.Id);
            }
            count = unit.Count;
            RenumberLocked(f.ProjectPath);
            return true;
        });
        unitCount = count;
        refusal = why;
        promotedIds = ids;
        return why == null;
    }

    /// <summary>
    /// Moves one queue row to <paramref name="index"/> among the project's queue units. Refused when
    /// the id is not a top-level queue row, or when the new order would put a row ahead of a
    /// dependency still waiting in the queue.
    /// </summary>
    public bool ReorderQueueUnanchored(string projectPath, string id, int index) => Mutate(() =>
    {
        var features = ProjectLocked(projectPath).ToList();
        var gates = ProjectGatesLocked(projectPath).ToList();
        var units = QueueOrdering.GetQueueUnits(features, gates);
        var current = units.FindIndex(u => !u.IsGate && u.Id == id);
        if (current < 0 || index < 0) return false;
        var moving = units[current];
        units.RemoveAt(current);
        units.Insert(Math.Min(index, units.Count), moving);
        var position = units.Select((u, i) => (u.Id, i)).ToDictionary(x => x.Id, x => x.i, StringComparer.Ordinal);
        foreach (var unit in units.Where(u => !u.IsGate))
            foreach (var dep in unit.Feature!.DependsOn)
                if (position.TryGetValue(dep, out var depAt) && depAt > position[unit.Id]) return false;
        for (var i = 0; i < units.Count; i++)
        {
            if (units[i].Feature is { } f) features.First(x => x.Id == f.Id).QueueOrder = i;
            else gates.First(g => g.Id == units[i].Id).QueueOrder = i;
        }
        QueueOrdering.AssignDenseQueueOrder(features, gates);
        return true;
    });

    /// <summary>
    /// Re-sorts the project's queue rows so every row follows its dependencies (stable dependency
    /// order), keeping the slots the rows held. Returns how many rows moved.
    /// </summary>
    public int ResortQueueByDependencies(string projectPath)
    {
        var moved = 0;
        Mutate(() =>
        {
            var features = ProjectLocked(projectPath).ToList();
            var rows = QueueOrdering.GetQueueRows(features);
            var slots = rows.Select(r => r.QueueOrder).ToList();
            var sorted = DependencyGraph.TopologicalOrder(rows);
            for (var i = 0; i < sorted.Count; i++)
            {
                if (!ReferenceEquals(sorted[i], rows[i])) moved++;
                sorted[i].QueueOrder = slots[i];
            }
            QueueOrdering.AssignDenseQueueOrder(features, ProjectGatesLocked(projectPath));
            return moved > 0;
        });
        return moved;
    }

    /// <summary>Validates and writes a feature's DependsOn list against the live backlog.</summary>
    public DependencyUpdateResult SetDependencies(string id, List<string> dependsOn)
    {
        DependencyUpdateResult result = new(false, $"Feature '{id}' not found", Array.Empty<string>(), false);
        Mutate(() =>
        {
            var feature = FindLocked(id);
            if (feature == null) return false;
            var validation = DependencyGraph.ValidateDependsOn(feature, dependsOn, _features);
            if (!validation.Accepted)
            {
                result = new(false, validation.Reason, Array.Empty<string>(), false);
                return false;
            }
            var changed = !feature.DependsOn.SequenceEqual(validation.Normalized, StringComparer.Ordinal);
            if (changed)
            {
                feature.DependsOn = validation.Normalized.ToList();
                feature.UpdatedAt = DateTime.UtcNow;
            }
            result = new(true, null, validation.Normalized, changed);
            return changed;
        });
        return result;
    }

    // ─────────────────────────── archive ───────────────────────────

    private List<BacklogFeature> ReadArchive(out ArchiveReadFault fault)
    {
        fault = ArchiveReadFault.None;
        if (!File.Exists(ArchivePath)) return new List<BacklogFeature>();
        string json;
        try { json = File.ReadAllText(ArchivePath); }
        catch (IOException) { fault = ArchiveReadFault.Transient; return new List<BacklogFeature>(); }
        try { return JsonSerializer.Deserialize<List<BacklogFeature>>(json, JsonDefaults.Options) ?? new List<BacklogFeature>(); }
        catch (JsonException) { fault = ArchiveReadFault.Corrupt; return new List<BacklogFeature>(); }
    }

    public List<BacklogFeature> GetArchivedFeatures(string? projectPath) => GetArchivedFeatures(projectPath, out _);

    public List<BacklogFeature> GetArchivedFeatures(string? projectPath, out ArchiveReadFault fault) =>
        ReadArchive(out fault)
            .Where(f => projectPath == null || PathHelper.PathEqualsSafe(f.ProjectPath, projectPath))
            .OrderByDescending(f => f.ArchivedAt)
            .ToList();

    public (BacklogFeature?, ArchiveReadFault) TryResolveArchivedFeature(string id)
    {
        var archive = ReadArchive(out var fault);
        return (archive.FirstOrDefault(f => f.Id == id), fault);
    }

    public (List<BacklogFeature>?, ArchiveReadFault) TryGetArchivedFeatures(IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet(StringComparer.Ordinal);
        var archive = ReadArchive(out var fault);
        return fault != ArchiveReadFault.None ? (null, fault) : (archive.Where(f => wanted.Contains(f.Id)).ToList(), fault);
    }

    // ─────────────────────────── archive pruning ───────────────────────────

    private string SidecarPath(string stamp) => Path.Combine(_directory, $"archive-pruned-{stamp}.json");

    private static long RawBytes(List<BacklogFeature> archive) =>
        System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(archive, JsonDefaults.Options));

    /// <summary>
    /// Which archive entries a prune cuts, and why: older than the retention, beyond the newest
    /// <paramref name="cap"/> entries, or (oldest first) while the archive is over its byte budget.
    /// </summary>
    private static Dictionary<string, CutReason> PlanPrune(List<BacklogFeature> archive, DateTime now,
        int retentionDays, int cap, long maxBytes)
    {
        var cut = new Dictionary<string, CutReason>(StringComparer.Ordinal);
        var newestFirst = archive.OrderByDescending(f => f.ArchivedAt ?? f.UpdatedAt).ToList();
        foreach (var f in newestFirst)
            if (retentionDays > 0 && (f.ArchivedAt ?? f.UpdatedAt) < now.AddDays(-retentionDays)) cut.TryAdd(f.Id, CutReason.Age);
        foreach (var f in newestFirst.Where(f => !cut.ContainsKey(f.Id)).Skip(cap)) cut.TryAdd(f.Id, CutReason.Count);
        var kept = newestFirst.Where(f => !cut.ContainsKey(f.Id)).ToList();
        while (kept.Count > 0 && RawBytes(kept) > maxBytes)
        {
            cut.TryAdd(kept[^1].Id, CutReason.Bytes);
            kept.RemoveAt(kept.Count - 1);
        }
        return cut;
    }

    /// <summary>Moves the entries a prune cuts out of <paramref name="archive"/> into today's pruned sidecar.</summary>
    private void PruneToSidecar(List<BacklogFeature> archive, DateTime now)
    {
        var cut = PlanPrune(archive, now, _archiveRetentionDays(), ArchiveCapCount, MaxArchiveRawBytes);
        if (cut.Count == 0) return;
        var path = SidecarPath(now.ToString("yyyyMMdd"));
        var sidecar = File.Exists(path)
            ? JsonSerializer.Deserialize<List<BacklogFeature>>(File.ReadAllText(path), JsonDefaults.Options) ?? new()
            : new List<BacklogFeature>();
        sidecar.AddRange(archive.Where(f => cut.ContainsKey(f.Id)));
        FileHelper.AtomicWrite(path, JsonSerializer.Serialize(sidecar, JsonDefaults.Options));
        archive.RemoveAll(f => cut.ContainsKey(f.Id));
    }

    /// <summary>The pruned sidecars on disk, newest first.</summary>
    public List<PrunedSidecarInfo> ListPrunedSidecars()
    {
        if (!Directory.Exists(_directory)) return new List<PrunedSidecarInfo>();
        var result = new List<PrunedSidecarInfo>();
        foreach (var path in Directory.GetFiles(_directory, "archive-pruned-*.json"))
        {
            var stamp = Path.GetFileNameWithoutExtension(path)["archive-pruned-".Length..];
            int count;
            try { count = JsonSerializer.Deserialize<List<BacklogFeature>>(File.ReadAllText(path), JsonDefaults.Options)?.Count ?? 0; }
            catch (Exception ex) when (ex is IOException or JsonException) { count = 0; }
            result.Add(new PrunedSidecarInfo(stamp, count, new FileInfo(path).Length));
        }
        return result.OrderByDescending(s => s.Stamp, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Puts a pruned sidecar's entries back into archive.json. Entries that are live again or
    /// already archived are skipped, and so are rows that never were archived. When some restored
    /// entries would be cut again by the next prune, the restore is refused unless
    /// <paramref name="force"/> is set.
    /// </summary>
    public RestorePrunedSidecarResult RestorePrunedSidecar(string stamp, DateTime now, int retentionDays,
        int archiveCapCount, long maxArchiveRawBytes, bool force)
    {
        RestorePrunedSidecarResult Refuse(string reason, int requested = 0, int origin = 0, int live = 0, int dup = 0) =>
            new(stamp, false, requested, 0, 0, origin, live, dup, File.Exists(ArchivePath) ? new FileInfo(ArchivePath).Length : 0,
                false, reason, new Dictionary<string, CutReason>());
        var path = SidecarPath(stamp);
        if (!File.Exists(path)) return Refuse($"No pruned sidecar for {stamp}.");
        lock (_lock)
        {
            List<BacklogFeature> entries;
            try { entries = JsonSerializer.Deserialize<List<BacklogFeature>>(File.ReadAllText(path), JsonDefaults.Options) ?? new(); }
            catch (Exception ex) when (ex is IOException or JsonException) { return Refuse($"The sidecar {stamp} cannot be read: {ex.Message}"); }
            var archive = ReadArchive(out var fault);
            if (fault != ArchiveReadFault.None) return Refuse("archive.json cannot be read right now.", entries.Count);
            int origin = 0, live = 0, dup = 0;
            var restorable = new List<BacklogFeature>();
            foreach (var f in entries)
            {
                if (f.ArchivedAt is null) origin++;
                else if (FindLocked(f.Id) != null) live++;
                else if (archive.Any(a => a.Id == f.Id) || restorable.Any(r => r.Id == f.Id)) dup++;
                else restorable.Add(f);
            }
            var candidate = archive.Concat(restorable).ToList();
            var cut = PlanPrune(candidate, now, retentionDays, archiveCapCount, maxArchiveRawBytes);
            var cutBy = restorable.Where(f => cut.ContainsKey(f.Id)).ToDictionary(f => f.Id, f => cut[f.Id], StringComparer.Ordinal);
            if (cutBy.Count > 0 && !force)
                return Refuse($"{cutBy.Count} of the restored entries would be cut again by the next prune; pass force to restore anyway.",
                    entries.Count, origin, live, dup) with { WillBeCutNextPrune = cutBy.Count, RestoredSurvivingNextPrune = restorable.Count - cutBy.Count, CutBy = cutBy };
            FileHelper.AtomicWrite(ArchivePath, JsonSerializer.Serialize(candidate, JsonDefaults.Options));
            var left = entries.Where(f => !restorable.Contains(f)).ToList();
            if (left.Count == 0) File.Delete(path);
            else FileHelper.AtomicWrite(path, JsonSerializer.Serialize(left, JsonDefaults.Options));
            var bytesAfter = new FileInfo(ArchivePath).Length;
            return new RestorePrunedSidecarResult(stamp, restorable.Count > 0, entries.Count, restorable.Count - cutBy.Count,
                cutBy.Count, origin, live, dup, bytesAfter, bytesAfter > maxArchiveRawBytes, null, cutBy);
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}
