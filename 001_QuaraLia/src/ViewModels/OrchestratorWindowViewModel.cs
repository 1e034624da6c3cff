/*
 * Keeps a live table of worker sessions and a capped activity log for an orchestrator window. It
 * listens for hub item changes, and for health and active-task events from each orchestrator the
 * activity aggregator registers, caching the latest health list per orchestrator under a lock.
 * Handlers post work to the UI dispatcher, where rows are rebuilt from all session snapshots plus
 * cached health and merged into Workers in place, and formatted log lines are appended. Disposal
 * sets a flag that handlers check before posting and again inside their posted callbacks, then
 * unsubscribes every stored delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using QuaraLia.Infrastructure;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

public sealed class OrchestratorWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Caps both the ring buffer and LogLines, and is the ring buffer's default size.
    /// </summary>
    private const int LogCap = 500;

    private readonly HubViewModel _hub;
    private readonly ActivityAggregator? _activity;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// An int rather than a bool so Interlocked and Volatile can be used: 0 means live, 1 means
    /// disposed.
    /// </summary>
    private int _disposed;

    private readonly LogRingBuffer _logBuffer = new(LogCap);

    private readonly object _attachLock = new();
    /// <summary>
    /// Stores the exact delegate instances subscribed to each orchestrator, because new lambdas
    /// would not match on unsubscribe. It also guards against attaching the same orchestrator
    /// twice.
    /// </summary>
    private readonly Dictionary<TeamOrchestratorService, (Action<IReadOnlyList<SessionHealthInfo>> OnHealth, Action<string, string> OnChanged)> _handlers = new();

    // Aggregate latest health snapshot per orchestrator so the worker table
    // can show health, detail and elapsed time for each row.
    private readonly object _healthLock = new();
    private readonly Dictionary<TeamOrchestratorService, IReadOnlyList<SessionHealthInfo>> _healthByOrchestrator = new();

    public ObservableCollection<WorkerRowVM> Workers { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();

    public OrchestratorWindowViewModel(HubViewModel hub, ActivityAggregator? activity, IUiDispatcher ui)
    {
        _hub = hub;
        _activity = activity;
        _ui = ui;

        _hub.ActiveItems.CollectionChanged += OnHubActiveItemsChanged;

        if (_activity != null)
        {
            // Existing orchestrators are attached before subscribing to new registrations. An
            // orchestrator that also arrives through the event is skipped by the ContainsKey
            // check.
            foreach (var orch in _activity.GetRegisteredOrchestrators())
                AttachOrchestrator(orch);

            _activity.OnOrchestratorRegistered += AttachOrchestrator;
        }

        // Builds the initial rows so the table is filled before any event arrives.
        RebuildWorkers();
    }

    public HubViewModel Hub => _hub;

    /// <summary>
    /// Human-readable label for a featureId. Returns the id as-is.
    /// </summary>
    internal static string ResolveFeatureLabel(string? featureId)
    {
        if (string.IsNullOrEmpty(featureId)) return "";
        return featureId!;
    }

    // ========== Wiring ==========

    private void AttachOrchestrator(TeamOrchestratorService orch)
    {
        if (orch is null) return;
        lock (_attachLock)
        {
            // Checked under the attach lock because Dispose sets the flag before taking this lock.
            // An attach racing with Dispose therefore either runs first, and its handlers are
            // removed, or sees the flag and adds nothing.
            if (Volatile.Read(ref _disposed) != 0) return;
            if (_handlers.ContainsKey(orch)) return;

            // The closures capture orch so the shared handlers know which orchestrator raised the
            // event.
            Action<IReadOnlyList<SessionHealthInfo>> onHealth = health => OnOrchestratorHealth(orch, health);
            Action<string, string> onChanged = (project, featureId) => OnOrchestratorActiveTask(orch, project, featureId);
            _handlers[orch] = (onHealth, onChanged);
            orch.OnHealthSnapshot += onHealth;
            orch.OnActiveTaskChangedV2 += onChanged;
        }

        // Posted outside the lock so the rebuild runs on the UI thread without holding the attach
        // lock.
        if (_ui.IsAvailable) _ui.Post(RebuildWorkers);
    }

    private void OnOrchestratorHealth(TeamOrchestratorService orch, IReadOnlyList<SessionHealthInfo> health)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Replaces this orchestrator's previous health list. RebuildWorkers flattens the latest
        // list from every orchestrator.
        lock (_healthLock) { _healthByOrchestrator[orch] = health; }
        if (!_ui.IsAvailable) return;

        _ui.Post(() =>
        {
            // Dispose can run between posting and execution, so the flag is checked again on the
            // UI thread.
            if (Volatile.Read(ref _disposed) != 0) return;
            RebuildWorkers();
            var time = DateTime.Now.ToString("HH:mm:ss");
            foreach (var info in health)
                AppendLog(FormatLogLine(time, info.ProjectLabel, info.Role, info.Health.ToString(), info.Detail));
        });
    }

    private void OnOrchestratorActiveTask(TeamOrchestratorService orch, string project, string featureId)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (!_ui.IsAvailable) return;

        _ui.Post(() =>
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            RebuildWorkers();
            var label = ComputeProjectLabel(project);
            // For example, featureId "F12" logs "task → F12", and null or empty logs "task
            // cleared".
            var detail = string.IsNullOrEmpty(featureId) ? "task cleared" : $"task → {featureId}";
            AppendLog(FormatLogLine(DateTime.Now.ToString("HH:mm:ss"), label, "", "ActiveTask", detail));
        });
    }

    private void OnHubActiveItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (!_ui.IsAvailable) return;

        _ui.Post(() =>
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            var time = DateTime.Now.ToString("HH:mm:ss");
            // Only added and removed items are logged. A Reset carries no item lists, so it logs
            // nothing.
            if (e.NewItems != null)
                foreach (HubWorkItemVM item in e.NewItems)
                    AppendLog(FormatLogLine(time, "", "Hub", "started", item.Title));
            if (e.OldItems != null)
                foreach (HubWorkItemVM item in e.OldItems)
                    AppendLog(FormatLogLine(time, "", "Hub", "ended", item.Title));
        });
    }

    // ========== Workers ==========

    private void RebuildWorkers()
    {
        // Without an aggregator there are no snapshots, so Workers stays as it is.
        if (_activity == null) return;

        var snapshots = _activity.GetRegisteredOrchestrators()
            .SelectMany(o => o.GetAllSessionSnapshots())
            .ToList();

        List<SessionHealthInfo> health;
        lock (_healthLock)
        {
            // The health lists are flattened into a copy under the lock, so mapping and merging
            // run without it.
            health = _healthByOrchestrator.Values.SelectMany(v => v).ToList();
        }

        var rows = MapWorkerRows(snapshots, health, ResolveFeatureLabel);

        // Diff in-place so bindings stay alive.
        MergeWorkers(rows);
    }

    /// <summary>
    /// Two passes: remove rows whose key is gone, then insert or move each row to its target index.
    /// Example: Workers [A,B,C] and rows [C,D,A]. Removal gives [A,C]. C moves to 0, giving [C,A].
    /// D is inserted at min(1,2)=1, giving [C,D,A]. A is already at 2.
    /// </summary>
    private void MergeWorkers(IReadOnlyList<WorkerRowModel> rows)
    {
        // Remove rows that are no longer present.
        for (int i = Workers.Count - 1; i >= 0; i--)
        {
            bool keep = rows.Any(r => r.Key == Workers[i].Key);
            if (!keep) Workers.RemoveAt(i);
        }

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var existing = Workers.FirstOrDefault(w => w.Key == row.Key);
            if (existing is null)
            {
                var index = Math.Min(i, Workers.Count);
                Workers.Insert(index, new WorkerRowVM(row));
            }
            else
            {
                existing.Update(row);
                var current = Workers.IndexOf(existing);
                // Existing rows are updated in place rather than replaced, so bound row objects
                // persist.
                if (current != i && i < Workers.Count)
                    Workers.Move(current, i);
            }
        }
    }

    // ========== Logs ==========

    private void AppendLog(string line)
    {
        // The buffer and LogLines grow together. When the buffer drops its oldest line, the
        // matching head of LogLines is removed. With the cap at 500, the 501st line leaves both at
        // 500.
        var trimmed = _logBuffer.Append(line);
        LogLines.Add(line);
        if (trimmed && LogLines.Count > 0)
            LogLines.RemoveAt(0);
    }

    /// <summary>
    /// Both are cleared together so their counts stay in step for later trimming.
    /// </summary>
    public void ClearLogs() { _logBuffer.Clear(); LogLines.Clear(); }

    // ========== Pure projections (internal for tests) ==========

    internal static IReadOnlyList<WorkerRowModel> MapWorkerRows(
        IReadOnlyList<(string State, bool IsRunning, bool IsDev, bool IsReview, string FeatureId, string Role, string WorkingDirectory)> snapshots,
        IReadOnlyList<SessionHealthInfo> health,
        Func<string?, string> resolveLabel)
    {
        // Produces one row per snapshot, in snapshot order, without touching UI state.
        var rows = new List<WorkerRowModel>(snapshots.Count);
        var perProjectRoleSeen = new Dictionary<string, int>();

        foreach (var snap in snapshots)
        {
            var workingDir = snap.WorkingDirectory ?? "";
            // Health is matched to a session by case-insensitive path equality, and the first
            // match wins. An empty working directory never matches.
            var matching = health.FirstOrDefault(h =>
                string.Equals(h.ProjectPath, workingDir, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(workingDir));

            // A non-empty health role wins for the key, while PhaseText below always uses the
            // snapshot's role.
            var role = matching?.Role is { Length: > 0 } r ? r : snap.Role;
            var rawKey = $"{workingDir}|{role}";

            // Keys are made unique by suffixing repeats. Two sessions at "/src/app" with role
            // "dev" get "/src/app|dev" and "/src/app|dev#1".
            var occurrence = perProjectRoleSeen.TryGetValue(rawKey, out var count) ? count : 0;
            perProjectRoleSeen[rawKey] = occurrence + 1;
            var key = occurrence == 0 ? rawKey : $"{rawKey}#{occurrence}";

            rows.Add(new WorkerRowModel(
                Key: key,
                ProjectLabel: ComputeProjectLabel(workingDir),
                ProjectPath: workingDir,
                StateText: snap.State ?? "",
                PhaseText: snap.Role,
                FeatureLabel: resolveLabel(snap.FeatureId),
                HealthGlyph: matching?.HealthIcon ?? "",
                HealthDetail: matching?.Detail ?? "",
                Elapsed: matching?.Elapsed ?? ""));
        }

        return rows;
    }

    /// <summary>
    /// For example ("12:00:01","app","dev","Healthy","ok") gives "[12:00:01] app dev Healthy — ok".
    /// Empty fields leave doubled spaces.
    /// </summary>
    internal static string FormatLogLine(string time, string project, string role, string state, string detail)
        => $"[{time}] {project} {role} {state} — {detail}";

    /// <summary>
    /// Trailing separators are trimmed first so "/src/app/" yields "app". If no segment remains, as
    /// for "/", the original string is returned.
    /// </summary>
    private static string ComputeProjectLabel(string? workingDirectory)
    {
        if (string.IsNullOrEmpty(workingDirectory)) return "";
        var normalized = workingDirectory!.TrimEnd('\\', '/');
        var segment = Path.GetFileName(normalized);
        return string.IsNullOrEmpty(segment) ? workingDirectory! : segment;
    }

    public void Dispose()
    {
        // Only the first caller sees 0, so repeated or concurrent Dispose calls unsubscribe once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        _hub.ActiveItems.CollectionChanged -= OnHubActiveItemsChanged;
        if (_activity != null)
            _activity.OnOrchestratorRegistered -= AttachOrchestrator;
        // Taken so no AttachOrchestrator can add a handler while the dictionary is being
        // unsubscribed and cleared.
        lock (_attachLock)
        {
            foreach (var (orchestrator, (onHealth, onChanged)) in _handlers)
            {
                orchestrator.OnHealthSnapshot -= onHealth;
                orchestrator.OnActiveTaskChangedV2 -= onChanged;
            }
            _handlers.Clear();
        }
    }

    /// <summary>Fixed-size ring buffer that drops the oldest line when full.</summary>
    internal sealed class LogRingBuffer
    {
        /// <summary>
        /// A linked list gives constant-time removal from the head.
        /// </summary>
        private readonly LinkedList<string> _lines = new();
        private readonly int _cap;

        public LogRingBuffer(int cap = LogCap) => _cap = cap;

        /// <summary>Appends a line; returns true when a line was trimmed from the head.</summary>
        public bool Append(string line)
        {
            _lines.AddLast(line);
            // Each append adds one line, so at most one line ever needs dropping.
            if (_lines.Count > _cap)
            {
                _lines.RemoveFirst();
                return true;
            }
            return false;
        }

        public void Clear() => _lines.Clear();

        /// <summary>
        /// Returns an array copy, so callers never see later appends.
        /// </summary>
        public IReadOnlyList<string> Lines => _lines.ToArray();
    }
}

/// <summary>
/// Display data for one worker row. Key identifies the row across rebuilds so MergeWorkers can
/// update it instead of recreating it.
/// </summary>
internal sealed record WorkerRowModel(
    string Key,
    string ProjectLabel,
    string ProjectPath,
    string StateText,
    string PhaseText,
    string FeatureLabel,
    string HealthGlyph,
    string HealthDetail,
    string Elapsed);

public sealed class WorkerRowVM : ViewModelBase
{
    private string _projectLabel = "";
    private string _projectPath = "";
    private string _stateText = "";
    private string _phaseText = "";
    private string _featureLabel = "";
    private string _healthGlyph = "";
    private string _healthDetail = "";
    private string _elapsed = "";

    internal WorkerRowVM(WorkerRowModel model)
    {
        // Key is fixed at construction, and only the displayed fields change through Update.
        Key = model.Key;
        Apply(model);
    }

    internal string Key { get; }

    public string ProjectLabel { get => _projectLabel; private set => SetProperty(ref _projectLabel, value); }
    public string ProjectPath { get => _projectPath; private set => SetProperty(ref _projectPath, value); }
    public string StateText { get => _stateText; private set => SetProperty(ref _stateText, value); }
    public string PhaseText { get => _phaseText; private set => SetProperty(ref _phaseText, value); }
    public string FeatureLabel { get => _featureLabel; private set => SetProperty(ref _featureLabel, value); }
    public string HealthGlyph { get => _healthGlyph; private set => SetProperty(ref _healthGlyph, value); }
    public string HealthDetail { get => _healthDetail; private set => SetProperty(ref _healthDetail, value); }
    public string Elapsed { get => _elapsed; private set => SetProperty(ref _elapsed, value); }

    /// <summary>
    /// Reassigns every field through SetProperty on the same instance that the bindings already
    /// hold.
    /// </summary>
    internal void Update(WorkerRowModel model) => Apply(model);

    private void Apply(WorkerRowModel model)
    {
        ProjectLabel = model.ProjectLabel;
        ProjectPath = model.ProjectPath;
        StateText = model.StateText;
        PhaseText = model.PhaseText;
        FeatureLabel = model.FeatureLabel;
        HealthGlyph = model.HealthGlyph;
        HealthDetail = model.HealthDetail;
        Elapsed = model.Elapsed;
    }
}
