using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services.Orchestration;

/// <summary>
/// Concrete <see cref="IOrchestrationHub"/>: the ONE collective state + ONE merged view over the
/// two work sources. It does NOT invent a third engine — orchestration is a VIEW. It
/// synchronously subscribes to the team source's state/active-task/soft-pause/health callbacks
/// and to the sub-chat registry's <see cref="ISubChatSource.OnChanged"/>; every signal
/// recomputes the merged view and raises one <see cref="OnChanged"/>.
/// An explicit <c>Dispose</c> unsubscribes both legs.
/// </summary>
public sealed class OrchestrationHubService : IOrchestrationHub, IDisposable
{
    private readonly ITeamOrchestrationSource _team;
    private readonly ISubChatSource _subChats;
    private readonly Func<bool> _isPausedForLimit;

    private readonly object _lock = new();
    private IReadOnlyList<WorkItem> _items = Array.Empty<WorkItem>();
    private bool _softPauseRequested;
    private GlobalOrchestrationState _state;
    // Once the user requests a pause, block any NEW sub-chat spawn until Run.
    private volatile bool _gateClosed;

    private int _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="OrchestrationHubService"/> class.
    /// </summary>
    public OrchestrationHubService(ITeamOrchestrationSource teamSource, ISubChatSource subChatSource,
        Func<bool>? isPausedForLimit = null)
    {
        _team = teamSource;
        _subChats = subChatSource;
        _isPausedForLimit = isPausedForLimit ?? (() => false);

        // Subscribe synchronously at construction.
        _team.OnStateChanged += OnTeamStateChanged;
        _team.OnActiveTaskChangedV2 += OnActiveTaskChanged;
        _team.OnHealthSnapshot += OnHealthSnapshot;
        _team.OnSoftPauseRequested += OnSoftPauseRequested;
        _subChats.OnChanged += OnSubChatsChanged;

        Recompute();
    }

