using QuaraLia.Core.Models;
using QuaraLia.Models;
using QuaraLia.Services.Reputation;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>The reputation store MainWindow builds and ReputationWindow lists (LoadAllAsync); here over a temp dir.</summary>
public sealed class ReputationStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ql-reputation-").FullName;
    private readonly ReputationStore _store;

    public ReputationStoreTests() => _store = new ReputationStore(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Recorded_outcomes_are_counted_and_listed_for_the_window()
    {
        await _store.RecordTaskOutcome("Agent/1", succeeded: true, escalated: false);
        await _store.RecordTaskOutcome("Agent/1", succeeded: false, escalated: true);

        var record = Assert.Single(await _store.LoadAllAsync());
        Assert.Equal(("Agent/1", TrustProfile.New), (record.Identity, record.Profile));
        Assert.Equal((2, 1, 1, 1), (record.TasksTotal, record.TasksSucceeded, record.TasksFailed, record.TasksEscalated));
    }

    [Fact]
    public async Task Identities_that_sanitize_alike_stay_apart_and_a_corrupt_file_is_skipped()
    {
        await _store.RecordTaskOutcome("Agent", true, false);
        await _store.RecordTaskOutcome("agent", false, false);
        File.WriteAllText(Path.Combine(_dir, "reputation", "broken.json"), "{ not json");

        var all = await _store.LoadAllAsync();

        Assert.Equal(new[] { "Agent", "agent" }, all.Select(r => r.Identity).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task A_refused_transition_writes_nothing_and_an_allowed_one_is_recorded()
    {
        var refused = await _store.ApplyTransitionAsync("x", TrustProfile.TrustedExecutor, "user", "skip a step");
        Assert.False(refused.Allowed);
        Assert.False(File.Exists(_store.GetFilePath("x")));

        await _store.ApplyTransitionAsync("x", TrustProfile.Disqualified, "manager", "leak");

        var record = (await _store.LoadAsync("x"))!;
        var t = Assert.Single(record.Transitions);
        Assert.Equal((TrustProfile.Disqualified, TrustProfile.New, "manager"), (record.Profile, t.From, t.By));
    }

    [Theory]
    [InlineData(-1, TrustProfile.New)]
    [InlineData(1, TrustProfile.Disqualified)]
    public async Task Auto_disqualification_counts_only_high_incidents_after_the_last_rehabilitation(int hoursAfterRehab, TrustProfile expected)
    {
        var rehabAt = DateTime.UtcNow.AddDays(-1);
        await _store.SaveAsync(new ReputationRecord
        {
            Identity = "x",
            Transitions = { new ReputationTransition(rehabAt, TrustProfile.Disqualified, TrustProfile.New, "user", "rehab") },
            Incidents = { new ReputationIncident(rehabAt.AddHours(hoursAfterRehab), "leak", IncidentSeverity.High, "secret in log") },
        });

        await _store.CheckAutoDisqualification("x");

        Assert.Equal(expected, (await _store.LoadAsync("x"))!.Profile);
    }

    [Fact]
    public async Task Team_task_ends_are_counted_and_a_failed_task_is_an_incident()
    {
        await _store.RecordPhaseOutcome("developer", "f1", PhaseStatus.Done);
        await _store.RecordPhaseOutcome("developer", "f2", PhaseStatus.MaxReviewReached);
        await _store.RecordPhaseOutcome("developer", "f3", PhaseStatus.Failed);

        var record = (await _store.LoadAsync("developer"))!;
        Assert.Equal((3, 1, 2, 1), (record.TasksTotal, record.TasksSucceeded, record.TasksFailed, record.TasksEscalated));
        var incident = Assert.Single(record.Incidents);
        Assert.Equal(("f3", IncidentSeverity.High), (incident.TaskId, incident.Severity));
    }
}
