using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The team's planner: runs one planning session per feature in the feature's project folder
/// (through the host's <c>runPlanner(prompt, workingDirectory, ct)</c>, a Claude CLI turn there)
/// and turns its answer into a plan. The session answers with one JSON block: a plan
/// <c>{"title", "phases":[{"title","plan","acceptanceCriteria"}]}</c>, an epic decomposition
/// <c>{"title", "subTasks":[{"title","description","dependsOn"}]}</c>, or a question for the user
/// <c>{"question"}</c>, answered later through <see cref="ResumePlanning"/>.
/// </summary>
public class PlannerService : IPlanningStarter, IPlanningActivitySource
{
    private const string LogTag = "PLANNER";

    private sealed record Session(string SessionId, DateTime StartedAt, CancellationTokenSource Cts, string Transcript);

    private readonly Func<string, string, CancellationToken, Task<string>> _runPlanner;
    private readonly Func<DateTime> _clock;
    private readonly ConcurrentDictionary<string, Session> _planning = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Session> _discussions = new(StringComparer.Ordinal);

    public event Action<string, string>? OnQuestionAsked;
    public event Action<string, string, string, List<BacklogPhase>>? OnPlanReady;
    public event Action<string, string, string, List<SubTaskPlan>?>? OnEpicPlanReady;
    public event Action<string, string>? OnPlannerError;
    public event Action<string>? OnPlanEmpty;
    /// <summary>Raised when a planning or discussion session starts or ends (the activity fold).</summary>
    public event Action? OnPlanningActivityChanged;

