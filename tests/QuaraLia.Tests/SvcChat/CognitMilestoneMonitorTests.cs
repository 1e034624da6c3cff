using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcChat;

/// <summary>
/// The milestone path as App's start joins it: the seam over the Cognit call ledger, the monitor over
/// the team notifier, a role resolver and the settings folder.
/// </summary>
public sealed class CognitMilestoneMonitorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ql-milestone-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void FailingCalls_RaiseTheMilestoneOnceThenFreeTheCognitsRoleSlot()
    {
        File.WriteAllText(Path.Combine(_dir, "settings.json"),
            "{\"settingsVersion\": 9, \"roleAssignments\": [{\"role\": \"developer\", \"cognitId\": \"c1\"}, {\"role\": \"reviewer\", \"cognitId\": \"c2\"}]}");
        var ledger = new CognitCallLedger(Path.Combine(_dir, "calls"));
        var markers = new CognitMilestoneMarkerStore(_dir);
        using var backlog = new BacklogService(Path.Combine(_dir, "team"));
        using var notifier = new TeamCompletionNotifierService(backlog, new ImmediateUiDispatcher()) { PersistPathOverride = Path.Combine(_dir, "pending.json") };
        using var seam = new CognitCallLedgerSeam(ledger, markers);
        using var monitor = new CognitMilestoneMonitor(seam, notifier, id => id == "c1" ? "developer" : null, _dir);

        for (var i = 0; i < 12; i++)
            ledger.Record(new CognitCallRecord { TimestampUtc = DateTime.UtcNow, CognitId = "c1", Outcome = CognitCallOutcome.Error });
        var afterMilestone = notifier.GetPendingSnapshotForTest().Select(n => n.Text).ToList();
        for (var i = 0; i < 8; i++)
            ledger.Record(new CognitCallRecord { TimestampUtc = DateTime.UtcNow, CognitId = "c1", Outcome = CognitCallOutcome.Error });

        Assert.StartsWith("Cognit c1 completed 10 calls — post-analysis slice ready", Assert.Single(afterMilestone));
        Assert.True(markers.Read("c1") is { MilestoneAlreadyNotified: true, AlreadyAutoRetired: true });
        Assert.StartsWith("Cognit c1 auto-retired from role developer", notifier.GetPendingSnapshotForTest()[1].Text);
        var roles = new SettingsService(_dir).Load().RoleAssignments;
        Assert.Equal([("developer", null), ("reviewer", "c2")], roles.Select(r => (r.Role, r.CognitId)));
    }
}
