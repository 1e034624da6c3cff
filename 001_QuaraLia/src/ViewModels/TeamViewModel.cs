using System.Collections.ObjectModel;
using System.Windows;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// One project's team board in the team panel: its backlog features, how many are still to do,
/// whether the team works on it now, and the team chat that talks to the running developer
/// session (send, or interrupt and send). A live observer follows the shared dispatcher; a
/// read-only board only shows the backlog.
/// </summary>
public class TeamViewModel : ViewModelBase, IDisposable
{
    private readonly BacklogService _backlog;
    private string _projectName;
    private string _projectPath;
    private bool _isExpandedInPanel = true;
    private int _pendingTaskCount;
    private bool _hasActiveSession;
    private string _executorInput = "";
    private BacklogFeature? _selectedFeature;

    private TeamViewModel(BacklogService backlog, string projectPath, TeamOrchestratorService? dispatcher)
    {
        _backlog = backlog;
        _projectPath = projectPath ?? "";
        _projectName = System.IO.Path.GetFileName(projectPath.TrimEnd('\\', '/'));
        ObserverDispatcher = dispatcher;
        _backlog.OnChanged += OnBacklogChanged;
        _backlog.OnExternalChange += OnBacklogChanged;
        if (dispatcher != null) dispatcher.OnStateChanged += OnDispatcherStateChanged;
        // A project starting or stopping while the aggregate state stays the same raises only the per-project event.
        if (dispatcher != null) dispatcher.OnProjectStateChanged += OnDispatcherProjectStateChanged;
        SendToExecutorCommand = new RelayCommand(() => SendToExecutor(hardInterrupt: false), CanSendToExecutor);
        InterruptExecutorCommand = new RelayCommand(() => SendToExecutor(hardInterrupt: true), CanSendToExecutor);
    }

    /// <summary>A board that follows the shared dispatcher (live session state, team chat).</summary>
    public static TeamViewModel CreateSharedLiveObserver(BacklogService backlog, GitService git, string projectPath,
        ProjectRegistryService projectRegistry, NotificationService notification, SettingsService settingsService,
        AppSettings settings, TeamOrchestratorService dispatcher, string claudeExePath,
        CognitActivityTracker? cognitActivity = null)
        => new(backlog, projectPath, dispatcher);

    /// <summary>A board that shows the project's backlog only.</summary>
    public static TeamViewModel CreateSharedReadOnly(BacklogService backlog, GitService git, string projectPath,
        ProjectRegistryService projectRegistry, NotificationService notification, SettingsService settingsService,
        AppSettings settings, string claudeExePath, CognitActivityTracker? cognitActivity = null)
        => new(backlog, projectPath, null);

    /// <summary>The project the board shows; a tab's board follows the tab's project.</summary>
    public string ProjectPath
    {
        get => _projectPath;
        set
        {
            if (!SetProperty(ref _projectPath, value ?? "")) return;
            ProjectName = System.IO.Path.GetFileName(_projectPath.TrimEnd('\\', '/'));
            Refresh();
        }
    }

    public string ProjectName
    {
        get => _projectName;
        set => SetProperty(ref _projectName, value);
    }

    public TeamOrchestratorService? ObserverDispatcher { get; }

    public ObservableCollection<BacklogFeature> Features { get; } = new();

    public bool IsExpandedInPanel
    {
        get => _isExpandedInPanel;
        set => SetProperty(ref _isExpandedInPanel, value);
    }

    /// <summary>The feature whose detail (its phases, the dependencies it waits for) the board shows.</summary>
    public BacklogFeature? SelectedFeature
    {
        get => _selectedFeature;
        set
        {
            if (!SetProperty(ref _selectedFeature, value)) return;
            OnPropertyChanged(nameof(SelectedFeaturePhases));
            OnPropertyChanged(nameof(SelectedFeatureWaitsFor));
        }
    }

