using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Tests.CoreBase;

public class SettingsJsonTests
{
    [Fact]
    public void AppSettings_RoundTripsThroughItsJsonContext()
    {
        var settings = new AppSettings
        {
            UsageRefreshMode = UsageRefreshMode.EventHook,
            LimitControlMode = LimitControlMode.Auto,
            ClaudeAccounts = new() { new ClaudeAccount { Email = "a@example.org", CredentialsProtected = "x" } },
            OpenChatTabs = new() { new ChatTabEntry { TabId = "t1", Path = "/p", ChatId = "c1" } },
            ChatTabFolders = new() { new ChatTabFolder { Name = "F", ChatTabIds = new() { "t1" } } },
            ActiveChatTabIndex = 0,
        };

        var json = JsonSerializer.Serialize(settings, AppSettingsJsonContext.Default.AppSettings);
        var back = JsonSerializer.Deserialize(json, AppSettingsJsonContext.Default.AppSettings)!;

        Assert.Contains("\"usageRefreshMode\": \"EventHook\"", json);
        Assert.Equal(UsageRefreshMode.EventHook, back.UsageRefreshMode);
        Assert.Equal(LimitControlMode.Auto, back.LimitControlMode);
        Assert.Equal("a@example.org", back.ClaudeAccounts![0].Email);
        Assert.Equal("c1", back.OpenChatTabs![0].ChatId);
        Assert.Equal(new[] { "t1" }, back.ChatTabFolders![0].ChatTabIds);
        Assert.Equal(0, back.ActiveChatTabIndex);
    }

    [Fact]
    public void EmptySettingsFile_GivesTheDefaults()
    {
        var back = JsonSerializer.Deserialize("{}", AppSettingsJsonContext.Default.AppSettings)!;

        Assert.Equal(UsageRefreshMode.InactivityTimer, back.UsageRefreshMode);
        Assert.Equal(LimitControlMode.Manual, back.LimitControlMode);
        Assert.Null(back.OpenChatTabs);
    }

    [Fact]
    public void ExpertiseDigest_ReadsTheKindsTheCompactionPromptAsksFor()
    {
        const string json = """
            { "title": "T", "summary": "S",
              "items": [ { "kind": "hypothesisConfirmed", "subject": "x", "body": "y", "documentNames": [] } ],
              "documents": [ { "fileName": "a.md", "text": "doc" } ] }
            """;

        var digest = JsonSerializer.Deserialize(json, ExpertiseDigestJsonContext.Default.ExpertiseDigest)!;
        var again = JsonSerializer.Serialize(digest, ExpertiseDigestJsonContext.Default.ExpertiseDigest);

        Assert.Equal(DigestItemKind.HypothesisConfirmed, digest.Items[0].Kind);
        Assert.Equal("a.md", digest.Documents[0].FileName);
        Assert.Contains("\"kind\": \"hypothesisConfirmed\"", again);
        Assert.Contains("\"visibility\": \"ownerOnly\"", again);
    }

    [Theory]
    [InlineData("\"guess\"")]
    [InlineData("3")]
    public void ExpertiseDigest_RejectsAnUnknownItemKind(string kind)
    {
        var json = "{ \"items\": [ { \"kind\": " + kind + " } ] }";

        Assert.ThrowsAny<JsonException>(() =>
            JsonSerializer.Deserialize(json, ExpertiseDigestJsonContext.Default.ExpertiseDigest));
    }
}
