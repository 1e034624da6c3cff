using System.Reflection;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Tests.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.CoreAudit;

public sealed class MeshChatLoopbackRepliesTests
{
    [Fact]
    public async Task IdleProbeAndHistoryList_AnswerUnderTheNamesTheDesktopReads()
    {
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(),
            _ => DispatchProxy.Create<ICliChatBackend, MeshChatServiceTests.RecordingBackend>());
        chat.Register(router);
        var loopback = new MeshConnectionContext { IsAuthenticated = true, AuthKind = MeshAuthKind.LoopbackPaired };

        var idle = Data(await Send(router, "chat.isHostIdle", connection: loopback));
        var history = Data(await Send(router, "chat.listHistory", connection: loopback));

        Assert.True(idle.GetProperty("idle").GetBoolean());
        Assert.Equal(System.Text.Json.JsonValueKind.Array, history.GetProperty("chats").ValueKind);
    }
}
