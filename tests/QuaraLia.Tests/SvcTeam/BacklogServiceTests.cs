using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

public sealed class BacklogServiceTests : IDisposable
{
    private const string Project = "/work/proj";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-backlog-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private BacklogService Open()
    {
        var backlog = new BacklogService(_dir);
        backlog.Load();
        return backlog;
    }

    private static string AddQueued(BacklogService backlog, string idea)
    {
        var f = backlog.AddFeature(Project, idea, "chat-1", 5);
        backlog.ModifyFeature(f.Id, x =>
        {
            x.Phases.Add(BacklogPhase.CreateNew(1, idea, "do it"));
            x.Status = FeatureStatus.Queued;
        });
        return f.Id;
    }

    [Fact]
    public void Edits_ArePersistedAndReloaded()
    {
        string a, b, c;
        using (var backlog = Open())
        {
            a = AddQueued(backlog, "first");
            b = AddQueued(backlog, "second");
            c = AddQueued(backlog, "third");
            Assert.True(backlog.ModifyFeature(b, f => f.Priority = 42));
            Assert.True(backlog.ReorderQueueUnanchored(Project, c, 0));
            Assert.True(backlog.ArchiveFeature(a, _ => true));
        }

        using var reloaded = Open();
        Assert.Equal(new[] { c, b }, QueueOrdering.GetQueueRows(reloaded.GetFeatures(Project)).Select(f => f.Id));
        Assert.Equal(42, reloaded.GetFeatureById(b)!.Priority);
        Assert.Null(reloaded.GetFeatureById(a));
        var archived = Assert.Single(reloaded.GetArchivedFeatures(Project, out var fault));
        Assert.Equal(BacklogService.ArchiveReadFault.None, fault);
        Assert.Equal(a, archived.Id);
        Assert.NotNull(archived.ArchivedAt);
    }

    [Fact]
    public void ModifyFeature_ThatThrows_LeavesTheFeatureUnchanged()
    {
        using var backlog = Open();
        var id = AddQueued(backlog, "guarded");

        Assert.Throws<InvalidOperationException>(() => backlog.ModifyFeature(id, f =>
        {
            f.Priority = 99;
            throw new InvalidOperationException("refused");
        }));

        Assert.Equal(5, backlog.GetFeatureById(id)!.Priority);
        using var reloaded = Open();
        Assert.Equal(5, reloaded.GetFeatureById(id)!.Priority);
    }

    [Fact]
    public void Reorder_RefusesToMoveARowAheadOfItsQueuedDependency()
    {
        using var backlog = Open();
        var dep = AddQueued(backlog, "dependency");
        var other = AddQueued(backlog, "other");
        var dependent = AddQueued(backlog, "dependent");
        Assert.True(backlog.SetDependencies(dependent, new List<string> { dep }).Accepted);

        Assert.False(backlog.ReorderQueueUnanchored(Project, dependent, 0));
        Assert.True(backlog.ReorderQueueUnanchored(Project, dependent, 1));
        Assert.Equal(new[] { dep, dependent, other },
            QueueOrdering.GetQueueRows(backlog.GetFeatures(Project)).Select(f => f.Id));
    }

    [Fact]
    public void SetDependencies_RejectsACycle()
    {
        using var backlog = Open();
        var a = AddQueued(backlog, "a");
        var b = AddQueued(backlog, "b");
        Assert.True(backlog.SetDependencies(b, new List<string> { a }).Accepted);

        var result = backlog.SetDependencies(a, new List<string> { b });

        Assert.False(result.Accepted);
        Assert.Contains("cycle", result.Reason);
        Assert.Empty(backlog.GetFeatureById(a)!.DependsOn);
    }

    [Fact]
    public void DependentTask_StartsOnlyOnceItsDependencyIsDone()
    {
        using var backlog = Open();
        var dep = AddQueued(backlog, "dependency");
        var dependent = AddQueued(backlog, "dependent");
        backlog.SetDependencies(dependent, new List<string> { dep });

        Assert.Equal(1, backlog.CountStartableTasks(Project));
        Assert.Equal(dep, backlog.GetNextPendingPhase(Project)!.Value.Item1.Id);

        backlog.MarkFeatureStatus(dep, FeatureStatus.Done);

        Assert.Empty(backlog.GetUnsatisfiedDependencies(dependent));
        Assert.Equal(dependent, backlog.GetNextPendingPhase(Project)!.Value.Item1.Id);
        Assert.NotNull(backlog.GetFeatureById(dep)!.CompletedAt);
    }

    [Fact]
    public void ApprovedEpic_MaterializesItsSubTasksAsQueuedChildren()
    {
        using var backlog = Open();
        var epic = backlog.AddFeature(Project, "big idea", "chat-1");
        backlog.ModifyFeature(epic.Id, f =>
        {
            f.IsEpic = true;
            f.Status = FeatureStatus.PlanReady;
            f.PendingSubTasks = new List<SubTaskPlan>
            {
                new() { Title = "part one", Description = "do one" },
                new() { Title = "part two", Description = "do two" },
            };
        });

        backlog.MaterializeEpicChildren(epic.Id);

        var children = backlog.GetChildren(epic.Id);
        Assert.Equal(new[] { "part one", "part two" }, children.Select(c => c.Title));
        Assert.All(children, c => Assert.Equal(FeatureStatus.Queued, c.Status));
        Assert.Equal(children[0].Id, backlog.GetNextPendingPhase(Project)!.Value.Item1.Id);
        Assert.Empty(backlog.GetFeatureById(epic.Id)!.PendingSubTasks);
    }

    [Fact]
    public void PrunedSidecar_IsRestoredIntoTheArchive_UnlessTheNextPruneWouldCutItAgain()
    {
        using var backlog = Open();
        var live = backlog.AddFeature(Project, "still live", "chat-1").Id;
        var archivedAt = DateTime.UtcNow.AddDays(-3);
        var pruned = new[]
        {
            new BacklogFeature { Id = "old1", ProjectPath = Project, Status = FeatureStatus.Done, ArchivedAt = archivedAt },
            new BacklogFeature { Id = live, ProjectPath = Project, Status = FeatureStatus.Done, ArchivedAt = archivedAt },
        };
        File.WriteAllText(Path.Combine(_dir, "archive-pruned-20260101.json"),
            System.Text.Json.JsonSerializer.Serialize(pruned, QuaraLia.Core.Infrastructure.JsonDefaults.Options));
        Assert.Equal(2, Assert.Single(backlog.ListPrunedSidecars()).Count);

        var refused = backlog.RestorePrunedSidecar("20260101", DateTime.UtcNow, 1, 200, 1 << 20, force: false);
        Assert.False(refused.Written);
        Assert.Equal(CutReason.Age, refused.CutBy!["old1"]);

        var restored = backlog.RestorePrunedSidecar("20260101", DateTime.UtcNow, 30, 200, 1 << 20, force: false);
        Assert.True(restored.Written);
        Assert.Equal((1, 1), (restored.RestoredSurvivingNextPrune, restored.LiveIdSkipped));
        var (archived, _) = backlog.TryResolveArchivedFeature("old1");
        Assert.NotNull(archived);
    }
}
