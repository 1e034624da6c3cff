using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;
using QuaraLia.ViewModels;

namespace QuaraLia.Tests.Desktop;

// ChatAnomalyStats and AnomalyStatsPersister are process-wide: every test touching them is in
// this one class, so they never run in parallel.
public class ChatAnomalyTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static (MessageRole, DateTime, string, long, string) Row(MessageRole role, string key, long seq, int minute = 0)
        => (role, T0.AddMinutes(minute), key, seq, "");

    private static ChatMessage Canon(MessageRole role, string text, long seq)
        => new() { Role = role, Text = text, Seq = seq };

    [Fact]
    public void ReconcileTick_AdoptsStoredRow_AndFlagsAnUnsavedCopy()
    {
        var canon = new List<ChatMessage> { Canon(MessageRole.User, "hi", 1), Canon(MessageRole.Assistant, "hello", 2) };
        var existing = new List<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)>
        {
            Row(MessageRole.User, "hi", 1),
            Row(MessageRole.Assistant, "hello", 0),   // stored as seq 2 meanwhile: adopted
            Row(MessageRole.User, "hi", 0),           // a second, unsaved copy of a stored row
        };

        var plan = ChatSessionViewModel.BuildReconcilePlan(existing, canon);
        var anomalies = ChatStructuralAnomalyDetector.Detect(existing, canon, plan, canonIsFullTranscript: true);

        Assert.Equal((1, 1, 2L, "hello"), Assert.Single(plan.ToAdopt));
        var a = Assert.Single(anomalies);
        Assert.Equal((AnomalyKind.DuplicateCopy, AnomalyLayer.Ui, 1, false), (a.Kind, a.Layer, a.Count, a.Confirmed));
    }

    [Fact]
    public void Detect_CanonRepeat_IsDiskLayer_AndConfirmed()
    {
        var existing = new List<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)>
            { Row(MessageRole.Assistant, "x", 1), Row(MessageRole.Assistant, "x", 2), Row(MessageRole.Assistant, "x", 3) };
        var canon = new List<(MessageRole Role, string Key, long Seq)> { (MessageRole.Assistant, "x", 1), (MessageRole.Assistant, "x", 2) };

        var a = Assert.Single(ChatStructuralAnomalyDetector.Detect(existing, canon, canonIsFullTranscript: true));
        Assert.Equal((AnomalyLayer.Disk, 1, true), (a.Layer, a.Count, a.Confirmed));
        Assert.Equal(AnomalyLayer.Disk, ChatStructuralAnomalyDetector.WorstLayer([a with { Layer = AnomalyLayer.Ui }, a]));
    }

    [Theory]
    [InlineData(10, true)]     // within the skew window
    [InlineData(31, false)]    // more than 30 minutes apart
    public void Detect_Truncation_OnlyWithinTheSkewWindow(int minutesApart, bool expected)
    {
        var shorter = new string('a', 64);
        var existing = new List<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)>
            { Row(MessageRole.Assistant, shorter, 1), Row(MessageRole.Assistant, shorter + " more", 2, minutesApart) };

        var found = ChatStructuralAnomalyDetector.Detect(existing, [], canonIsFullTranscript: false);

        Assert.Equal(expected, found.Any(f => f.Kind == AnomalyKind.DuplicateTruncation && f.KeyLength == 64));
    }

    [Fact]
    public void Stats_CountDistinctFindingsOnce_AndPersistOnlyTheGrowth()
    {
        var dir = Path.Combine(Path.GetTempPath(), "quaralia-anomaly-" + Guid.NewGuid().ToString("N"));
        ChatAnomalyStats.ResetForTests();
        AnomalyStatsPersister.ConfigureForTests(dir);
        try
        {
            var finding = new StructuralAnomaly(AnomalyKind.DuplicateCopy, AnomalyLayer.Context, "k", 1, 7, true, 1);
            Assert.True(ChatAnomalyStats.RecordTick());
            Assert.False(ChatAnomalyStats.RecordTick());
            ChatAnomalyStats.RecordHit(1, AnomalyLayer.Context, anyConfirmed: true);
            Assert.Single(ChatAnomalyStats.RecordDistinct("c1", [finding]));
            Assert.Empty(ChatAnomalyStats.RecordDistinct("c1", [finding]));
            Assert.Single(ChatAnomalyStats.RecordDistinct("c2", [finding]));
            Assert.StartsWith("session summary: hit 1/2 ticks", ChatAnomalyStats.FormatRollup());

            AnomalyStatsPersister.Flush();
            AnomalyStatsPersister.Flush();
            AnomalyStatsPersister.FaultHookForTests = () => throw new IOException("disk gone");
            AnomalyStatsPersister.Flush();   // swallowed

            Assert.Equal(new AnomalyCounters(2, 1, 2, 0, 1, 0, 1, 0), new AnomalyStatsStore(dir).Read().AllTime);
        }
        finally
        {
            AnomalyStatsPersister.ConfigureForTests(null);
            ChatAnomalyStats.ResetForTests();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
