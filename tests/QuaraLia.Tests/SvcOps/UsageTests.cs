using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class UsageTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-usage-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static TokenUsageRecord Rec(DateTime at, string? machine, long input, long output = 0, long cacheRead = 0) => new()
    {
        Timestamp = at,
        ChatId = "c1",
        ProjectPath = "/p",
        ProjectName = "p",
        Model = "m",
        MachineId = machine,
        InputTokens = input,
        OutputTokens = output,
        CacheReadTokens = cacheRead,
    };

    [Fact]
    public void RecordedTurnsAreFiledByDayAndSummed()
    {
        var day = new DateTime(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc);
        using (var stats = new TokenUsageStatsService(_dir) { MachineIdProvider = () => "m-1" })
        {
            stats.Record(Rec(day, null, 100, 20, 500));
            stats.Record(Rec(day.AddDays(1), "m-2", 7));
        }

        using var reread = new TokenUsageStatsService(_dir);
        var summary = reread.GetDailySummary(day);
        Assert.Equal(1, summary.TurnCount);
        Assert.Equal(620, summary.TotalTokens);
        Assert.Equal("m-1", reread.LoadDay(day).Single().MachineId);
        Assert.Equal(2, reread.LoadRange(day, day.AddDays(1)).Count);
    }

    [Fact]
    public void ByMachineSortsLargestFirstAndPutsUnattributedLast()
    {
        using var stats = new TokenUsageStatsService(_dir);
        var at = DateTime.UtcNow;
        var rows = stats.GetByMachine(new List<TokenUsageRecord>
        {
            Rec(at, null, 1000), Rec(at, "", 1000), Rec(at, "small", 10), Rec(at, "big", 50), Rec(at, "big", 50),
        });

        Assert.Equal(new[] { "big", "small", TokenUsageStatsService.Unattributed }, rows.Select(r => r.MachineId));
        Assert.False(rows[2].IsAttributed);
        Assert.Equal(2000, rows[2].TotalTokens);
        Assert.Equal(2, rows[0].TurnCount);
    }

    [Theory]
    [InlineData(0, 0.5, -1)]
    [InlineData(1, 0.95, 0)]
    [InlineData(10, 0.95, 9)]
    [InlineData(10, 0.50, 4)]
    [InlineData(10, 0.0, 0)]
    public void PercentileIndexUsesNearestRank(int count, double percentile, int expected)
        => Assert.Equal(expected, TokenUsageStatsService.GetPercentileIndex(count, percentile));

    [Theory]
    [InlineData(true, false, false, true, false, "AlreadyAnswered")]
    [InlineData(false, true, false, false, true, "AlreadyAnswered")]
    [InlineData(false, false, false, true, false, "NeedsRelogin")]
    [InlineData(false, false, true, false, true, "NeedsPing")]
    [InlineData(false, false, true, false, false, "NoPingNeeded")]
    public void PingClassifierPrefersAnAnswerOverTokenTrouble(bool fresh, bool rateLimited, bool refresh, bool expired, bool authError, string expected)
    {
        var decision = UsagePingClassifier.Classify(new UsagePingInputs
        {
            HasFreshData = fresh,
            IsRateLimitedAnswer = rateLimited,
            HasRefreshToken = refresh,
            AccessTokenExpired = expired,
            AuthErrorObserved = authError,
        });
        Assert.Equal(expected, decision.ToString());
    }

    [Fact]
    public void LimitStateFollowsUsageAndWeeklyWins()
    {
        var usage = new FakeUsage { SessionUtilization = 40, WeeklyUtilization = 40 };
        var governor = new LimitGovernorService(usage);
        var seen = new List<LimitState>();
        governor.OnLimitStateChanged += seen.Add;
        Assert.Equal(LimitState.Ok, governor.State);

        usage.SessionUtilization = 100;
        usage.Raise();
        Assert.Equal(LimitState.LimitedSession, governor.State);
        Assert.Equal(usage.SessionResetsAt, governor.NextResetUtc);

        usage.WeeklyUtilization = 100;
        usage.Raise();
        Assert.Equal(LimitState.LimitedWeekly, governor.State);
        Assert.Equal(usage.WeeklyResetsAt, governor.NextResetUtc);
        Assert.False(governor.CanResume());

        usage.SessionUtilization = usage.WeeklyUtilization = 10;
        usage.IsRateLimited = true;
        usage.Raise();
        Assert.Equal(LimitState.LimitedSession, governor.State);
        Assert.Equal(new[] { LimitState.LimitedSession, LimitState.LimitedWeekly, LimitState.LimitedSession }, seen);
    }

    private sealed class FakeUsage : IUsageReadModel
    {
        public double SessionUtilization { get; set; }
        public double WeeklyUtilization { get; set; }
        public double DailyUtilization { get; set; }
        public DateTime? SessionResetsAt { get; } = new DateTime(2026, 1, 1, 5, 0, 0, DateTimeKind.Utc);
        public DateTime? WeeklyResetsAt { get; } = new DateTime(2026, 1, 7, 0, 0, 0, DateTimeKind.Utc);
        public bool IsRateLimited { get; set; }
        public event Action? OnUsageUpdated;
        public event Action<bool>? OnRateLimitChanged;
        public void Raise() { OnUsageUpdated?.Invoke(); OnRateLimitChanged?.Invoke(IsRateLimited); }
        public Task RefreshAsync() => Task.CompletedTask;
    }
}
