using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services.Orchestration;

namespace QuaraLia.Tests.Desktop;

public class OrchestrationHubServiceTests
{
    private sealed class FakeTeam : ITeamOrchestrationSource
    {
        public event Action<OrchestratorState>? OnStateChanged;
        public event Action<string, string>? OnActiveTaskChangedV2;
        public event Action<IReadOnlyList<SessionHealthInfo>>? OnHealthSnapshot;
        public event Action<bool>? OnSoftPauseRequested;
        public OrchestratorState State { get; set; } = OrchestratorState.Running;
        public bool IsUserPaused { get; set; }
        public bool IsSoftPausePendingWhileRunning { get; set; }
        public bool PauseSettlesAsPending { get; set; }
        public List<(OrchestratorState State, string FeatureId)> Workers { get; } = new();
        public List<(OrchestratorState State, string FeatureId)> GetWorkerActivity() => Workers;
        public int GetQueuedCount() => 0;
        public void Run() => State = OrchestratorState.Running;
        public void Resume(string source = "unattributed") => State = OrchestratorState.Running;
        public void SoftPause(string source = "unattributed") => IsSoftPausePendingWhileRunning = PauseSettlesAsPending;
        public void ClearPendingSoftPause() => IsSoftPausePendingWhileRunning = false;
        public void HardPause(string source = "unattributed") => State = OrchestratorState.HardPaused;
        public void NotifyNewWork() { }
        public void Raise() => OnStateChanged?.Invoke(State);
    }

    private sealed class FakeSubChats : ISubChatSource
    {
        public List<SubChatDescriptor> Items { get; } = new();
        public List<string> Stopped { get; } = new();
        public IReadOnlyList<SubChatDescriptor> ActiveSubChats => Items;
        public event Action? OnChanged;
        public void Stop(string id) { Stopped.Add(id); Items.RemoveAll(i => i.Id == id); OnChanged?.Invoke(); }
    }

    [Fact]
    public void SoftPause_ShowsPendingAndClosesTheSpawnGateUntilCancelled()
    {
        var team = new FakeTeam { PauseSettlesAsPending = true };
        team.Workers.Add((OrchestratorState.Running, "Feature A"));
        team.Workers.Add((OrchestratorState.WaitingForWork, ""));
        var subChats = new FakeSubChats();
        subChats.Items.Add(new SubChatDescriptor("s1", "Review", "Review of A", "/p", "Running"));
        using var hub = new OrchestrationHubService(team, subChats);

        Assert.Equal(new[] { ("Feature A", WorkItemKind.Team, false), ("s1", WorkItemKind.SubChat, true) },
            hub.Items.Select(i => (i.Id, i.Kind, i.CanCancel)));
        hub.SoftPauseAll();
        Assert.Equal(GlobalOrchestrationState.PausePending, hub.State);
        Assert.True(hub.IsSubChatSpawnGateClosed);

        hub.CancelPendingPause();
        Assert.Equal(GlobalOrchestrationState.Running, hub.State);
        Assert.False(hub.IsSubChatSpawnGateClosed);
    }

    [Fact]
    public void PauseLatch_ReleasesWhenTheTeamNoLongerReportsAPause()
    {
        var team = new FakeTeam();
        using var hub = new OrchestrationHubService(team, new FakeSubChats());

        hub.HardPauseAll();
        Assert.True(hub.IsSubChatSpawnGateClosed);
        team.State = OrchestratorState.Running;
        Assert.False(hub.IsSubChatSpawnGateClosed);

        // A soft pause the team did not take (nothing running) leaves no latch behind.
        team.State = OrchestratorState.WaitingForWork;
        hub.SoftPauseAll();
        Assert.False(hub.IsSubChatSpawnGateClosed);
        Assert.Equal(GlobalOrchestrationState.Idle, hub.State);
    }

    [Theory]
    [InlineData(OrchestratorState.PausedForOffline, true, GlobalOrchestrationState.PausedForOffline)]
    [InlineData(OrchestratorState.HardPaused, true, GlobalOrchestrationState.PausedForLimit)]
    [InlineData(OrchestratorState.PausedForLimit, false, GlobalOrchestrationState.PausedForLimit)]
    [InlineData(OrchestratorState.SoftPaused, false, GlobalOrchestrationState.SoftPaused)]
    [InlineData(OrchestratorState.Stopped, false, GlobalOrchestrationState.Stopped)]
    public void State_FollowsOfflineThenLimitPrecedence(OrchestratorState team, bool limit, GlobalOrchestrationState expected)
    {
        var source = new FakeTeam { State = team };
        using var hub = new OrchestrationHubService(source, new FakeSubChats(), () => limit);
        Assert.Equal(expected, hub.State);
        Assert.Equal(expected != GlobalOrchestrationState.Stopped, hub.IsSubChatSpawnGateClosed);
    }

    [Fact]
    public void CancelItem_StopsOnlyActiveSubChats()
    {
        var team = new FakeTeam();
        team.Workers.Add((OrchestratorState.Running, "Feature A"));
        var subChats = new FakeSubChats();
        subChats.Items.Add(new SubChatDescriptor("s1", "Delegation", "Task", null, "Running"));
        using var hub = new OrchestrationHubService(team, subChats);

        hub.CancelItem("Feature A");
        hub.CancelItem("unknown");
        hub.CancelItem("s1");

        Assert.Equal(new[] { "s1" }, subChats.Stopped);
        Assert.Equal(new[] { "Feature A" }, hub.Items.Select(i => i.Id));
    }

    [Fact]
    public void AsTheHubPanelsHub_AStoppedTeamIsRunAndItsWorkListed()
    {
        var team = new FakeTeam { State = OrchestratorState.Stopped };
        team.Workers.Add((OrchestratorState.Running, "Feature A"));
        using var service = new OrchestrationHubService(team, new FakeSubChats());
        QuaraLia.Core.Abstractions.IOrchestrationHub hub = service;

        Assert.Equal(HubState.Idle, hub.State);
        hub.Run();
        Assert.Equal(HubState.Running, hub.State);
        Assert.Equal(("Feature A", "Team", true), hub.ActiveItems.Select(i => (i.Id, i.Kind, i.IsInProgressTeamTask)).Single());
    }
}
