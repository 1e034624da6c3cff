using System.Net;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class GuestIntakeTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-guest-intake-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task TheDesktopPumpDeliversEachGuestQuestionOnceOverTheCloudClient()
    {
        // As MainWindow builds it: the cloud client, its gateway and the pump, here over a canned server.
        var asked = new List<string>();
        var client = new GuestLinkCloudClient((method, url) => new HttpRequestMessage(method, url), (req, _) =>
        {
            var url = req.RequestUri!.PathAndQuery;
            asked.Add(url);
            var json = url.Contains("/inbox")
                ? """[{"guestLinkId":7,"linkTitle":"Docs","seq":1,"guestName":"Ann","text":"Where is the build guide?"}]"""
                : """[{"id":7,"chatId":"chat-1","title":"Docs"}]""";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }, "https://cloud.test/api");
        var delivered = new List<GuestQuestion>();
        var pump = new GuestIntakePump(new GuestLinkCloudClientGateway(client), () => DateTime.UtcNow, delivered.Add,
            cursorFilePath: Path.Combine(_dir, "cursor.json"));

        Assert.Equal(1, await pump.RunPassAsync());
        Assert.Equal(1, await pump.RunPassAsync());

        var question = Assert.Single(delivered);
        Assert.Equal(("chat-1", "Ann", 1L, "Where is the build guide?"), (question.ChatId, question.GuestName, question.Seq, question.Text));
        Assert.Equal("/api/guest-links/7/inbox?after=1", asked[^1]);
    }
}
