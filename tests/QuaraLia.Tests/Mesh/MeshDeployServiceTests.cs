using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public class MeshDeployServiceTests
{
    [Fact]
    public async Task ListScripts_AnswersTheScriptsOfTasksJson()
    {
        var dir = Directory.CreateTempSubdirectory("mesh-deploy-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "tasks.json"), """[{ "name": "ship", "command": "echo hi", "workingDirectory": "/secret" }]""");
            var router = new MeshRouter();
            using var deploy = new MeshDeployService(new MeshEventHub(), new MachineIdentity { MachineId = "m1" }, _ => null, dir);
            deploy.Register(router);

            var script = Assert.Single(Data(await Send(router, "deploy.listScripts")).GetProperty("scripts").EnumerateArray());

            Assert.Equal("ship", script.GetProperty("name").GetString());
            Assert.False(script.TryGetProperty("workingDirectory", out _));
        }
        finally { Directory.Delete(dir, true); }
    }
}
