using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

public sealed class PlanningFlowTests : IDisposable
{
    private const string Project = "/work/proj";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-plan-" + Guid.NewGuid().ToString("N"));
    private readonly BacklogService _backlog;

    public PlanningFlowTests()
    {
        _backlog = new BacklogService(_dir);
        _backlog.Load();
    }

    public void Dispose()
    {
        _backlog.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>Runs every marshalled call on the caller's thread, under one lock, as a UI loop would.</summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        private readonly object _gate = new();
        public void Post(Action action) => Invoke(action);
        public Task InvokeAsync(Action action) { Invoke(action); return Task.CompletedTask; }
        public Task<T> InvokeAsync<T>(Func<T> func) => Task.FromResult(Invoke(func));
        public void Invoke(Action action) { lock (_gate) action(); }
        public T Invoke<T>(Func<T> func) { lock (_gate) return func(); }
        public bool TryInvoke(Action action, TimeSpan timeout) { Invoke(action); return true; }
        public bool CheckAccess() => true;
        public bool IsAvailable => true;
    }

    private BacklogFeature WaitFor(string id, Func<BacklogFeature, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            var f = _backlog.GetFeatureById(id)!;
            if (done(f)) return f;
            Thread.Sleep(10);
        }
        return _backlog.GetFeatureById(id)!;
    }

    [Fact]
    public void PlanningSweep_TurnsTheNewIdeaIntoAPlanReadyForApproval()
    {
        var prompts = new List<string>();
        var planner = new PlannerService((prompt, dir, _) =>
        {
            lock (prompts) prompts.Add(dir + "|" + prompt);
            return Task.FromResult("Plan:\n```json\n{\"title\": \"Add export\", \"phases\": [" +
                "{\"title\": \"Model\", \"plan\": \"add the model\"}, {\"title\": \"UI\", \"plan\": \"add the button\"}]}\n```");
        });
        using var coordinator = new PlanningCoordinator(_backlog, new InlineDispatcher(), planner, () => false);
        coordinator.Initialize();
        var id = _backlog.AddFeature(Project, "export the report as csv", "chat-1").Id;

        coordinator.RunPlanningSweep();

        var planned = WaitFor(id, f => f.Status != FeatureStatus.Planning);
        Assert.Equal(FeatureStatus.PlanReady, planned.Status);
        Assert.Equal("Add export", planned.Title);
        Assert.Equal(new[] { "Model", "UI" }, planned.Phases.Select(p => p.Title));
        Assert.StartsWith(Project + "|", Assert.Single(prompts));
        Assert.False(planner.IsPlanning(id));
    }

    [Fact]
    public void PlannerQuestion_ParksTheTaskForTheUserAndTheAnswerResumesPlanning()
    {
        var replies = new Queue<string>(new[]
        {
            "{\"question\": \"CSV or Excel?\"}",
            "{\"title\": \"CSV export\", \"phases\": [{\"title\": \"Writer\", \"plan\": \"write csv\"}]}",
        });
        string? resumedPrompt = null;
        var planner = new PlannerService((prompt, _, _) =>
        {
            lock (replies)
            {
                if (replies.Count == 1) resumedPrompt = prompt;
                return Task.FromResult(replies.Dequeue());
            }
        });
        using var coordinator = new PlanningCoordinator(_backlog, new InlineDispatcher(), planner, () => true);
        coordinator.Initialize();
        var id = _backlog.AddFeature(Project, "export the report", "chat-1").Id;

        coordinator.RunPlanningSweep();
        var waiting = WaitFor(id, f => f.Status == FeatureStatus.AwaitingUser);
        Assert.Equal("CSV or Excel?", waiting.PlannerQuestion);
        Assert.True(planner.IsPlanning(id));

        planner.ResumePlanning(waiting, "CSV");

        var planned = WaitFor(id, f => f.Status != FeatureStatus.AwaitingUser);
        Assert.Equal(FeatureStatus.Queued, planned.Status); // auto-approve queues the plan
        Assert.Contains("The user answered: CSV", resumedPrompt);
        Assert.False(planned.NeedsUserInput);
    }

    [Fact]
    public void PlanningSession_RaisesActivityChangedWhenItStartsAndEnds()
    {
        var reply = new TaskCompletionSource<string>();
        var planner = new PlannerService((_, _, _) => reply.Task);
        var changes = new List<bool>();
        using var ended = new ManualResetEventSlim();
        planner.OnPlanningActivityChanged += () =>
        {
            bool planning = planner.PlanningFeatureIds.Count > 0;
            lock (changes) changes.Add(planning);
            if (!planning) ended.Set();
        };
        var feature = _backlog.AddFeature(Project, "export the report", "chat-1");

        planner.StartPlanning(feature);
        Assert.Equal(new[] { true }, changes);
        reply.SetResult("{\"title\": \"Export\", \"phases\": [{\"title\": \"Writer\", \"plan\": \"write csv\"}]}");

        Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
        lock (changes) Assert.Equal(new[] { true, false }, changes);
    }
}
