using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.Mesh;

public class CapabilityReadvertiserTests
{
    [Theory]
    [InlineData(true, null, true)]
    [InlineData(true, "not logged in", false)]
    [InlineData(false, null, false)]
    public void Apply_OffersChatOnlyWithASignedInCli(bool present, string? authReason, bool chatOffered)
    {
        string[] fullSet = ["chat", "explorer", "notepad"];
        var advertised = new AdvertisedCapabilities(["explorer", "notepad"], "chat withheld at start");
        var republished = 0;

        CapabilityReadvertiser.Apply(advertised, () => republished++,
            new NodeDependencyReport(new ClaudeCliInfo(present, "2.1.0", "npm", authReason), new NodeRuntimeInfo(true, "22.0.0")), fullSet);

        Assert.Equal(chatOffered, advertised.Current.Capabilities.Contains("chat"));
        Assert.Equal(chatOffered, advertised.Current.DegradedNote is null);
        Assert.Contains("notepad", advertised.Current.Capabilities);
        Assert.Equal(1, republished);
    }
}