    public PlannerService(Func<string, string, CancellationToken, Task<string>> runPlanner, Func<DateTime>? clock = null)
    {
        _runPlanner = runPlanner ?? throw new ArgumentNullException(nameof(runPlanner));
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public IReadOnlyCollection<string> PlanningFeatureIds => _planning.Keys.ToList();
    public IReadOnlyCollection<string> DiscussionFeatureIds => _discussions.Keys.ToList();

    public bool IsPlanning(string featureId) => _planning.ContainsKey(featureId);

    /// <summary>The project folder of the window this planner serves; null until the window sets it.</summary>
    public string? WorkingDirectory { get; set; }

    /// <summary>Whether this planner holds a planning or discussion session for the feature.</summary>
    public bool OwnsSession(string featureId) => _planning.ContainsKey(featureId) || _discussions.ContainsKey(featureId);

    public DateTime? GetSessionStartedAt(string featureId) =>
        _planning.TryGetValue(featureId, out var s) ? s.StartedAt : null;

    public string GetSessionId(string featureId) =>
        _planning.TryGetValue(featureId, out var s) ? s.SessionId : "";

    /// <summary>Starts a planning session for the feature; a session already running for it is replaced.</summary>
    public void StartPlanning(BacklogFeature feature, string? dependencyContext = null) =>
        Run(feature, BuildPrompt(feature, dependencyContext));

    /// <summary>
    /// Continues the feature's planning session after the user answered its question. False when
    /// the feature has no session waiting (it ended or the process restarted).
    /// </summary>
    public bool ResumePlanning(BacklogFeature feature, string answer)
    {
        if (!_planning.TryGetValue(feature.Id, out var s)) return false;
        Run(feature, s.Transcript + "\n\nYour question was: " + feature.PlannerQuestion + "\nThe user answered: " + answer
            + "\n\nContinue planning and answer with the JSON block.");
        return true;
    }

    public void StopPlanning(string featureId)
    {
        if (_planning.TryRemove(featureId, out var s)) { s.Cts.Cancel(); OnPlanningActivityChanged?.Invoke(); }
    }

    public void StopDiscussion(string featureId)
    {
        if (_discussions.TryRemove(featureId, out var s)) { s.Cts.Cancel(); OnPlanningActivityChanged?.Invoke(); }
    }

    private void Run(BacklogFeature feature, string prompt)
    {
        var session = new Session(Guid.NewGuid().ToString("N")[..12], _clock(), new CancellationTokenSource(), prompt);
        if (_planning.TryGetValue(feature.Id, out var old)) old.Cts.Cancel();
        _planning[feature.Id] = session;
        OnPlanningActivityChanged?.Invoke();
        var featureId = feature.Id;
        var workingDirectory = feature.ProjectPath;
        _ = Task.Run(async () =>
        {
            string reply;
            try
            {
                reply = await _runPlanner(prompt, workingDirectory, session.Cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (Finish(featureId, session) && !session.Cts.IsCancellationRequested)
                    OnPlannerError?.Invoke(featureId, ex.Message);
                return;
            }
            if (session.Cts.IsCancellationRequested || !_planning.TryGetValue(featureId, out var current) || current != session)
                return;
            HandleReply(featureId, session, reply);
        });
    }

    /// <summary>Ends the session unless a newer one replaced it; true when it was still current.</summary>
    private bool Finish(string featureId, Session session)
    {
        if (!((ICollection<KeyValuePair<string, Session>>)_planning).Remove(new KeyValuePair<string, Session>(featureId, session))) return false;
        OnPlanningActivityChanged?.Invoke();
        return true;
    }

    private void HandleReply(string featureId, Session session, string reply)
    {
        var json = JsonBlockExtractor.Extract(reply, "question") ?? JsonBlockExtractor.Extract(reply, "subTasks")
            ?? JsonBlockExtractor.Extract(reply, "phases");
        if (json == null)
        {
            Finish(featureId, session);
            CoreDiagnostics.Log(LogTag, $"planner for {featureId} answered without a plan block");
            OnPlanEmpty?.Invoke(featureId);
            return;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var title = Str(root, "title") ?? "";
            if (Str(root, "question") is { Length: > 0 } question)
            {
                // The session stays registered while it waits for the answer.
                _planning[featureId] = session with { Transcript = session.Transcript + "\n\n" + reply };
                OnQuestionAsked?.Invoke(featureId, question);
                return;
            }
            Finish(featureId, session);
            if (root.TryGetProperty("subTasks", out var subs) && subs.ValueKind == JsonValueKind.Array && subs.GetArrayLength() > 0)
            {
                var subTasks = subs.EnumerateArray().Select(s => new SubTaskPlan
                {
                    Title = Str(s, "title") ?? "",
                    Description = Str(s, "description") ?? "",
                    DependsOn = s.TryGetProperty("dependsOn", out var d) && d.ValueKind == JsonValueKind.Array
                        ? d.EnumerateArray().Select(x => x.ToString()).ToList() : new List<string>(),
                }).ToList();
                OnEpicPlanReady?.Invoke(featureId, title, session.SessionId, subTasks);
                return;
            }
            var phases = root.TryGetProperty("phases", out var ph) && ph.ValueKind == JsonValueKind.Array
                ? ph.EnumerateArray().Select((p, i) => BacklogPhase.CreateNew(i + 1, Str(p, "title") ?? $"Phase {i + 1}",
                    Str(p, "plan") ?? "", Str(p, "acceptanceCriteria"))).ToList()
                : new List<BacklogPhase>();
            if (phases.Count == 0) OnPlanEmpty?.Invoke(featureId);
            else OnPlanReady?.Invoke(featureId, title, session.SessionId, phases);
        }
        catch (JsonException ex)
        {
            Finish(featureId, session);
            OnPlannerError?.Invoke(featureId, "The planner's plan block is not valid JSON: " + ex.Message);
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    internal static string BuildPrompt(BacklogFeature feature, string? dependencyContext)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are the planner of a development team working in this project folder. Read the code you need,");
        sb.AppendLine("then plan the task below into ordered phases a developer can carry out one at a time, each small");
        sb.AppendLine("enough to review on its own. Do not change any file.");
        sb.AppendLine();
        sb.AppendLine("Task:");
        sb.AppendLine(feature.RawIdea);
        if (!string.IsNullOrWhiteSpace(feature.UserContext)) sb.AppendLine().AppendLine("Context from the user:").AppendLine(feature.UserContext);
        if (!string.IsNullOrWhiteSpace(feature.HandoffInstructions)) sb.AppendLine().AppendLine("Handoff instructions:").AppendLine(feature.HandoffInstructions);
        if (!string.IsNullOrWhiteSpace(dependencyContext)) sb.AppendLine().AppendLine(dependencyContext);
        sb.AppendLine();
        sb.AppendLine("Answer with exactly one JSON block, one of:");
        sb.AppendLine("{\"title\": \"short title\", \"phases\": [{\"title\": \"...\", \"plan\": \"...\", \"acceptanceCriteria\": \"...\"}]}");
        sb.AppendLine("{\"title\": \"short title\", \"subTasks\": [{\"title\": \"...\", \"description\": \"...\"}]}  (only when the task is too big for one plan)");
        sb.AppendLine("{\"question\": \"...\"}  (only when you cannot plan without the user's answer)");
        return sb.ToString();
    }
}
