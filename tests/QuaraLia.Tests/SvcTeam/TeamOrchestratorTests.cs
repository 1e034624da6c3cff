using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.SvcTeam;

[Collection("AnthropicBaseUrl")]
public sealed class TeamOrchestratorTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-orch-" + Guid.NewGuid().ToString("N"));
    private readonly string _project;
    private readonly BacklogService _backlog;

    public TeamOrchestratorTests()
    {
        _project = Path.Combine(_dir, "proj");
        Directory.CreateDirectory(_project);
        _backlog = new BacklogService(Path.Combine(_dir, "team"));
        _backlog.Load();
    }

    public void Dispose()
    {
        _backlog.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>A CLI session that answers each message with the next scripted reply and completes the turn.</summary>
    internal sealed class ScriptedBackend : ICliChatBackend
    {
        private readonly Func<string, string> _reply;
        public ScriptedBackend(Func<string, string> reply) => _reply = reply;
        public string CliSessionId => "s";
        public bool IsProcessAlive => true;
        public string? ModelOverride { get; set; }
        public int? ProcessId => null;
#pragma warning disable CS0067
        public event Action<string>? OnTextDelta;
        public event Action<string>? OnThinkingDelta;
        public event Action<string, string, string>? OnToolUseStarted;
        public event Action<string, string, string>? OnToolResult;
        public event Action<ResultData>? OnCompleted;
        public event Action<string>? OnError;
        public event Action<CliTransportFault>? OnTransportFault;
        public event Action<string, string, string, JsonElement>? OnControlRequest;
        public event Action? OnTextBlockStart;
        public event Action<string>? OnFileChanged;
        public event Action<string, string, List<string>>? OnSessionStarted;
        public event Action? OnRateLimitDetected;
        public event Action? OnAuthenticationError;
        public event Action<int>? OnStreamStalled;
        public event Action? OnStreamResumed;
        public event Action<string, int, int, int>? OnMessageStarted;
        public event Action<int, int, int?, double, string>? OnApiRetry;
        public event Action<string>? OnCompactionDetected;
        public event Action<string>? OnSystemNotification;
        public event Action<CliBackgroundTask>? OnBackgroundTaskStarted;
        public event Action<string, int?, int?, double?, string>? OnBackgroundTaskProgress;
        public event Action<string, string, string>? OnBackgroundTaskUpdated;
        public event Action<string, string, string, string, string>? OnBackgroundTaskNotification;
        public event Action<IReadOnlyList<CliBackgroundTask>>? OnBackgroundTasksChanged;
#pragma warning restore CS0067
        public bool SendMessage(string text, IReadOnlyList<FileAttachment>? attachments = null, bool autoStart = true)
        {
            var reply = _reply(text);
            Task.Run(() =>
            {
                OnTextDelta?.Invoke(reply);
                OnCompleted?.Invoke(new ResultData("s", "m", 0, 0, 0, 0, 0, 0, 0, 0, 0, false, null, reply));
            });
            return true;
        }
        public void Cancel() { }
        public bool SendControlResponse(string requestId, string behavior, string? updatedInputJson = null, string? toolUseId = null, string? errorMessage = null) => false;
        public void RestoreSession(string cliSessionId) { }
        public Task<string> RunOneShotAsync(string prompt, string systemPrompt, string? modelCliValue, CancellationToken ct) => Task.FromResult("");
        public void ClearSessionForContextRebuild() { }
        public void ResetSessionSync() { }
        public void StopSession() { }
        public string? GetFileSnapshot(string filePath) => null;
        public void ClearFileSnapshots() { }
        public void Dispose() { }
    }

    private BacklogFeature WaitFor(string id, Func<BacklogFeature, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < until && !done(_backlog.GetFeatureById(id)!)) Thread.Sleep(20);
        return _backlog.GetFeatureById(id)!;
    }

    [Fact]
    public void QueuedTask_IsDevelopedReviewedUntilApprovedAndDone()
    {
        var id = _backlog.AddFeature(_project, "add csv export", "chat-1").Id;
        _backlog.ModifyFeature(id, f =>
        {
            f.Title = "CSV export";
            f.Phases.Add(BacklogPhase.CreateNew(1, "Writer", "write the csv writer", "rows are quoted"));
            f.Status = FeatureStatus.Queued;
        });
        var devPrompts = new List<string>();
        var reviews = new Queue<string>(new[]
        {
            "{\"verdict\": \"changes\", \"feedback\": \"quote the separator too\"}",
            "```json\n{\"verdict\": \"approve\", \"feedback\": \"\"}\n```",
        });
        using var orchestrator = new TeamOrchestratorService(_backlog, new GitService())
        {
            CliBackendFactory = (wd, systemPrompt, model, kind) => new ScriptedBackend(prompt =>
            {
                lock (devPrompts)
                {
                    if (systemPrompt.Contains("reviewer")) return reviews.Dequeue();
                    devPrompts.Add(prompt);
                    return "implemented the writer";
                }
            }),
        };

        Assert.True(orchestrator.StartOrResumeProject(_project));

        var done = WaitFor(id, f => f.Status is FeatureStatus.Done or FeatureStatus.AwaitingUser);
        Assert.Equal(FeatureStatus.Done, done.Status);
        var phase = Assert.Single(done.Phases);
        Assert.Equal((PhaseStatus.Done, 2), (phase.Status, phase.ReviewRoundsCompleted));
        Assert.Equal(2, devPrompts.Count);
        Assert.Contains("quote the separator too", devPrompts[1]);
        Assert.NotNull(done.CompletedAt);
    }

    [Fact]
    public void ConnectivityProbe_AsksAnthropicBaseUrlWhenSet()
    {
        var (listener, port) = StartListener();
        using var _ = listener;
        using var baseUrl = new AnthropicBaseUrl(port);
        using var orchestrator = new TeamOrchestratorService(_backlog, new GitService());
        var served = ServeJsonOnce(listener, path => "{}");

        orchestrator.TestTickConnectivity();

        Assert.True(served.Wait(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void PhaseOutOfReviewRounds_WaitsOnTheUserUntilTheReviewIsExtended()
    {
        var id = _backlog.AddFeature(_project, "fix the parser", "chat-1").Id;
        _backlog.ModifyFeature(id, f =>
        {
            f.Phases.Add(BacklogPhase.CreateNew(1, "Parser", "fix it"));
            f.Status = FeatureStatus.Queued;
        });
        var approve = false;
        using var orchestrator = new TeamOrchestratorService(_backlog, new GitService())
        {
            CliBackendFactory = (wd, systemPrompt, model, kind) => new ScriptedBackend(_ =>
                !systemPrompt.Contains("reviewer") ? "tried"
                : Volatile.Read(ref approve) ? "{\"verdict\": \"approve\"}" : "{\"verdict\": \"changes\", \"feedback\": \"still wrong\"}"),
        };
        orchestrator.StartOrResumeProject(_project);

        var stuck = WaitFor(id, f => f.Status == FeatureStatus.AwaitingUser);
        Assert.Equal(PhaseStatus.MaxReviewReached, stuck.Phases[0].Status);
        Assert.Equal(orchestrator.MaxReviewRetries, stuck.Phases[0].ReviewRoundsCompleted);

        Volatile.Write(ref approve, true);
        Assert.True(orchestrator.ExtendPhaseReview(id, stuck.Phases[0].Id).Ok);

        Assert.Equal(FeatureStatus.Done, WaitFor(id, f => f.Status == FeatureStatus.Done).Status);
    }

    internal static string QueuedPhase(BacklogService backlog, string project)
    {
        var id = backlog.AddFeature(project, "add csv export", "chat-1").Id;
        backlog.ModifyFeature(id, f =>
        {
            f.Title = "CSV export";
            f.Phases.Add(BacklogPhase.CreateNew(1, "Writer", "write the csv writer"));
            f.Status = FeatureStatus.Queued;
        });
        return id;
    }

    private TeamOrchestratorService ApprovingOrchestrator(Action? onSession = null) => new(_backlog, new GitService())
    {
        CliBackendFactory = (wd, systemPrompt, model, kind) =>
        {
            onSession?.Invoke();
            return new ScriptedBackend(_ => systemPrompt.Contains("reviewer") ? "{\"verdict\": \"approve\"}" : "implemented the writer");
        },
    };

    private static (MeshRouter, MeshTeamService) Team(BacklogService backlog, TeamOrchestratorService orchestrator)
    {
        var router = new MeshRouter();
        var team = new MeshTeamService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(), backlog, orchestrator);
        team.Register(router);
        return (router, team);
    }

    [Fact]
    public async Task OrchestratorStart_WithNoFocusedProject_RunsNoSession()
    {
        QueuedPhase(_backlog, _project);
        using var started = new ManualResetEventSlim();
        using var orchestrator = ApprovingOrchestrator(started.Set);
        var (router, team) = Team(_backlog, orchestrator);
        using var _ = team;

        await Send(router, "orchestrator.start");

        Assert.False(started.Wait(1000));
    }

    [Fact]
    public async Task DumpTranscript_CarriesTheTasksPhaseSessions()
    {
        var id = QueuedPhase(_backlog, _project);
        using var orchestrator = ApprovingOrchestrator();
        orchestrator.StartOrResumeProject(_project);
        WaitFor(id, f => f.Status == FeatureStatus.Done);
        var (router, team) = Team(_backlog, orchestrator);
        using var _ = team;

        var dump = Data(await Send(router, "team.dumpTranscript", new { id }));

        Assert.Equal(2, dump.GetProperty("fileCount").GetInt32());
        Assert.Contains("implemented the writer", dump.ToString());
    }

    [Fact]
    public void PhaseSessions_RecordTheirTokenUsageAsTeamDevAndTeamReview()
    {
        var id = QueuedPhase(_backlog, _project);
        using var stats = new TokenUsageStatsService(Path.Combine(_dir, "stats"));
        using var orchestrator = ApprovingOrchestrator();
        orchestrator.TokenStats = stats;
        orchestrator.StartOrResumeProject(_project);
        WaitFor(id, f => f.Status == FeatureStatus.Done);
        stats.Flush();

        Assert.Equal(new[] { TokenUsageRecordType.TeamDev, TokenUsageRecordType.TeamReview }, stats.LoadAll().Select(r => r.RecordType));
    }
}
