using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// A reviewer session over one CLI backend: sends the change to review and reads the reviewer's
/// verdict block (<c>{"verdict": "approve" | "changes", "feedback"}</c>). Also holds the one-turn
/// runner the team worker uses for its developer sessions.
/// </summary>
public class ReviewService
{
    public const string SystemPrompt =
        "You are the reviewer of a software team. Judge whether the change carries out the phase plan correctly. " +
        "Answer with one JSON block: {\"verdict\": \"approve\" or \"changes\", \"feedback\": \"what must change\"}.";

    private readonly ICliChatBackend _backend;

    public ReviewService(ICliChatBackend backend) => _backend = backend;

    public event Action<string>? OnTextDelta;

    /// <summary>The reviewer CLI's process id, while it runs.</summary>
    public int? CliProcessId => _backend.ProcessId;

    /// <summary>Runs the review turn; the result carries the reviewer's text, or its error, or that it was stopped.</summary>
    public Task<(string Text, string? Error, bool Interrupted)> ReviewAsync(string prompt, CancellationToken ct) =>
        RunTurnAsync(_backend, prompt, t => OnTextDelta?.Invoke(t), ct);

    /// <summary>Stops the running review.</summary>
    public void Stop()
    {
        try { _backend.Cancel(); } catch { }
        try { _backend.StopSession(); } catch { }
    }

    /// <summary>Drops every subscriber, so an owner being torn down is not called back.</summary>
    public void DetachEvents() => OnTextDelta = null;

    /// <summary>Sends one message and waits for the turn to complete, fail or be cancelled.</summary>
    internal static async Task<(string Text, string? Error, bool Interrupted)> RunTurnAsync(
        ICliChatBackend backend, string prompt, Action<string>? onText, CancellationToken ct)
    {
        var text = new StringBuilder();
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string> onDelta = t => { lock (text) text.Append(t); onText?.Invoke(t); };
        Action<ResultData> onCompleted = _ => done.TrySetResult(null);
        Action<string> onError = e => done.TrySetResult(e);
        Action onAuth = () => done.TrySetResult("authentication expired");
        backend.OnTextDelta += onDelta;
        backend.OnCompleted += onCompleted;
        backend.OnError += onError;
        backend.OnAuthenticationError += onAuth;
        try
        {
            if (!backend.SendMessage(prompt)) return ("", "the session did not accept the message", false);
            using (ct.Register(() => done.TrySetCanceled()))
            {
                try
                {
                    var error = await done.Task.ConfigureAwait(false);
                    lock (text) return (text.ToString(), error, false);
                }
                catch (TaskCanceledException)
                {
                    try { backend.Cancel(); } catch { }
                    lock (text) return (text.ToString(), null, true);
                }
            }
        }
        finally
        {
            backend.OnTextDelta -= onDelta;
            backend.OnCompleted -= onCompleted;
            backend.OnError -= onError;
            backend.OnAuthenticationError -= onAuth;
        }
    }

    /// <summary>The reviewer's verdict; a reply without a verdict block counts as a request for changes.</summary>
    internal static (bool Approved, string Feedback) ParseVerdict(string text)
    {
        var json = JsonBlockExtractor.Extract(text);
        if (json == null) return (false, "The review gave no verdict block; review the change again.");
        using var doc = JsonDocument.Parse(json);
        var verdict = doc.RootElement.TryGetProperty("verdict", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var feedback = doc.RootElement.TryGetProperty("feedback", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() ?? "" : "";
        return (string.Equals(verdict, "approve", StringComparison.OrdinalIgnoreCase), feedback);
    }

    internal static string BuildPrompt(BacklogPhase phase, string devSummary, string diff) =>
        $"Phase: {phase.Title}\n\nPlan:\n{phase.Plan}\n\n" +
        (string.IsNullOrWhiteSpace(phase.AcceptanceCriteria) ? "" : $"Acceptance criteria:\n{phase.AcceptanceCriteria}\n\n") +
        $"The developer reports:\n{Clip(devSummary, 4000)}\n\nThe change (git diff):\n{Clip(diff, 60000)}";

    internal static string Clip(string text, int max) => text.Length <= max ? text : text[..max] + "…";
}
