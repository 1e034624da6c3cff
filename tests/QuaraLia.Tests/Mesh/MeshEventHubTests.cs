using System.Threading.Channels;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Tests.Mesh;

public class MeshEventHubTests
{
    [Fact]
    public async Task Publish_ReachesAuthenticatedSubscribersOnly()
    {
        var hub = new MeshEventHub();
        var paired = Channel.CreateUnbounded<MeshEventFrame>();
        var unpaired = Channel.CreateUnbounded<MeshEventFrame>();
        using var a = hub.Subscribe(new MeshConnectionContext { IsAuthenticated = true }, f => paired.Writer.WriteAsync(f).AsTask());
        using var b = hub.Subscribe(new MeshConnectionContext(), f => unpaired.Writer.WriteAsync(f).AsTask());

        hub.Publish(new MeshEventFrame { EventId = "e1", Method = "chat.delta" });

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Assert.Equal("e1", (await paired.Reader.ReadAsync(cts.Token)).EventId);
        Assert.False(unpaired.Reader.TryRead(out _));
    }
}
