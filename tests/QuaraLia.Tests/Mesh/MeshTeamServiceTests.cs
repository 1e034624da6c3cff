using QuaraLia.Core.Mesh;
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
