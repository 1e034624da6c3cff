using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services.Orchestration;

/// <summary>
/// The concrete Control Tower service. Subscribes to the <see cref="ITeamOrchestrationSource"/>
/// (<c>OnStateChanged</c>, <c>OnActiveTaskChangedV2</c>, <c>OnHealthSnapshot</c>,
/// <c>OnSoftPauseRequested</c>) and the <see cref="ISubChatSource"/> (<c>OnChanged</c>), and merges
/// both into one <see cref="WorkItem"/> list plus a single <see cref="GlobalOrchestrationState"/>.
/// Every control method delegates to the team orchestrator's existing API surface —
/// <c>Run</c>/<c>SoftPause</c>/<c>HardPause</c>/<c>Resume</c>/<c>NotifyNewWork</c>/
/// <c>ClearPendingSoftPause</c>. Sub-chats are reached only through the <c>ISubChatSource</c> seam.
/// The same hub is the <see cref="Core.Abstractions.IOrchestrationHub"/> the hub panel's view model reads.
/// </summary>
public sealed class OrchestrationHubService : IOrchestrationHub, Core.Abstractions.IOrchestrationHub, IDisposable
{
    private readonly ITeamOrchestrationSource _team;
    private readonly ISubChatSource _subChats;
    private readonly Func<bool> _isPausedForLimit;
    private readonly object _lock = new();
    private GlobalOrchestrationState _state = GlobalOrchestrationState.Stopped;
    private IReadOnlyList<WorkItem> _items = Array.Empty<WorkItem>();
    private volatile bool _gateClosed;
    private int _disposed;

    public OrchestrationHubService(ITeamOrchestrationSource teamSource, ISubChatSource subChatSource, Func<bool>? isPausedForLimit = null)
    {
        _team = teamSource;
        _subChats = subChatSource;
        // Without a limit signal, the gate and state ignore rate limits. The static lambda
        // captures nothing.
        _isPausedForLimit = isPausedForLimit ?? (static () => false);

        _team.OnStateChanged += OnTeamStateChanged;
        _team.OnActiveTaskChangedV2 += OnActiveTaskChanged;
        _team.OnHealthSnapshot += OnHealthSnapshot;
        _team.OnSoftPauseRequested += OnSoftPauseRequested;
        _subChats.OnChanged += OnSubChatsChanged;

        // Computed once after subscribing so State and Items reflect the sources before the first
        // event arrives.
        Recompute();
    }

    public GlobalOrchestrationState State { get { lock (_lock) return _state; } }
    /// <summary>
    /// _items is only ever replaced, never mutated, so the returned list can be enumerated outside
    /// the lock.
    /// </summary>
    public IReadOnlyList<WorkItem> Items { get { lock (_lock) return _items; } }

    /// <summary>
    /// Single source of truth for the sub-chat spawn gate: closed when the user paused all from
    /// the Tower (the latched command), OR the rate-limit signal is asserted, OR the team source
    /// reports <c>IsUserPaused</c>, OR the team orchestrator is in a blocking state
    /// (<c>SoftPaused</c>, <c>HardPaused</c>, <c>PausedForLimit</c>, <c>PausedForOffline</c>).
    /// The latch releases itself once the sources no longer corroborate a pause.
    /// <see cref="GateClosedByCommand"/> / <see cref="GateClosedByLimit"/> expose the two causes
    /// separately for the UI chips.
    /// </summary>
    public bool IsSubChatSpawnGateClosed
    {
        get
        {
            lock (_lock)
            {
                // Drop a stale latch before reading it, so a pause that ended at the source
                // reopens the gate here.
                ReconcileGateLatchLocked();
                return _gateClosed
                       || _isPausedForLimit()
                       || _team.IsUserPaused
                       || IsTeamPausedLocked();
            }
        }
    }

    /// <summary>True iff the gate is latched by the user's pause-all command.</summary>
    public bool GateClosedByCommand => _gateClosed;

    /// <summary>True iff the rate-limit signal is currently asserted.</summary>
    public bool GateClosedByLimit => _isPausedForLimit();

    /// <summary>True iff the team source's <c>IsUserPaused</c> is currently asserted.</summary>
    public bool GateUserPaused => _team.IsUserPaused;

    /// <summary>True iff the team source's <c>IsSoftPausePendingWhileRunning</c> is currently
    /// asserted (a graceful pause requested, waiting for in-flight work to drain).</summary>
    public bool GateSoftPausePending => _team.IsSoftPausePendingWhileRunning;

    /// <summary>The team orchestrator's raw state.</summary>
    public OrchestratorState GateTeamState => _team.State;

