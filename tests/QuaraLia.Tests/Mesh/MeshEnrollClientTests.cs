using System.Net;
using System.Text;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshEnrollClientTests : TempDirTest
{
    private static readonly string Jwt = "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"p-7\"}")).TrimEnd('=') + ".s";
    private readonly MachineIdentity _identity = new() { MachineId = "m-3", DisplayName = "node" };

    [Fact]
    public async Task Enroll_StoresTheRelayTokenAndTheEnrollment()
    {
        var relay = new Relay(HttpStatusCode.OK, "{\"token\":\"mt-1\"}");
        var tokens = new MachineTokenStore(Dir, new PlainSecretProtector());

        var result = await MeshEnrollClient.EnrollAsync("https://relay.example", Jwt, _identity, tokens, Dir, new HttpClient(relay));

        Assert.Equal(EnrollResult.Ok("m-3", "p-7"), result);
        Assert.Equal("https://relay.example/api/mesh/enroll", relay.Uri);
        Assert.Equal("mt-1", tokens.Load());
        Assert.Equal("p-7", RelayEnrollment.LoadOrNull(Dir)!.ProfileId);
    }

    [Theory]
    [InlineData("http://relay.example", "valid", HttpStatusCode.OK, "must be https")]
    [InlineData("https://relay.example", "", HttpStatusCode.OK, "token is empty")]
    [InlineData("https://relay.example", "h.e30.s", HttpStatusCode.OK, "no profile claim")]
    [InlineData("https://relay.example", "valid", HttpStatusCode.Unauthorized, "HTTP 401")]
    public async Task Enroll_Refused_SavesNothing(string relayUrl, string jwt, HttpStatusCode status, string error)
    {
        var tokens = new MachineTokenStore(Dir, new PlainSecretProtector());

        var result = await MeshEnrollClient.EnrollAsync(relayUrl, jwt == "valid" ? Jwt : jwt, _identity, tokens, Dir,
            new HttpClient(new Relay(status, "{\"token\":\"mt-1\"}")));

        Assert.False(result.Success);
        Assert.Contains(error, result.Error);
        Assert.Null(tokens.Load());
        Assert.Null(RelayEnrollment.LoadOrNull(Dir));
    }

    private sealed class Relay(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string? Uri;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Uri = request.RequestUri!.ToString();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }
}
