using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshTeamServiceTests : TempDirTest
{
    [Fact]
    public async Task AddTask_SavesItToTheBacklogForAnOrchestratorOnTheMesh()
    {
        var project = Directory.CreateDirectory(Path.Combine(Dir, "project")).FullName;
        var router = new MeshRouter();
        using var team = new MeshTeamService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), new BacklogService(Path.Combine(Dir, "team")));
        team.Register(router);

        var added = Data(await Send(router, "team.addTask", new { projectPath = project, rawIdea = "Add a dark mode toggle" }));
        var tasks = Data(await Send(router, "team.listTasks", new { projectPath = project }));

        Assert.False(added.GetProperty("willAutoStart").GetBoolean());
        Assert.Contains("orchestrator on the mesh", added.GetProperty("decisionReason").GetString());
        Assert.Contains(tasks.GetProperty("features").EnumerateArray(), f => f.GetProperty("id").GetString() == added.GetProperty("taskId").GetString());
    }

    private (MeshRouter Router, BacklogService Backlog, MeshTeamService Team, string Id) QueuedTask()
    {
        var backlog = new BacklogService(Path.Combine(Dir, "team"));
        var id = backlog.AddFeature(Dir, "Add a dark mode toggle", null).Id;
        backlog.ModifyFeature(id, f => f.Status = FeatureStatus.Queued);
        var router = new MeshRouter();
        var team = new MeshTeamService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), backlog);
        team.Register(router);
        return (router, backlog, team, id);
    }

    [Fact]
    public async Task ArchiveTask_RefusesAQueuedTask()
    {
        var (router, backlog, team, id) = QueuedTask();
        using var _ = team;

        var archived = await Send(router, "team.archiveTask", new { id });

        Assert.False(archived.Ok);
        Assert.NotNull(backlog.GetFeatureById(id));
    }

    [Fact]
    public async Task DeleteTask_OnAQueuedTask_SaysWhyItIsRefused()
    {
        var (router, backlog, team, id) = QueuedTask();
        using var _ = team;

        var deleted = await Send(router, "team.deleteTask", new { featureId = id });

        Assert.Contains("Queued", deleted.Error?.Message);
        Assert.NotNull(backlog.GetFeatureById(id));
    }

    [Fact]
    public async Task PromoteProposal_OfAProposalAlreadyCancelled_IsNotPromoted()
    {
        var backlog = new BacklogService(Path.Combine(Dir, "team"));
        var id = backlog.AddFeature(Dir, "Add CSV export", "chat-1", needsTriage: true).Id;
        Assert.True(backlog.CancelUntriagedProposal(id, "stale"));
        var router = new MeshRouter();
        using var team = new MeshTeamService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), backlog);
        team.Register(router);

        var promoted = Data(await Send(router, "team.promoteProposal", new { id }));

        Assert.False(promoted.GetProperty("promoted").GetBoolean());
        Assert.True(backlog.GetFeatureById(id)!.NeedsTriage);
    }
}