    /// <summary>The selected feature's phases in order, with the project's review-round budget.</summary>
    public IReadOnlyList<PhaseDisplayItem> SelectedFeaturePhases => _selectedFeature is not { } feature
        ? Array.Empty<PhaseDisplayItem>()
        : feature.Phases.OrderBy(p => p.Order)
            .Select(p => new PhaseDisplayItem(p, feature.Id, ObserverDispatcher?.MaxReviewRetries ?? 22, feature)).ToList();

    /// <summary>The selected feature's dependencies that are not done yet ("" when none).</summary>
    public string SelectedFeatureWaitsFor => _selectedFeature is { } feature
        && new FeatureDependencyGraph(Features).UnsatisfiedDependencies(feature.Id) is { Count: > 0 } open
            ? "Waits for: " + string.Join(", ", open.Select(id => Features.FirstOrDefault(f => f.Id == id)?.Title ?? id))
            : "";

    /// <summary>Features not yet done or cancelled.</summary>
    public int PendingTaskCount
    {
        get => _pendingTaskCount;
        private set => SetProperty(ref _pendingTaskCount, value);
    }

    /// <summary>The team runs one of this project's features now.</summary>
    public bool HasActiveSession
    {
        get => _hasActiveSession;
        private set
        {
            if (SetProperty(ref _hasActiveSession, value)) OnPropertyChanged(nameof(RendersInPanel));
        }
    }

    /// <summary>The board shows in the panel when it has work or a running session.</summary>
    public bool RendersInPanel => PendingTaskCount > 0 || HasActiveSession;

    /// <summary>The team chat's input text.</summary>
    public string ExecutorInput
    {
        get => _executorInput;
        set
        {
            if (!SetProperty(ref _executorInput, value ?? "")) return;
            SendToExecutorCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand SendToExecutorCommand { get; }
    public RelayCommand InterruptExecutorCommand { get; }

    /// <summary>Re-reads the project's features and the dispatcher's running work.</summary>
    public void Refresh()
    {
        var features = string.IsNullOrEmpty(_projectPath) ? new List<BacklogFeature>() : _backlog.GetFeatures(_projectPath);
        Features.Clear();
        foreach (var feature in features) Features.Add(feature);
        // The re-read features are new objects: the selection follows its id.
        SelectedFeature = Features.FirstOrDefault(f => f.Id == _selectedFeature?.Id);
        PendingTaskCount = features.Count(f => f.Status is not (FeatureStatus.Done or FeatureStatus.Cancelled));
        HasActiveSession = RunningFeatureId() != null;
        OnPropertyChanged(nameof(RendersInPanel));
    }

    private string? RunningFeatureId()
    {
        if (ObserverDispatcher == null) return null;
        var ids = new HashSet<string>(Features.Select(f => f.Id));
        return ObserverDispatcher.GetWorkerActivityLockFree()
            .Where(w => w.State == OrchestratorState.Running && ids.Contains(w.FeatureId))
            .Select(w => w.FeatureId)
            .FirstOrDefault();
    }

    private bool CanSendToExecutor() => ObserverDispatcher != null && !string.IsNullOrWhiteSpace(_executorInput);

    private void SendToExecutor(bool hardInterrupt)
    {
        var featureId = RunningFeatureId();
        if (featureId == null || ObserverDispatcher == null) return;
        if (ObserverDispatcher.InjectUserMessage(featureId, _executorInput.Trim(), hardInterrupt))
            ExecutorInput = "";
    }

    private void OnBacklogChanged() => OnUi(Refresh);

    private void OnDispatcherStateChanged(OrchestratorState state) => OnUi(() => HasActiveSession = RunningFeatureId() != null);
    private void OnDispatcherProjectStateChanged(string projectPath, OrchestratorState state) => OnDispatcherStateChanged(state);

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        _backlog.OnChanged -= OnBacklogChanged;
        _backlog.OnExternalChange -= OnBacklogChanged;
        if (ObserverDispatcher != null) ObserverDispatcher.OnStateChanged -= OnDispatcherStateChanged;
        if (ObserverDispatcher != null) ObserverDispatcher.OnProjectStateChanged -= OnDispatcherProjectStateChanged;
    }
}