    public event Action? OnChanged;

    // ---- Control surface: delegation to the team orchestrator's API ----

    public void Refresh() => Recompute();

    public void RunAll()
    {
        // The latch is cleared before Run so any Recompute raised during Run already sees it open.
        lock (_lock) _gateClosed = false;
        _team.Run();
        _team.NotifyNewWork();
        Recompute();
    }

    public void SoftPauseAll()
    {
        lock (_lock) _gateClosed = true;
        // _lock is not held across orchestrator calls, so no team code runs under it.
        _team.SoftPause("hub:SoftPauseAll");

        // The pause may settle synchronously; if the source no longer corroborates a pause,
        // the gate must not remain latched.
        lock (_lock) _gateClosed = SourceCorroboratesPauseLocked();
        Recompute();
    }

    public void CancelPendingPause()
    {
        lock (_lock) _gateClosed = false;
        _team.ClearPendingSoftPause();
        Recompute();
    }

    public void HardPauseAll()
    {
        lock (_lock) _gateClosed = true;
        _team.HardPause("hub:HardPauseAll");
        lock (_lock) _gateClosed = SourceCorroboratesPauseLocked();
        Recompute();
    }

    public void ResumeAll()
    {
        lock (_lock) _gateClosed = false;
        _team.Resume("hub:ResumeAll");
        Recompute();
    }

    /// <summary>New work arrived: the team is told, then the state is recomputed.</summary>
    public void WakeFromIdle()
    {
        _team.NotifyNewWork();
        Recompute();
    }

    /// <summary>
    /// Cancel one sub-chat by id. Team workers have no individual cancel, so only active
    /// sub-chats are stopped.
    /// </summary>
    public void CancelItem(string id)
    {
        // Null or empty ids, team item ids and unknown ids are ignored without a Recompute.
        if (string.IsNullOrEmpty(id)) return;
        if (_subChats.ActiveSubChats.Any(s => s.Id == id))
        {
            _subChats.Stop(id);
            Recompute();
        }
    }

    // ---- The same hub under the hub panel's name (Core.Abstractions.IOrchestrationHub) ----

    /// <summary>A stopped team can be run (Idle); a running one waiting for work is WaitingForWork.</summary>
    Core.Abstractions.HubState Core.Abstractions.IOrchestrationHub.State => State switch
    {
        GlobalOrchestrationState.Running => Core.Abstractions.HubState.Running,
        GlobalOrchestrationState.PausePending => Core.Abstractions.HubState.PausePending,
        GlobalOrchestrationState.SoftPaused => Core.Abstractions.HubState.SoftPaused,
        GlobalOrchestrationState.HardPaused => Core.Abstractions.HubState.HardPaused,
        GlobalOrchestrationState.PausedForLimit => Core.Abstractions.HubState.PausedForLimit,
        GlobalOrchestrationState.PausedForOffline => Core.Abstractions.HubState.PausedForOffline,
        GlobalOrchestrationState.Idle => Core.Abstractions.HubState.WaitingForWork,
        _ => Core.Abstractions.HubState.Idle,
    };
    bool Core.Abstractions.IOrchestrationHub.PausedForLimit => State == GlobalOrchestrationState.PausedForLimit;
    DateTime? Core.Abstractions.IOrchestrationHub.NextResetUtc => null;
    IReadOnlyList<Core.Abstractions.HubWorkItem> Core.Abstractions.IOrchestrationHub.ActiveItems =>
        Items.Select(i => new Core.Abstractions.HubWorkItem(i.Id, i.Title, i.Project ?? "", i.Kind.ToString(), i.State, i.Kind == WorkItemKind.Team)).ToList();
    void Core.Abstractions.IOrchestrationHub.Run() => RunAll();
    void Core.Abstractions.IOrchestrationHub.SoftPause() => SoftPauseAll();
    void Core.Abstractions.IOrchestrationHub.CancelPause() => CancelPendingPause();
    void Core.Abstractions.IOrchestrationHub.HardPause() => HardPauseAll();
    void Core.Abstractions.IOrchestrationHub.Resume() => ResumeAll();
    void Core.Abstractions.IOrchestrationHub.Wake() => WakeFromIdle();

    // ---- Event handling ----

    private void OnTeamStateChanged(OrchestratorState _) => Recompute();
    private void OnActiveTaskChanged(string projectPath, string featureId) => Recompute();
    private void OnHealthSnapshot(IReadOnlyList<SessionHealthInfo> _) => Recompute();
    private void OnSubChatsChanged() => Recompute();
    private void OnSoftPauseRequested(bool _) => Recompute();

