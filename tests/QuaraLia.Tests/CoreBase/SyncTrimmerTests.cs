using QuaraLia.Core.Models;
using QuaraLia.Core.Sync;

namespace QuaraLia.Tests.CoreBase;

public class SyncTrimmerTests
{
    // Each message costs its text length; the envelope adds nothing.
    private static int Size(ChatHistoryEntry e) => e.Messages.Sum(m => m.Text.Length);

    private static ChatHistoryEntry Entry(params string[] texts) => new()
    {
        Id = "c1",
        LastSummarizedIndex = 2,
        Messages = texts.Select(t => new ChatMessage { Role = MessageRole.User, Text = t }).ToList(),
    };

    [Fact]
    public void OversizedEntry_KeepsTheNewestThatFitBehindOneMarker()
    {
        var full = Entry(new string('a', 50), new string('b', 50), "c", "d");
        int cap = SyncTrimmer.TrimMarkerText.Length + 2;

        var (sent, trimmed, fits) = SyncTrimmer.TrimToFit(full, 0, cap, Size);

        Assert.True(trimmed);
        Assert.True(fits);
        Assert.Equal(new[] { SyncTrimmer.TrimMarkerText, "c", "d" }, sent.Messages.Select(m => m.Text));
        Assert.True(sent.Messages[0].IsSyncTrimMarker);
        Assert.Equal(-1, sent.LastSummarizedIndex);
        Assert.Equal(4, full.Messages.Count);
    }

    [Fact]
    public void RetrimmingDropsTheOldMarker_AndAFittingEntryIsSentWhole()
    {
        var full = Entry("x", "y");
        full.Messages.Insert(0, new ChatMessage { Text = SyncTrimmer.TrimMarkerText, IsSyncTrimMarker = true });

        var (sent, trimmed, fits) = SyncTrimmer.TrimToFit(full, 0, 1000, Size);

        Assert.False(trimmed);
        Assert.True(fits);
        Assert.Equal(new[] { "x", "y" }, sent.Messages.Select(m => m.Text));
        Assert.Equal(2, sent.LastSummarizedIndex);
    }

    [Fact]
    public void NotEvenOneMessageFits_SendsTheNewestAloneAndSaysSo()
    {
        var (sent, trimmed, fits) = SyncTrimmer.TrimToFit(Entry("old", "newest"), 0, 3, Size);

        Assert.True(trimmed);
        Assert.False(fits);
        Assert.Equal(new[] { SyncTrimmer.TrimMarkerText, "newest" }, sent.Messages.Select(m => m.Text));
    }
}
