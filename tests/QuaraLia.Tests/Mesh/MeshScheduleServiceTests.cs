using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshScheduleServiceTests : TempDirTest
{
    private MeshRouter RouterWith(bool ownsWriteAuthority)
    {
        var router = new MeshRouter();
        new MeshScheduleService(new ScheduleService(Path.Combine(Dir, "schedules.json")), () => ownsWriteAuthority,
            new TeamCompletionNotifierService(new BacklogService(Path.Combine(Dir, "team")), new ImmediateUiDispatcher())).Register(router);
        return router;
    }

    private static object Schedule(string chatId) =>
        new { chatId, prompt = "check the build", mode = "oneShot", delaySeconds = 600, target = "newChat" };

    [Fact]
    public async Task Create_IsListedWithItsId()
    {
        var router = RouterWith(ownsWriteAuthority: true);

        var created = await Send(router, "schedule.create", Schedule(Guid.NewGuid().ToString()));
        var listed = Data(await Send(router, "schedule.list")).GetProperty("schedules");

        Assert.True(created.Ok, created.Error?.Message);
        Assert.Equal(Data(created).GetProperty("id").GetString(), Assert.Single(listed.EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task Create_OnAHostWithoutWriteAuthority_IsRefused()
    {
        var result = await Send(RouterWith(ownsWriteAuthority: false), "schedule.create", Schedule(Guid.NewGuid().ToString()));

        Assert.Equal(MeshErrorCodes.MethodUnavailable, result.Error!.Code);
    }
}
