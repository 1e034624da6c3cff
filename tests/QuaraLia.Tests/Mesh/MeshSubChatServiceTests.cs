using System.Reflection;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshChatServiceTests;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshSubChatServiceTests : TempDirTest
{
    [Fact]
    public async Task Delegate_StartsAReadOnlySubChatThatMayReadButNotEdit()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var calls = ((RecordingBackend)(object)backend).Calls;
        bool? writeAccess = null;
        var router = new MeshRouter();
        using var subChats = new MeshSubChatService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(),
            (_, allowWrite) => { writeAccess = allowWrite; return backend; },
            new SubChatHistoryService(Path.Combine(Dir, "history"), new PlainSecretProtector()));
        subChats.Register(router);

        var started = await Send(router, "subchat.delegate", new { brief = "list the TODOs", workingDirectory = Dir, parentChatId = Guid.NewGuid().ToString() });
        var id = Data(started).GetProperty("subChatId").GetString();
        var raise = (Action<string, string, string, JsonElement>)calls.First(c => c.Method == "add_OnControlRequest").Args[0]!;
        raise("r1", "Read", "t1", default);
        raise("r2", "Edit", "t2", default);
        var listed = Data(await Send(router, "subchat.list")).ToString();

        Assert.False(writeAccess);
        Assert.Contains(calls, c => c.Method == "SendMessage" && ((string)c.Args[0]!).StartsWith("list the TODOs"));
        var responses = calls.Where(c => c.Method == "SendControlResponse").Select(c => ((string)c.Args[0]!, (string)c.Args[1]!)).ToList();
        Assert.Equal([("r1", "allow"), ("r2", "deny")], responses);
        Assert.Contains(id!, listed);
    }

    [Fact]
    public async Task ReadHistory_ReadsAStoppedSubChatByItsId()
    {
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var router = new MeshRouter();
        using var subChats = new MeshSubChatService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), (_, _) => backend,
            new SubChatHistoryService(Path.Combine(Dir, "history"), new PlainSecretProtector()));
        subChats.Register(router);
        var id = Data(await Send(router, "subchat.delegate", new { brief = "list the TODOs", workingDirectory = Dir, parentChatId = Guid.NewGuid().ToString() }))
            .GetProperty("subChatId").GetString();
        await Send(router, "subchat.stop", new { subChatId = id });

        var history = await Send(router, "subchat.readHistory", new { sessionId = id });

        Assert.True(history.Ok, history.Error?.Message);
        Assert.Contains("list the TODOs", Data(history).ToString());
    }
}
