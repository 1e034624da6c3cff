using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class LaunchHealthTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-launch-" + Guid.NewGuid().ToString("N"));

    public LaunchHealthTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static readonly ProcessSnapshot NoProcesses = new() { Entries = Array.Empty<ProcessSnapshotEntry>(), LivePids = new HashSet<int>() };

    [Fact]
    public void LaunchesAreMarkedAndTheRingKeepsSurvivorsOverBounces()
    {
        var store = new LaunchHistoryStore(Path.Combine(_dir, "launch-history.json"));
        var first = store.BeginLaunch("1.0.0", 10);
        Assert.Equal(LaunchSurvivalMark.Persisted, store.MarkBouncedDetailed(first));
        Assert.Equal(LaunchSurvivalMark.RecordMissing, store.MarkSurvivedDetailed(Guid.NewGuid()));

        var ids = Enumerable.Range(0, LaunchHistoryStore.MaxRecords).Select(i => store.BeginLaunch("1.0.1", 100 + i)).ToList();
        Assert.True(store.MarkSurvived(ids[0]));

        Assert.True(store.TryGetAll(out var all));
        Assert.Equal(LaunchHistoryStore.MaxRecords, all.Count);
        Assert.DoesNotContain(all, r => r.LaunchId == first);
        Assert.NotNull(all.Single(r => r.LaunchId == ids[0]).SurvivedUtc);
    }

    [Fact]
    public void ShortLaunchLoopCountsOnlyLaunchesAfterTheLastSurvivor()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        LaunchHistoryRecord Launch(int minutesAgo, bool survived = false, bool bounced = false, string version = "2.0.0") => new()
        {
            LaunchId = Guid.NewGuid(), Version = version, StartedUtc = now.AddMinutes(-minutesAgo),
            SurvivedUtc = survived ? now.AddMinutes(-minutesAgo + 5) : null, Bounced = bounced,
        };
        var history = new List<LaunchHistoryRecord>
        {
            Launch(50, survived: true), Launch(60), Launch(40), Launch(30), Launch(20, bounced: true), Launch(15, version: "1.9.0"), Launch(1),
        };

        var result = ShortLaunchLoopDetector.Evaluate(history, now, TimeSpan.FromHours(1), TimeSpan.FromMinutes(3), 2, Guid.Empty, "2.0.0");
        Assert.Equal(2, result.ShortLaunchCount);
        Assert.True(result.ShouldShowPicker);
        Assert.False(ShortLaunchLoopDetector.Evaluate(history, now, TimeSpan.FromHours(1), TimeSpan.FromMinutes(3), 3, Guid.Empty, "2.0.0").ShouldShowPicker);
    }

    [Fact]
    public void VersionHealthCountsFailuresAndListsHealthyOlderVersionsNewestFirst()
    {
        var ledger = new VersionHealthLedger(Path.Combine(_dir, "version-health.json"), () => 30);
        Assert.True(ledger.RegisterLaunchAttempt("1.9"));
        Assert.True(ledger.AddMinutes("1.9", 45));
        Assert.True(ledger.AddMinutes("2.0.5", 30));
        Assert.True(ledger.AddMinutes("1.10", 10));
        Assert.True(ledger.AddMinutes("2.1.0", 60));
        Assert.True(ledger.RegisterFailedLaunch("1.9"));

        var nine = ledger.GetAll().Single(r => r.Version == "1.9");
        Assert.Equal((1, 1, 0, 45), (nine.Launches, nine.FailedLaunches, nine.MinutesSinceLastFailure, nine.TotalMinutes));
        Assert.Equal(new[] { "2.0.5", "1.9" }, ledger.GetHealthyVersionsOlderThan("2.1.0").Select(r => r.Version));
        Assert.False(ledger.AddMinutes(" ", 5));
    }

    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("2.0.1-beta", "2.0.1", 0)]
    [InlineData("1.0.0", "1.0.1", -1)]
    public void VersionsCompareBySegmentValue(string a, string b, int sign)
        => Assert.Equal(sign, Math.Sign(VersionHealthLedger.CompareVersions(a, b)));

    [Fact]
    public void StartupFailureProposesRollbackOnlyForRepeatedFreshFailures()
    {
        var ledger = new VersionHealthLedger(Path.Combine(_dir, "vh.json"), () => 30);
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var failed = new StartupStateRecord { Version = "3.1.0", Phase = "failed", StartedUtc = now.AddMinutes(-2) };
        StartupFailureDecision Evaluate(string? guard = null) =>
            StartupFailureDetector.Evaluate("3.1.0", failed, NoProcesses, guard, ledger, now, now.AddHours(-1), TimeSpan.FromSeconds(2));

        ledger.RegisterFailedLaunch("3.1.0");
        var once = Evaluate();
        Assert.Equal(StartupFailureTrigger.A, once.FiredTrigger);
        Assert.False(once.ShouldRollback);

        ledger.RegisterFailedLaunch("3.1.0");
        Assert.True(Evaluate().ShouldRollback);
        Assert.True(Evaluate("attempt:0").ShouldRollback);
        Assert.False(Evaluate("attempt:2").ShouldRollback);

        ledger.AddMinutes("3.1.0", 30);
        Assert.False(Evaluate().ShouldRollback);

        var noRecord = StartupFailureDetector.Evaluate("3.1.0", null, NoProcesses, null, ledger, now, now.AddMinutes(-11), TimeSpan.Zero);
        Assert.Equal(StartupFailureTrigger.C, noRecord.FiredTrigger);
        Assert.Equal(StartupFailureTrigger.None,
            StartupFailureDetector.Evaluate("3.1.0", null, NoProcesses, null, ledger, now, now.AddMinutes(-5), TimeSpan.Zero).FiredTrigger);
    }

    [Theory]
    [InlineData(false, false, false, StashAvailability.Absent)]
    [InlineData(true, false, true, StashAvailability.Consumed)]
    [InlineData(false, true, false, StashAvailability.Usable)]
    public void StashRuleAndRollbackVerdict(bool nested, bool flat, bool consumed, StashAvailability expected)
    {
        Assert.Equal(expected, MacNodeStashInspector.Evaluate(nested, flat, consumed));

        var now = DateTime.UtcNow;
        var loop = Enumerable.Range(1, 3).Select(i => new LaunchHistoryRecord
        {
            LaunchId = Guid.NewGuid(), Version = "4.0.0", StartedUtc = now.AddMinutes(-10 * i),
        }).ToList();
        var decision = MacNodeRollbackDecider.Decide("4.0.0", loop, now, TimeSpan.FromHours(1), TimeSpan.FromMinutes(2), 3, Guid.Empty, expected);
        Assert.Equal(expected == StashAvailability.Usable, decision.ShouldRollBack);
        Assert.Equal(expected == StashAvailability.Usable ? MacRollbackVerdict.RollBack : MacRollbackVerdict.NoUsableStash, decision.Verdict);
        Assert.Equal(MacRollbackVerdict.NotLooping,
            MacNodeRollbackDecider.Decide("4.0.0", loop.Take(2).ToList(), now, TimeSpan.FromHours(1), TimeSpan.FromMinutes(2), 3, Guid.Empty, expected).Verdict);
    }
}
