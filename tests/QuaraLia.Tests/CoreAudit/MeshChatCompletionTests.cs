using System.Reflection;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Tests.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.CoreAudit;

public sealed class MeshChatCompletionTests : TempDirTest
{
    [Fact]
    public async Task CompletedTurn_CarriesTheCliSessionIdUnderTheKeyTheClientsRead()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, MeshChatServiceTests.RecordingBackend>();
        var calls = ((MeshChatServiceTests.RecordingBackend)(object)backend).Calls;
        var hub = new MeshEventHub();
        var (events, subscription) = Subscribe(hub);
        using var _ = subscription;
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, hub, _ => backend);
        chat.Register(router);
        await Send(router, "chat.newSession", new { workingDirectory = Dir });

        var complete = (Action<ResultData>)calls.First(c => c.Method == "add_OnCompleted").Args[0]!;
        complete(new ResultData("cli-42", "m", 1, 1, 0, 0, 0, 0, 0, 0, 0, false, null, "done"));
        var completed = await NextEvent(events, "message.completed");

        Assert.Equal("cli-42", JsonSerializer.SerializeToElement(completed.Payload).GetProperty("cliSessionId").GetString());
    }
}
