using QuaraLia.Core.Models;
using QuaraLia.Models;
using QuaraLia.Services.Reputation;

namespace QuaraLia.Tests.DesktopServices;

public class TransitionValidatorTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static ReputationRecord Record(TrustProfile profile, int succeeded, params ReputationIncident[] incidents) =>
        new() { Identity = "w1", Profile = profile, TasksSucceeded = succeeded, Incidents = incidents.ToList() };

    [Theory]
    [InlineData(TrustProfile.New, 10, TrustProfile.Probationary, true, TransitionApprover.Manager)]
    [InlineData(TrustProfile.New, 9, TrustProfile.Probationary, false, TransitionApprover.Manager)]
    [InlineData(TrustProfile.Probationary, 30, TrustProfile.TrustedExecutor, true, TransitionApprover.User)]
    [InlineData(TrustProfile.Probationary, 29, TrustProfile.TrustedExecutor, false, TransitionApprover.User)]
    [InlineData(TrustProfile.New, 99, TrustProfile.TrustedExecutor, false, TransitionApprover.System)] // one step at a time
    [InlineData(TrustProfile.TrustedExecutor, 0, TrustProfile.Disqualified, true, TransitionApprover.Manager)]
    [InlineData(TrustProfile.Disqualified, 0, TrustProfile.Probationary, false, TransitionApprover.System)]
    [InlineData(TrustProfile.Disqualified, 0, TrustProfile.Disqualified, false, TransitionApprover.System)]
    public void Promotion_needs_successes_and_goes_one_step(TrustProfile from, int succeeded, TrustProfile to,
        bool allowed, TransitionApprover approver)
    {
        var r = TransitionValidator.ValidateTransition(Record(from, succeeded), to);

        Assert.Equal(allowed, r.Allowed);
        Assert.Equal(approver, r.RequiredApprover);
    }

    [Fact]
    public void Only_high_incidents_after_the_last_rehabilitation_block_promotion()
    {
        var old = new ReputationIncident(T0, "escape", IncidentSeverity.Critical, "before rehab");
        var record = Record(TrustProfile.New, 12, old);
        record.Transitions.Add(new ReputationTransition(T0.AddDays(1), TrustProfile.Disqualified, TrustProfile.New, "user", "rehab"));

        Assert.True(TransitionValidator.ValidateTransition(record, TrustProfile.Probationary).Allowed);

        record.Incidents.Add(new ReputationIncident(T0.AddDays(2), "escape", IncidentSeverity.High, "after rehab"));
        var denied = TransitionValidator.ValidateTransition(record, TrustProfile.Probationary);
        Assert.False(denied.Allowed);
        Assert.Contains("current: 1", denied.Reason);
    }
}
