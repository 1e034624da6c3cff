using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshTaskServiceTests : TempDirTest
{
    [Fact]
    public async Task Create_Get_Complete_KeepsOneActiveTaskPerChatAndItsPreamble()
    {
        var preambles = new Dictionary<string, string?>();
        var router = new MeshRouter();
        new MeshTaskService(new TaskSpecService { TasksDirOverride = Dir },
            (chat, text) => { preambles[chat] = text; return true; },
            chat => preambles.Remove(chat)).Register(router);
        var chatId = Guid.NewGuid().ToString();

        var created = await Send(router, "task.create", new { chatId, title = "Ship it", goal = "release", checklist = new[] { "build" } });
        var preambleSet = preambles.ContainsKey(chatId);
        var second = await Send(router, "task.create", new { chatId, title = "Other" });
        var got = Data(await Send(router, "task.get", new { chatId }));
        var done = await Send(router, "task.complete", new { chatId });

        Assert.True(created.Ok, created.Error?.Message);
        Assert.True(preambleSet);
        Assert.Equal(MeshErrorCodes.InvalidParams, second.Error!.Code);
        Assert.Equal("Ship it", got.GetProperty("title").GetString());
        Assert.Equal(["build"], got.GetProperty("checklist").EnumerateArray().Select(c => c.GetString()));
        Assert.True(done.Ok, done.Error?.Message);
        Assert.Empty(preambles);
    }
}