    private void Recompute()
    {
        lock (_lock)
        {
            ReconcileGateLatchLocked();
            _state = ComputeState();
            _items = BuildItems();
        }
        // Raised after the lock is released, on whichever thread called Recompute, which may be a
        // source's event thread.
        OnChanged?.Invoke();
    }

    // ---- Gate latch ----

    private void ReconcileGateLatchLocked()
    {
        // This only ever opens the latch, never closes it. Callers must hold _lock.
        if (!_gateClosed) return;
        if (!SourceCorroboratesPauseLocked())
            _gateClosed = false;
    }

    /// <summary>
    /// Unlike the gate expression, this also counts a soft pause still draining, so SoftPauseAll
    /// keeps the latch while work finishes.
    /// </summary>
    private bool SourceCorroboratesPauseLocked() =>
        _team.IsUserPaused
        || _team.IsSoftPausePendingWhileRunning
        || _isPausedForLimit()
        || IsTeamPausedLocked();

    /// <summary>
    /// Blocking states only. Running and Idle leave the gate open unless another signal closes it.
    /// </summary>
    private bool IsTeamPausedLocked() =>
        _team.State is OrchestratorState.SoftPaused
            or OrchestratorState.HardPaused
            or OrchestratorState.PausedForLimit
            or OrchestratorState.PausedForOffline;

    /// <summary>
    /// Merge the team orchestrator's state with the hub's own signals: the rate-limit signal maps
    /// to <c>PausedForLimit</c> even if the orchestrator is not itself PausedForLimit.
    /// <c>PausedForOffline</c> takes precedence over every other state.
    /// </summary>
    private GlobalOrchestrationState ComputeState()
    {
        // Order is precedence: offline, limit, hard pause, pending, soft pause, running, idle.
        // E.g. a limit asserted while HardPaused gives PausedForLimit. PausePending needs Running,
        // and unlisted states map to Stopped.
        if (_team.State == OrchestratorState.PausedForOffline)
            return GlobalOrchestrationState.PausedForOffline;
        if (_isPausedForLimit() || _team.State == OrchestratorState.PausedForLimit)
            return GlobalOrchestrationState.PausedForLimit;
        if (_team.State == OrchestratorState.HardPaused)
            return GlobalOrchestrationState.HardPaused;
        if (_team.IsSoftPausePendingWhileRunning && _team.State == OrchestratorState.Running)
            return GlobalOrchestrationState.PausePending;
        if (_team.State == OrchestratorState.SoftPaused)
            return GlobalOrchestrationState.SoftPaused;
        if (_team.State == OrchestratorState.Running)
            return GlobalOrchestrationState.Running;
        if (_team.State == OrchestratorState.WaitingForWork)
            return GlobalOrchestrationState.Idle;
        return GlobalOrchestrationState.Stopped;
    }

    /// <summary>
    /// Map the two live sources into the one list. Team workers come from
    /// <see cref="ITeamOrchestrationSource.GetWorkerActivity"/>; sub-chats come from the
    /// <see cref="SubChatDescriptor"/> snapshots. Team workers have no individual cancel
    /// (see <see cref="CancelItem"/>) → <c>CanCancel: false</c>.
    /// </summary>
    private List<WorkItem> BuildItems()
    {
        var list = new List<WorkItem>();
        foreach (var (workerState, taskTitle) in _team.GetWorkerActivity())
        {
            // Workers without a task title are left out. Team items always come before sub-chats.
            if (string.IsNullOrEmpty(taskTitle)) continue;
            // Id is the task title, so it stays unique when several workers share a role.
            list.Add(new WorkItem(taskTitle, WorkItemKind.Team, taskTitle, null, workerState.ToString(), CanCancel: false));
        }
        foreach (var sc in _subChats.ActiveSubChats)
            list.Add(new WorkItem(sc.Id, WorkItemKind.SubChat, sc.Title, sc.Project, sc.Status, CanCancel: true));
        return list;
    }

    /// <summary>
    /// One-shot disposal: unsubscribe from both sources.
    /// </summary>
    public void Dispose()
    {
        // Interlocked makes a second or concurrent Dispose a no-op. OnChanged subscribers are
        // kept.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _team.OnStateChanged -= OnTeamStateChanged;
        _team.OnActiveTaskChangedV2 -= OnActiveTaskChanged;
        _team.OnHealthSnapshot -= OnHealthSnapshot;
        _team.OnSoftPauseRequested -= OnSoftPauseRequested;
        _subChats.OnChanged -= OnSubChatsChanged;
    }
}
