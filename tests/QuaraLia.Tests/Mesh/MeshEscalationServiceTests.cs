using System.Reflection;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshChatServiceTests;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshEscalationServiceTests : TempDirTest
{
    [Fact]
    public async Task EscalatedSubChat_IsListedAndTheHumanReplyReachesIt()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var calls = ((RecordingBackend)(object)backend).Calls;
        var router = new MeshRouter();
        using var subChats = new MeshSubChatService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(),
            (_, _) => backend, new SubChatHistoryService(Path.Combine(Dir, "history"), new PlainSecretProtector()));
        subChats.Register(router);
        new MeshEscalationService(subChats, null!).Register(router);
        var id = Data(await Send(router, "subchat.delegate", new { brief = "deploy it", workingDirectory = Dir, parentChatId = Guid.NewGuid().ToString() }))
            .GetProperty("subChatId").GetString();
        var delta = (Action<string>)calls.First(c => c.Method == "add_OnTextDelta").Args[0]!;

        delta(":::escalate\nneed: the deploy key\n:::\n");
        var listed = Data(await Send(router, "escalation.list")).EnumerateArray().Single();
        var reply = await Send(router, "escalation.respond", new { sessionId = id, message = "use the staging key" });
        var unknown = await Send(router, "escalation.respond", new { sessionId = "sc-none", message = "x" });

        Assert.Equal(id, listed.GetProperty("subChatId").GetString());
        Assert.Equal("need: the deploy key", listed.GetProperty("escalationMessage").GetString());
        Assert.True(reply.Ok, reply.Error?.Message);
        Assert.Contains(calls, c => c.Method == "SendMessage" && (string)c.Args[0]! == "use the staging key");
        Assert.Contains("session is dead", unknown.Error!.Message);
    }
}
