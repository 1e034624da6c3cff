using System.Net;
using System.Text;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public class MeshStorageServiceTests
{
    [Fact]
    public async Task StorageUsage_AnswersTheCloudQuota()
    {
        Func<HttpMethod, string, HttpRequestMessage> auth = (method, url) => new HttpRequestMessage(method, url);
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> cloud = (_, _) => Task.FromResult(
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"usedBytes":1024,"limitBytes":4096}""", Encoding.UTF8, "application/json") });
        var storage = new StorageCloudClient(auth, cloud, "http://127.0.0.1:9", new S3MediaClient(auth, cloud, "http://127.0.0.1:9"));
        var router = new MeshRouter();
        new MeshStorageService(new StorageCommands(storage, (_, _) => Task.FromResult(""))).Register(router);

        var data = Data(await Send(router, "storage.usage"));

        Assert.Equal(1024, data.GetProperty("usedBytes").GetInt64());
        Assert.Equal(4096, data.GetProperty("limitBytes").GetInt64());
    }

    [Fact]
    public async Task StorageUsage_ReportsAFullLimitedAccountAsAtItsQuota()
    {
        Func<HttpMethod, string, HttpRequestMessage> auth = (method, url) => new HttpRequestMessage(method, url);
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> cloud = (_, _) => Task.FromResult(
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"usedBytes":4096,"limitBytes":4096,"tier":"house"}""", Encoding.UTF8, "application/json") });
        var storage = new StorageCloudClient(auth, cloud, "http://127.0.0.1:9", new S3MediaClient(auth, cloud, "http://127.0.0.1:9"));
        var router = new MeshRouter();
        new MeshStorageService(new StorageCommands(storage, (_, _) => Task.FromResult(""))).Register(router);

        var data = Data(await Send(router, "storage.usage"));

        Assert.True(data.GetProperty("isAtStorageQuota").GetBoolean());
        Assert.False(data.GetProperty("isStorageUnlimited").GetBoolean());
    }
}
