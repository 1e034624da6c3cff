using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopServices;

public class ShutdownDecisionTests
{
    [Theory]
    // An update in flight blocks whatever the choice; Cancel keeps the app open.
    [InlineData(true, true, ShutdownChoice.CloseEverything, ShutdownWhen.CloseNow, ShutdownGate.BlockedByUpdate, false, false)]
    [InlineData(false, true, ShutdownChoice.Cancel, ShutdownWhen.AfterWorkFinishes, ShutdownGate.Cancelled, false, false)]
    // Waiting on the manager only when work runs and the operator asked to wait.
    [InlineData(false, true, ShutdownChoice.KeepManager, ShutdownWhen.AfterWorkFinishes, ShutdownGate.ArmedAwaitingManagerStop, true, false)]
    [InlineData(false, false, ShutdownChoice.CloseEverything, ShutdownWhen.AfterWorkFinishes, ShutdownGate.Armed, false, true)]
    [InlineData(false, true, ShutdownChoice.CloseEverything, ShutdownWhen.CloseNow, ShutdownGate.Armed, false, true)]
    public void Decide_picks_gate_and_manager_flags(bool update, bool work, ShutdownChoice choice, ShutdownWhen when,
        ShutdownGate gate, bool keepManager, bool forceStop)
    {
        var plan = ShutdownDecision.Decide(update, work, choice, when);

        Assert.Equal(new ShutdownPlan(gate, keepManager, forceStop), plan);
    }

    [Fact]
    public void ResolveKeepAlive_follows_a_captured_plan_over_the_feature_flag()
    {
        var cancelled = ShutdownDecision.Decide(false, false, ShutdownChoice.Cancel, ShutdownWhen.CloseNow);

        Assert.False(ShutdownDecision.ResolveKeepAlive(cancelled, featureActive: true, isRestartingForUpdate: false));
        Assert.True(ShutdownDecision.ResolveKeepAlive(null, featureActive: true, isRestartingForUpdate: false));
        Assert.False(ShutdownDecision.ResolveKeepAlive(null, featureActive: true, isRestartingForUpdate: true));
    }
}
