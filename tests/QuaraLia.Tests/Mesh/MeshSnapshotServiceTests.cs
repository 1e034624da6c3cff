using System.Reflection;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshChatServiceTests;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshSnapshotServiceTests : TempDirTest
{
    [Fact]
    public async Task PushNow_PublishesTheBusySessionInTheStateSnapshot()
    {
        var hub = new MeshEventHub();
        var (events, subscription) = Subscribe(hub);
        using var _ = subscription;
        var identity = new MachineIdentity { MachineId = "m1" };
        var router = new MeshRouter();
        using var chat = MeshChatService.CreateWithCliOptions(identity, hub, _ => DispatchProxy.Create<ICliChatBackend, RecordingBackend>());
        chat.Register(router);
        using var usage = new MeshUsageService(() => null);
        using var snapshot = new MeshSnapshotService(identity, hub, chat, new BacklogService(Path.Combine(Dir, "team")), usage);
        var sessionId = Data(await Send(router, "chat.newSession", new { workingDirectory = Dir })).GetProperty("sessionId").GetString();
        await Send(router, "chat.send", new { sessionId, text = "work" });

        snapshot.PushNow();
        var frame = await NextEvent(events, "state.snapshot");

        var state = JsonSerializer.SerializeToElement(frame.Payload, JsonDefaults.CompactOptions);
        Assert.True(state.GetProperty("chatBusy").GetBoolean());
        var session = Assert.Single(state.GetProperty("chatSessions").EnumerateArray());
        Assert.Equal(sessionId, session.GetProperty("sessionId").GetString());
        Assert.True(session.GetProperty("isProcessing").GetBoolean());
    }
}
