using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

public sealed class TeamStateRulesTests : IDisposable
{
    private const string Project = "/work/proj";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-team-" + Guid.NewGuid().ToString("N"));
    private readonly BacklogService _backlog;

    public TeamStateRulesTests()
    {
        _backlog = new BacklogService(_dir);
        _backlog.Load();
    }

    public void Dispose()
    {
        _backlog.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void PlanningOrphan_IsRedispatchedThreeTimesThenArchived()
    {
        var id = _backlog.AddFeature(Project, "orphaned idea", "chat-1").Id;
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var redispatched = 0;
        var reconciler = new PlanningOrphanReconciler(_backlog, _ => false, _ => redispatched++, () => now);

        reconciler.Sweep(Project);
        reconciler.Sweep(Project); // inside the spacing window: no second attempt
        Assert.Equal(1, redispatched);
        for (var i = 0; i < 2; i++)
        {
            now += PlanningOrphanReconciler.MinAttemptSpacing + TimeSpan.FromSeconds(1);
            reconciler.Sweep(Project);
        }
        Assert.Equal(3, redispatched);
        Assert.Equal(3, _backlog.GetFeatureById(id)!.PlanningOrphanAttempts);

        reconciler.Sweep(Project); // the attempts are spent: archived without waiting for the spacing

        Assert.Null(_backlog.GetFeatureById(id));
        var archived = Assert.Single(_backlog.GetArchivedFeatures(Project));
        Assert.StartsWith("Auto-archived", archived.RejectionReason);
    }

    [Fact]
    public void PlanLessQueuedTask_IsReplannedOnceThenParked()
    {
        var id = _backlog.AddFeature(Project, "queued without a plan", "chat-1").Id;
        _backlog.MarkFeatureStatus(id, FeatureStatus.Queued);
        var reconciler = new PlanningOrphanReconciler(_backlog, _ => false, _ => { });

        reconciler.SweepUnplannedQueued(Project);
        Assert.Equal(FeatureStatus.Planning, _backlog.GetFeatureById(id)!.Status);

        _backlog.MarkFeatureStatus(id, FeatureStatus.Queued);
        reconciler.SweepUnplannedQueued(Project);

        var parked = _backlog.GetFeatureById(id)!;
        Assert.Equal(FeatureStatus.PlanningFailed, parked.Status);
        Assert.Equal(PlanningPolicy.UnplannedQueuedExhaustedReason, parked.RejectionReason);
    }

    [Fact]
    public void DenseQueueOrder_PutsChildrenAfterTheirParentAndSharesTheSpineWithGates()
    {
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var a = new BacklogFeature { Id = "a", Status = FeatureStatus.Queued, QueueOrder = 0, CreatedAt = t0 };
        var b = new BacklogFeature { Id = "b", Status = FeatureStatus.Queued, QueueOrder = 5, CreatedAt = t0 };
        var a1 = new BacklogFeature { Id = "a1", ParentId = "a", Status = FeatureStatus.Queued, CreatedAt = t0.AddMinutes(1) };
        var done = new BacklogFeature { Id = "done", Status = FeatureStatus.Done, QueueOrder = 3, CreatedAt = t0 };
        var gate = new QueueGate { Id = "g", Status = QueueGateStatus.Pending, QueueOrder = 1, CreatedAt = t0 };

        var (featuresChanged, gatesChanged) = QueueOrdering.AssignDenseQueueOrder(new[] { a, b, a1, done }, new[] { gate });

        Assert.True(featuresChanged);
        Assert.True(gatesChanged);
        Assert.Equal((0, 1, 2, 3), (a.QueueOrder, a1.QueueOrder, gate.QueueOrder, b.QueueOrder));
        Assert.Null(done.QueueOrder);
    }

    [Fact]
    public void ResortQueue_PutsEveryRowAfterItsDependencies()
    {
        string Add(string idea, int priority)
        {
            var id = _backlog.AddFeature(Project, idea, "chat-1", priority).Id;
            _backlog.ModifyFeature(id, f =>
            {
                f.Phases.Add(BacklogPhase.CreateNew(1, idea, "plan"));
                f.Status = FeatureStatus.Queued;
            });
            return id;
        }
        var late = Add("needs the base", 1);
        var baseTask = Add("the base", 9);
        // Written directly, as a stale board would hold it: the dependent sits ahead of its target.
        _backlog.ModifyFeature(late, f => f.DependsOn = new List<string> { baseTask });

        Assert.True(_backlog.ResortQueueByDependencies(Project) > 0);

        Assert.Equal(new[] { baseTask, late }, QueueOrdering.GetQueueRows(_backlog.GetFeatures(Project)).Select(f => f.Id));
        Assert.False(_backlog.IsPromotionDependencyBlocked(late));
    }

    private sealed class PushOk : IQueueGateCommitPush
    {
        public Task<(bool Ok, string Detail)> RunAsync(string projectPath, string title, CancellationToken ct) =>
            Task.FromResult((true, "pushed"));
    }

    [Fact]
    public async Task DeployGate_PushesSeedsTheDeployChatWithWorkSinceTheLastGateAndReleases()
    {
        var t0 = DateTime.UtcNow.AddHours(-3);
        var board = new
        {
            features = new[]
            {
                new BacklogFeature { Id = "before", ProjectPath = Project, Title = "Older work", Status = FeatureStatus.Done, CompletedAt = t0 },
                new BacklogFeature { Id = "after", ProjectPath = Project, Title = "New export", Status = FeatureStatus.Done, CompletedAt = t0.AddHours(2) },
            },
            gates = new[]
            {
                new QueueGate { Id = "g1", ProjectPath = Project, Kind = QueueGateKind.Manual, Status = QueueGateStatus.Released, ReleasedAt = t0.AddHours(1) },
                new QueueGate { Id = "g2", ProjectPath = Project, Kind = QueueGateKind.Deploy, Status = QueueGateStatus.Active, ReleaseAfterPush = true },
            },
        };
        Directory.CreateDirectory(Path.Combine(_dir, "gates"));
        File.WriteAllText(Path.Combine(_dir, "gates", "backlog.json"),
            System.Text.Json.JsonSerializer.Serialize(board, QuaraLia.Core.Infrastructure.JsonDefaults.Options));
        using var backlog = new BacklogService(Path.Combine(_dir, "gates"));
        backlog.Load();
        string? seed = null;

        await QueueGateRunner.RunGateAsync(backlog.GetGates(Project).Single(g => g.Id == "g2"), backlog, new PushOk(),
            CancellationToken.None, (_, prompt) => { seed = prompt; return Task.CompletedTask; });

        Assert.Contains("- after: New export", seed);
        Assert.DoesNotContain("Older work", seed);
        Assert.Equal(QueueGateStatus.Released, backlog.GetGates(Project).Single(g => g.Id == "g2").Status);
    }
}
