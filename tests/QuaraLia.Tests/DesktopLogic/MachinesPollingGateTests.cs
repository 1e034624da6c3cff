using QuaraLia;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// MachineActivityPoller.SetVisibility starts or stops the machine poll on this answer.
public class MachinesPollingGateTests
{
    [Fact]
    public void The_machine_poll_runs_only_while_the_window_is_visible_and_not_minimized()
    {
        Assert.True(MachinesPollingGate.ShouldPoll(true, false));
        Assert.False(MachinesPollingGate.ShouldPoll(true, true));
        Assert.False(MachinesPollingGate.ShouldPoll(false, false));
    }
}
