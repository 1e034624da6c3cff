using System.Diagnostics;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Headless;

namespace QuaraLia.Tests.DesktopWatch;

/// <summary>The watchers the desktop builds with the tab host's services (App.Services.cs).</summary>
public class WatchServicesTests
{
    [Fact]
    public async Task LeakWatchdog_DoesNotReportAWatchedToolWhoseParentIsAlive()
    {
        // A git-style tool from usr/bin, long past its orphan age, whose parent (this process)
        // still runs: the real snapshot reads that parent, so no orphan is reported.
        if (OperatingSystem.IsWindows() || !File.Exists("/usr/bin/tail")) return;
        using var tail = Process.Start(new ProcessStartInfo("/usr/bin/tail", "-f /dev/null") { UseShellExecute = false })!;
        try
        {
            var watchdog = new ResourceLeakWatchdogService(new ImmediateUiDispatcher(), new ManualPeriodicTimerFactory(),
                () => Array.Empty<ProjectInfo>(), new DotNetProcessSnapshot(), () => DateTime.UtcNow.AddHours(1));
            await watchdog.ScanNowAsync();

            Assert.False(watchdog.AnyScanIncomplete);
            Assert.DoesNotContain(watchdog.CurrentFindings, f => f.Pid == tail.Id);
            var entry = Assert.Single(new DotNetProcessSnapshot().Capture().Entries, e => e.Pid == tail.Id);
            Assert.Equal(Environment.ProcessId, entry.ParentPid);
        }
        finally { tail.Kill(); }
    }

    [Fact]
    public async Task StandingScheduler_RunsTheDueInstructionAndRecordsTheAct()
    {
        var dir = Directory.CreateTempSubdirectory("ql-standing-").FullName;
        try
        {
            var store = new SecretaryStandingInstructionStore(dir);
            store.SetInstruction("c0ffee01", "/p", "Summarise when the build breaks", 5);
            store.SetEnabled("c0ffee01", true);
            var timers = new ManualPeriodicTimerFactory();
            var ran = new List<string>();
            var scheduler = new SecretaryStandingInstructionScheduler(timers, store, () => true,
                new OpenLimit(), new OpenBudget(), _ => false, _ => 7,
                (inst, _) => { ran.Add(inst.ChatId); return Task.CompletedTask; });
            scheduler.Start();

            timers.Created[^1].Fire();
            scheduler.TestWaitForLastTick();
            await scheduler.TestDrainInFlightAsync();

            Assert.Equal(new[] { "c0ffee01" }, ran);
            var row = store.Get("c0ffee01")!;
            Assert.Equal(("acted", 7L), (row.LastOutcome, row.LastActivityMarker));
            await scheduler.StopAsync();
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task WorkspaceGitScan_ListsTheDirtyRepoAndLeavesTheCleanOneOut()
    {
        var git = new GitService();
        var root = Directory.CreateTempSubdirectory("ql-wsscan-").FullName;
        try
        {
            async Task<string> Repo(string name)
            {
                var path = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
                Assert.True((await git.InitRepositoryAsync(path)).Success);
                await git.RunGitFullAsync(new[] { "config", "user.name", "Test" }, path);
                await git.RunGitFullAsync(new[] { "config", "user.email", "test@example.invalid" }, path);
                await git.RunGitFullAsync(new[] { "config", "commit.gpgsign", "false" }, path);
                File.WriteAllText(Path.Combine(path, "a.txt"), "one\n");
                Assert.True((await git.CommitFilesAsync(new List<string> { "a.txt" }, "init", path)).Success);
                return path;
            }
            var dirty = await Repo("dirty");
            var clean = await Repo("clean");
            File.WriteAllText(Path.Combine(dirty, "a.txt"), "two\n");
            var projects = new List<ProjectInfo> { new() { Path = dirty, Name = "dirty" }, new() { Path = clean, Name = "clean" } };

            var result = await new WorkspaceGitScanService(() => projects, _ => false, git).ScanAsync();

            var row = Assert.Single(result);
            Assert.Equal(("dirty", 1, 0), (row.Name, row.DirtyCount, row.UnpushedCount));
            Assert.Equal(0, result.SkippedCount);
        }
        finally
        {
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(root, true);
        }
    }

    private sealed class OpenLimit : QuaraLia.Core.Abstractions.ILimitGovernor
    {
        public LimitState State => LimitState.Ok;
        public DateTime? NextResetUtc => null;
        public event Action<LimitState>? OnLimitStateChanged { add { } remove { } }
        public bool CanResume() => true;
        public Task RefreshAsync() => Task.CompletedTask;
    }

    private sealed class OpenBudget : QuaraLia.Core.Services.ILimitGovernor
    {
        public double SessionUtilization => 0;
        public double WeeklyUtilization => 0;
        public int SessionCeiling => 100;
        public int WeeklyCeiling => 100;
        public LimitGateResult CheckThresholdGate() => LimitGateResult.Allow();
        public LimitGateResult CheckGate(TokenUsageRecordType type) => LimitGateResult.Allow();
        public LimitState ParkedWindow() => LimitState.Ok;
    }
}
