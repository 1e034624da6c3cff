using QuaraLia.Headless;
using QuaraLia.Services;
using QuaraLia.Services.Components;

namespace QuaraLia.Tests.Desktop;

public class UpdateTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.3", true)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("1.1.0", "1.2.0", false)]
    // A manifest version with a suffix is never offered.
    [InlineData("2.0.0-rc1", "1.0.0", false)]
    public void UpdateService_offers_only_a_strictly_newer_plain_version(string remote, string local, bool newer)
        => Assert.Equal(newer, UpdateService.IsNewerVersion(remote, local));

    [Theory]
    [InlineData("2.0.0", "2.0.0-rc.1", true)]
    [InlineData("2.0.0-rc.1", "2.0.0", false)]
    [InlineData("1.0.0-rc.10", "1.0.0-rc.9", true)]
    [InlineData("1.0.0-alpha.1", "1.0.0-alpha", true)]
    [InlineData("1.0.0-alpha.beta", "1.0.0-alpha.1", true)]
    [InlineData("1.0.0-RC.1", "1.0.0-rc.1", false)]
    [InlineData("x", "1.0.0", false)]
    public void ImlApi_compares_pre_releases_as_semver(string latest, string installed, bool newer)
        => Assert.Equal(newer, new ImlApiComponentManager().IsNewerVersion(latest, installed));

    [Fact]
    public void Deferred_update_applies_once_after_a_quiet_window_with_nothing_busy()
    {
        var aggregator = new FakeAggregator { IsAnythingBusy = true };
        var timers = new ManualPeriodicTimerFactory();
        var applied = new List<(string, string?)>();
        var controller = new DeferredUpdateController(aggregator, timers, (path, version) => applied.Add((path, version)));

        controller.Arm("/updates/extract-2.0.0", "2.0.0");
        Assert.True(controller.IsArmed);
        Assert.Empty(timers.Created); // busy: no quiet window yet

        aggregator.SetBusy(false);
        var timer = Assert.Single(timers.Created);
        Assert.True(timer.IsEnabled);

        // Work that began within the window postpones the update.
        aggregator.IsAnythingBusy = true;
        timer.Fire();
        Assert.Empty(applied);

        aggregator.SetBusy(false);
        timer.Fire();
        timer.Fire();
        Assert.Equal([("/updates/extract-2.0.0", "2.0.0")], applied);
        Assert.False(controller.IsArmed);
        Assert.Equal(0, aggregator.Subscribers);
    }

    [Fact]
    public void Deferred_update_armed_before_the_download_waits_for_the_package()
    {
        var aggregator = new FakeAggregator();
        var timers = new ManualPeriodicTimerFactory();
        var applied = new List<(string, string?)>();
        var controller = new DeferredUpdateController(aggregator, timers, (path, version) => applied.Add((path, version)));

        controller.RequestDefer("2.0.0");
        aggregator.SetBusy(false);
        Assert.Empty(timers.Created);

        controller.SetPackage("/updates/extract-2.0.0", null);
        Assert.Single(timers.Created).Fire();
        Assert.Equal([("/updates/extract-2.0.0", "2.0.0")], applied);
    }

    private sealed class FakeAggregator : IActivityAggregator
    {
        private Action? _changed;
        public bool IsAnythingBusy { get; set; }
        public int Subscribers => _changed?.GetInvocationList().Length ?? 0;
        public event Action? OnBusyChanged { add => _changed += value; remove => _changed -= value; }
        public void Recompute() { }
        public void SetBusy(bool busy)
        {
            IsAnythingBusy = busy;
            _changed?.Invoke();
        }
    }
}
