using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// App.Application_Startup registers the logon task when HeadlessDaemonTaskGate.ShouldRegister says so and
// unregisters it otherwise.
public class HeadlessDaemonTaskRegistrarTests
{
    private sealed class Schtasks : IScheduledTaskHost
    {
        public bool Exists, CreateOk = true;
        public readonly List<string> Calls = new();
        public Task<TaskOpResult> CreateOrUpdateAsync(string taskName, string xmlPath, CancellationToken ct)
        { Calls.Add($"create {taskName} {xmlPath}"); return Task.FromResult(new TaskOpResult(CreateOk, CreateOk ? 0 : 1, "")); }
        public Task<TaskOpResult> DeleteAsync(string taskName, CancellationToken ct)
        { Calls.Add($"delete {taskName}"); return Task.FromResult(new TaskOpResult(true, 0, "")); }
        public Task<bool> ExistsAsync(string taskName, CancellationToken ct) => Task.FromResult(Exists);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Registering_hands_schtasks_the_task_xml_in_a_temp_file_that_is_always_removed(bool createOk)
    {
        var host = new Schtasks { CreateOk = createOk };
        string? xml = null;
        var deleted = new List<string>();
        var registrar = new HeadlessDaemonTaskRegistrar(host, () => @"CORP\ana", () => @"C:\Apps\QuaraLia\headless\quaralia-headless.exe",
            x => { xml = x; return "/tmp/task.xml"; }, deleted.Add);

        Assert.Equal(createOk, await registrar.EnsureRegisteredAsync(CancellationToken.None));
        Assert.Equal(new[] { "create QuaraLia Headless Daemon /tmp/task.xml" }, host.Calls);
        Assert.Equal(new[] { "/tmp/task.xml" }, deleted);
        Assert.Contains(@"<UserId>CORP\ana</UserId>", xml);
        Assert.Contains(@"<Command>C:\Apps\QuaraLia\headless\quaralia-headless.exe</Command>", xml);
    }

    [Fact]
    public async Task Unregistering_an_absent_task_succeeds_without_deleting_anything()
    {
        var absent = new Schtasks();
        Assert.True(await new HeadlessDaemonTaskRegistrar(absent, () => "u", () => "x", _ => "", _ => { }).UnregisterAsync(default));
        Assert.Empty(absent.Calls);

        var present = new Schtasks { Exists = true };
        Assert.True(await new HeadlessDaemonTaskRegistrar(present, () => "u", () => "x", _ => "", _ => { }).UnregisterAsync(default));
        Assert.Equal(new[] { "delete QuaraLia Headless Daemon" }, present.Calls);
    }

    [Fact]
    public void The_task_xml_escapes_user_and_path_and_leaves_out_a_working_directory_for_a_bare_file_name()
    {
        string xml = HeadlessDaemonTaskXml.Build("a<b>&\"c'", "q&a.exe");

        Assert.Contains("<UserId>a&lt;b&gt;&amp;&quot;c&apos;</UserId>", xml);
        Assert.Contains("<Command>q&amp;a.exe</Command>", xml);
        Assert.DoesNotContain("<WorkingDirectory>", xml);
        Assert.Contains($"<WorkingDirectory>{Path.Combine("opt", "q&amp;a")}</WorkingDirectory>",
            HeadlessDaemonTaskXml.Build("u", Path.Combine("opt", "q&a", "h.exe")));
    }

    [Theory]
    [InlineData("beta", true, true)]
    [InlineData("beta", false, false)]
    [InlineData("stable", true, false)]
    public void The_logon_task_is_wanted_only_on_the_beta_channel_with_the_control_plane_on(string channel, bool on, bool register)
        => Assert.Equal(register, HeadlessDaemonTaskGate.ShouldRegister(channel, on));
}
