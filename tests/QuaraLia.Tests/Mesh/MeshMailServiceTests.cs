using System.Net;
using System.Text;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public class MeshMailServiceTests
{
    private static MeshRouter RouterAnswering(HttpStatusCode status, string body)
    {
        var cloud = new MailCloudClient(
            (method, url) => new HttpRequestMessage(method, url),
            (_, _) => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }),
            "http://127.0.0.1:9");
        var router = new MeshRouter();
        new MeshMailService(new MailCommands(cloud, (_, _) => Task.FromResult(""))).Register(router);
        return router;
    }

    [Fact]
    public async Task MailAddress_AnswersTheCloudMailbox()
    {
        var router = RouterAnswering(HttpStatusCode.OK, """{"address":"box@mail.example","status":"active"}""");

        var data = Data(await Send(router, "mail.address"));

        Assert.Equal("box@mail.example", data.GetProperty("address").GetString());
    }

    [Fact]
    public async Task MailAddress_WithoutPremium_IsRefused()
    {
        var router = RouterAnswering(HttpStatusCode.Forbidden, """{"error":"no plan"}""");

        var result = await Send(router, "mail.address");

        Assert.Equal(MailCommands.PremiumGateMessage, result.Error!.Message);
    }
}
