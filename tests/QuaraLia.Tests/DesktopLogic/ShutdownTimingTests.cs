using QuaraLia.Infrastructure;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// ShutdownTiming wraps each dispose on the exit path (App.DisposeOwnedServices) so its lines name the component that hung.
public class ShutdownTimingTests
{
    private static List<string> Capture()
    {
        var lines = new List<string>();
        ShutdownTiming.LogOverride.Value = (category, message) => lines.Add(category + ": " + message);
        return lines;
    }

    [Fact]
    public void A_quick_cleanup_logs_starting_then_ok_under_its_category()
    {
        var lines = Capture();
        bool ran = false;

        ShutdownTiming.Time("SHUTDOWN", "RelayClient", () => ran = true);

        Assert.True(ran);
        Assert.Equal("SHUTDOWN: RelayClient STARTING", lines[0]);
        Assert.Matches(@"^SHUTDOWN: RelayClient \[OK\] \d+ms$", lines[1]);
    }

    [Fact]
    public void A_throwing_cleanup_is_logged_as_ex_only_and_does_not_stop_the_next_one()
    {
        var lines = Capture();

        ShutdownTiming.Time("SHUTDOWN", "Watcher", () => throw new IOException("handle busy"));
        ShutdownTiming.Time("SHUTDOWN", "Pipe", () => { });

        Assert.Equal(4, lines.Count);
        Assert.Matches(@"^SHUTDOWN: Watcher \[EX\] \d+ms: handle busy$", lines[1]);
        Assert.StartsWith("SHUTDOWN: Pipe [OK]", lines[3]);
    }
}