    /// <inheritdoc />
    public GlobalOrchestrationState State
    {
        get
        {
            lock (_lock)
            {
                return _state;
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<WorkItem> Items
    {
        get
        {
            lock (_lock)
            {
                return _items;
            }
        }
    }

    /// <inheritdoc />
    public bool IsSubChatSpawnGateClosed => _gateClosed;

    /// <inheritdoc />
    public event Action? OnChanged;

    /// <inheritdoc />
    public void RunAll()
    {
        // The gate opens before the team resumes so a sub-chat dispatched right after Run is not
        // refused.
        _gateClosed = false;
        lock (_lock)
        {
            _softPauseRequested = false;
        }

        _team.Run();
        Recompute();
    }

    /// <inheritdoc />
    public void SoftPauseAll()
    {
        // _softPauseRequested is not set here; it becomes true only when the team raises
        // OnSoftPauseRequested, which reaches Recompute either synchronously or later.
        _gateClosed = true;
        _team.SoftPause();
        Recompute();
    }

    /// <inheritdoc />
    public void CancelPendingPause()
    {
        _gateClosed = false;
        lock (_lock)
        {
            _softPauseRequested = false;
        }

        _team.ClearPendingSoftPause();
        Recompute();
    }

    /// <inheritdoc />
    public void HardPauseAll()
    {
        _gateClosed = true;
        lock (_lock)
        {
            _softPauseRequested = false;
        }

        // Clearing the pending flag first lets ComputeState report HardPaused instead of
        // PausePending once the team state changes.
        _team.HardPause();
        Recompute();
    }

    /// <inheritdoc />
    public void ResumeAll()
    {
        _gateClosed = false;
        lock (_lock)
        {
            _softPauseRequested = false;
        }

        _team.Resume();
        Recompute();
    }

    /// <inheritdoc />
    public void WakeFromIdle()
    {
        _team.NotifyNewWork();
        Recompute();
    }

    /// <inheritdoc />
    public void CancelItem(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // Attach to the sub-chat cancel path ONLY: if the id names an active sub-chat, Stop it
        // through the registry's existing path. Team items are a no-op here — we never
        // touch the team's working state machinery.
        var isSubChat = _subChats.ActiveSubChats.Any(s => s.Id == id);
        // Ids absent from ActiveSubChats, including team task names, do nothing and raise no
        // OnChanged.
        if (isSubChat)
        {
            _subChats.Stop(id);
            Recompute();
        }
    }

    // ── SIGNAL INPUTS (each → Recompute) ─────────────────────────

    private void OnTeamStateChanged(OrchestratorState _)
    {
        Recompute();
    }

    private void OnActiveTaskChanged(string projectPath, string? featureId)
    {
        Recompute();
    }

    private void OnHealthSnapshot(IReadOnlyList<SessionHealthInfo> _)
    {
        Recompute();
    }

    private void OnSubChatsChanged()
    {
        Recompute();
    }

    private void OnSoftPauseRequested(bool requested)
    {
        lock (_lock)
        {
            _softPauseRequested = requested;
        }

        Recompute();
    }

    /// <summary>Recomputes the collective state and the merged view, then raises OnChanged.</summary>
    private void Recompute()
    {
        // State and items are replaced together under one lock so readers never see a state from
        // one recompute and items from another.
        lock (_lock)
        {
            _state = ComputeState();
            _items = BuildItems();
        }

        // Raised outside the lock so handlers that read State or Items cannot deadlock; handlers
        // run on whatever thread sent the signal.
        OnChanged?.Invoke();
    }

    /// <summary>Derives the collective global state.</summary>
    /// <remarks>
    /// Precedence: limit pause, hard pause, a pending soft pause, soft pause, working, idle;
    /// anything else is Stopped.
    /// </remarks>
    private GlobalOrchestrationState ComputeState()
    {
        // The injected limit check wins over every team state, so a limit pause hides a concurrent
        // hard pause.
        if (_isPausedForLimit() || _team.State == OrchestratorState.PausedForLimit)
        {
            return GlobalOrchestrationState.PausedForLimit;
        }

        if (_team.State == OrchestratorState.HardPaused)
        {
            return GlobalOrchestrationState.HardPaused;
        }

        // Checked before SoftPaused so the UI shows PausePending until the team confirms by
        // clearing the flag.
        if (_softPauseRequested)
        {
            // A soft pause has been requested but has not yet reached a rest boundary.
            return GlobalOrchestrationState.PausePending;
        }

        if (_team.State == OrchestratorState.SoftPaused)
        {
            return GlobalOrchestrationState.SoftPaused;
        }

        if (_team.State == OrchestratorState.Working)
        {
            return GlobalOrchestrationState.Running;
        }

        if (_team.State == OrchestratorState.Idle)
        {
            return GlobalOrchestrationState.Idle;
        }

        return GlobalOrchestrationState.Stopped;
    }

    /// <summary>
    /// Assembles the merged view: one team row per worker that currently has a task (not
    /// cancellable, status is the worker's state), then every active chat sub-chat
    /// (cancellable). SubChat rows carry Project so the panel can show their repo.
    /// </summary>
    private List<WorkItem> BuildItems()
    {
        var items = new List<WorkItem>();

        // Team-derived items: one per active worker task. Project stays null for team rows.
        foreach (var (workerState, task) in _team.GetWorkerActivity())
        {
            // Workers with a null or empty task get no row. Two workers on the same task produce
            // two rows with the same Id.
            if (!string.IsNullOrEmpty(task))
            {
                items.Add(new WorkItem(
                    Id: task,
                    Kind: WorkItemKind.Team,
                    Title: task,
                    Project: null,
                    Status: workerState.ToString(),
                    Cancellable: false));
            }
        }

        // Chat sub-chat items.
        foreach (var sc in _subChats.ActiveSubChats)
        {
            items.Add(new WorkItem(
                Id: sc.Id,
                Kind: WorkItemKind.SubChat,
                Title: sc.Title,
                Project: sc.Project,
                Status: sc.Status,
                Cancellable: true));
        }

        return items;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Explicit unsubscribe of BOTH legs so the teardown frees every retained reference.
        // Exactly one unsubscribe per subscribe.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _team.OnStateChanged -= OnTeamStateChanged;
        _team.OnActiveTaskChangedV2 -= OnActiveTaskChanged;
        _team.OnHealthSnapshot -= OnHealthSnapshot;
        _team.OnSoftPauseRequested -= OnSoftPauseRequested;
        _subChats.OnChanged -= OnSubChatsChanged;
        // _team and _subChats are not disposed here.
    }
}
