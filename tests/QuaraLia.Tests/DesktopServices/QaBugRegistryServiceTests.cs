using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopServices;

public sealed class QaBugRegistryServiceTests : IDisposable
{
    private readonly string _project = Directory.CreateTempSubdirectory("ql-qa-").FullName;
    private readonly QaBugRegistryService _registry = new();

    public void Dispose() => Directory.Delete(_project, recursive: true);

    [Fact]
    public void Tickets_get_sequential_ids_and_a_found_date_and_persist()
    {
        var first = _registry.Create(_project, new BugTicket());
        var second = _registry.Create(_project, new BugTicket());

        Assert.Equal("BUG-001", first.Id);
        Assert.Equal("BUG-002", second.Id);
        Assert.NotEqual(default, first.FoundDate);
        Assert.Equal(new[] { "BUG-001", "BUG-002" }, new QaBugRegistryService().GetAll(_project).Select(b => b.Id));
    }

    [Fact]
    public void Three_failed_attempts_mark_the_bug_stuck_and_a_fix_sends_it_to_retest()
    {
        var bug = _registry.Create(_project, new BugTicket());
        for (var i = 0; i < 3; i++)
            bug = _registry.AddFixAttempt(_project, bug.Id, new BugFixAttempt { Hypothesis = i == 0 ? "Null ref" : "null ref ", Result = "FAILED" })!;

        Assert.Equal(BugStatus.Fixing, bug.Status);
        Assert.True(bug.CycleDetection!.IsStuck);
        Assert.Single(bug.CycleDetection.RepeatedHypotheses);

        bug = _registry.AddFixAttempt(_project, bug.Id, new BugFixAttempt { Hypothesis = "race", Result = "FIXED" })!;
        Assert.Equal(BugStatus.Retesting, bug.Status);
        Assert.False(bug.CycleDetection!.IsStuck);
    }

    [Fact]
    public void Ids_that_could_leave_the_bugs_folder_are_refused()
    {
        Assert.Null(_registry.Get(_project, "../../etc/passwd"));
        Assert.False(_registry.SetStatus(_project, "BUG-001/../x", BugStatus.Fixing));
    }
}
