using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Headless;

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
    public void AFlushLeavesADayFileItCannotReadAsItWas()
    {
        Directory.CreateDirectory(_dir);
        var dayFile = Path.Combine(_dir, "2026-03-04.json");
        File.WriteAllText(dayFile, "[{\"inputTokens\":");
        using (var stats = new TokenUsageStatsService(_dir))
        {
            stats.Record(Rec(new DateTime(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc), "m-1", 7));
            stats.Flush();
        }

        Assert.Equal("[{\"inputTokens\":", File.ReadAllText(dayFile));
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

    [Fact]
    public async Task ReserveGatePausesAtTheCeilingOfTheWindowThatHitIt()
    {
        double session = 0, weekly = 0;
        var sessionReset = new DateTime(2026, 2, 1, 5, 0, 0, DateTimeKind.Utc);
        var weeklyReset = new DateTime(2026, 2, 7, 0, 0, 0, DateTimeKind.Utc);
        var usage = new UsageService(new ImmediateUiDispatcher(), new ManualPeriodicTimerFactory(), () => "token",
            (_, snap) =>
            {
                snap.SessionUtilization = session;
                snap.WeeklyUtilization = weekly;
                snap.SessionResetsAt = sessionReset;
                snap.WeeklyResetsAt = weeklyReset;
                return Task.FromResult(new UsageService.FetchOutcome(UsageService.FetchResult.Success, null));
            },
            _ => { }, () => null);
        var settings = new AppSettings { ReservedSessionPct = 8, ReservedWeeklyPct = 2, PredictiveLimitGateEnabled = false };
        var governor = new LimitGovernor(usage, settings, new SettingsService(_dir), null!, null!);

        async Task<LimitGateResult> Gate(double s, double w)
        {
            (session, weekly) = (s, w);
            await usage.FetchUsageAsync();
            return governor.CheckGate(TokenUsageRecordType.UserTurn);
        }

        Assert.False((await Gate(91.9, 97.9)).ShouldPause);
        Assert.Equal(LimitState.Ok, governor.ParkedWindow());
        var sessionHit = await Gate(92, 50);
        Assert.Equal((true, sessionReset), (sessionHit.ShouldPause, sessionHit.ResumeAt));
        Assert.Equal(LimitState.LimitedSession, governor.ParkedWindow());
        var weeklyHit = await Gate(10, 98);
        Assert.Equal((true, weeklyReset), (weeklyHit.ShouldPause, weeklyHit.ResumeAt));
        Assert.Equal((92, 98), (governor.SessionCeiling, governor.WeeklyCeiling));
        Assert.Equal(100, LimitGovernor.CeilingFromReserve(-5));
    }

    [Fact]
    public void ResetTriggerBacksOffAfterAFailedFetchAndSignalsSuccessOnce()
    {
        var now = new DateTime(2026, 2, 1, 4, 0, 0, DateTimeKind.Utc);
        var reset = now.AddMinutes(30);
        var usage = new FakeUsage { SessionUtilization = 100, FetchSucceeds = false, Now = () => now };
        var timers = new ManualPeriodicTimerFactory();
        var trigger = new LimitResetTrigger(new FixedReset(reset), () => "a@example.invalid", usage, timers,
            () => LimitState.LimitedSession, () => true, () => now);
        var signals = new List<ResetElapsedSignal>();
        trigger.OnResetElapsed += signals.Add;
        trigger.Start();
        void Tick() { timers.Created.Single().Fire(); trigger.TestWaitForLastTick(); }

        Tick();
        Assert.Empty(signals);
        Assert.Equal(0, usage.Refreshes);

        now = reset.AddSeconds(1);
        Tick();
        Assert.False(signals.Single().Success);
        now = now.AddSeconds(30);
        usage.FetchSucceeds = true;
        Tick();
        Assert.Equal(1, usage.Refreshes);

        now = now.AddSeconds(31);
        Tick();
        Tick();
        Assert.Equal(new ResetElapsedSignal(true, "a@example.invalid", reset, LimitState.LimitedSession), signals[1]);
        Assert.Equal((2, 2), (signals.Count, usage.Refreshes));
    }

    private sealed class FixedReset(DateTime reset) : IAccountResetStore
    {
        public DateTime? GetResetUtc(string email, LimitState window) => reset;
    }

    [Fact]
    public void LimitLatchIsStoredEncryptedAndACorruptOneIsSetAside()
    {
        var key = Path.Combine(_dir, "key.bin");
        using var protector = new QuaraLia.Core.Infrastructure.AesGcmLocalSecretProtector(key);
        var store = new LimitInterruptLatchStore(Path.Combine(_dir, "latches"), protector);
        var chat = Guid.NewGuid().ToString();
        store.Save(chat, new LimitInterruptLatch { ChatId = "someone-else", Profile = "work", Window = "session" });

        var raw = File.ReadAllBytes(Path.Combine(_dir, "latches", chat + ".json"));
        Assert.DoesNotContain("work", System.Text.Encoding.UTF8.GetString(raw));
        var back = store.Load(chat);
        Assert.Equal((chat, "work", "session"), (back!.ChatId, back.Profile, back.Window));
        Assert.Null(store.Load("../escape"));

        var broken = Guid.NewGuid().ToString();
        File.WriteAllText(Path.Combine(_dir, "latches", broken + ".json"), "{ not json");
        Assert.Null(store.Load(broken));
        Assert.False(store.Exists(broken));
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, "latches"), broken + ".corrupt-*.json"));

        File.SetLastWriteTimeUtc(Path.Combine(_dir, "latches", chat + ".json"), DateTime.UtcNow.AddDays(-8));
        Assert.Equal(0, store.PurgeOrphans(null));
        Assert.Equal(0, store.PurgeOrphans(new[] { chat.ToUpperInvariant() }));
        Assert.Equal(1, store.PurgeOrphans(Array.Empty<string>()));
        Assert.False(store.Exists(chat));
    }

    private sealed class FakeUsage : IUsageReadModel
    {
        public double SessionUtilization { get; set; }
        public double WeeklyUtilization { get; set; }
        public double DailyUtilization { get; set; }
        public DateTime? SessionResetsAt { get; } = new DateTime(2026, 1, 1, 5, 0, 0, DateTimeKind.Utc);
        public DateTime? WeeklyResetsAt { get; } = new DateTime(2026, 1, 7, 0, 0, 0, DateTimeKind.Utc);
        public DateTime? DailyResetsAt => null;
        public DateTime? LastSuccessfulFetchUtc { get; private set; }
        public DateTime? LastFetchEvaluatedUtc { get; private set; }
        public DateTime? RateLimitedUntilUtc => null;
        public UsageFetchError LastFetchError => UsageFetchError.None;
        public bool IsRateLimited { get; set; }
        public event Action? OnUsageUpdated;
        public event Action<bool>? OnRateLimitChanged;
        public void Raise() { OnUsageUpdated?.Invoke(); OnRateLimitChanged?.Invoke(IsRateLimited); }
        public bool FetchSucceeds { get; set; } = true;
        public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;
        public int Refreshes { get; private set; }
        public Task RefreshAsync()
        {
            Refreshes++;
            LastFetchEvaluatedUtc = Now();
            if (FetchSucceeds) LastSuccessfulFetchUtc = Now();
            return Task.CompletedTask;
        }
    }
}
