using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshDeployServiceTests : TempDirTest
{
    [Fact]
    public async Task ListScripts_AnswersTheScriptsOfTasksJson()
    {
        File.WriteAllText(Path.Combine(Dir, "tasks.json"), """[{ "name": "ship", "command": "echo hi", "workingDirectory": "/secret" }]""");
        var router = new MeshRouter();
        using var deploy = new MeshDeployService(new MeshEventHub(), new MachineIdentity { MachineId = "m1" }, _ => null, Dir);
        deploy.Register(router);

        var script = Assert.Single(Data(await Send(router, "deploy.listScripts")).GetProperty("scripts").EnumerateArray());

        Assert.Equal("ship", script.GetProperty("name").GetString());
        Assert.False(script.TryGetProperty("workingDirectory", out _));
    }
}
