using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public class MeshTaskServiceTests
{
    [Fact]
    public async Task TaskGet_ForAChatWithoutATask_AnswersNullTask_AndWithoutChatIdIsRefused()
    {
        var router = new MeshRouter();
        new MeshTaskService(new TaskSpecService()).Register(router);

        var none = Data(await Send(router, "task.get", new { chatId = Guid.NewGuid().ToString() }));
        var missing = await Send(router, "task.get");

        Assert.Equal(System.Text.Json.JsonValueKind.Null, none.GetProperty("task").ValueKind);
        Assert.Equal(MeshErrorCodes.InvalidParams, missing.Error!.Code);
    }
}
