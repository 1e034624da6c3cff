using System.Text.Json;

namespace QuaraLia.Core.Mesh;

public sealed partial class MeshChatSession
{
    /// <summary>
    /// A control request from the CLI. AskUserQuestion parks as the session's question
    /// (<c>ask.user.question</c>, answered through <see cref="AnswerQuestion"/>). Any other tool is parked
    /// for the mesh client (<c>control.request</c>, answered through <see cref="RespondToControlRequest"/>)
    /// when the session was opened with forwardControlRequests; otherwise, or when
    /// <see cref="MaxParkedControlRequests"/> are already parked, it is denied at once so the CLI never waits.
    /// </summary>
    private void HandleControlRequest(string requestId, string toolName, string toolUseId, JsonElement input)
    {
        string? denial = null;
        lock (_lock)
        {
            if (_disposed) return;
            if (toolName == "AskUserQuestion")
            {
                var questionsRaw = input.ValueKind == JsonValueKind.Object
                    && input.TryGetProperty("questions", out var q) && q.ValueKind == JsonValueKind.Array
                    ? q.GetRawText() : "[]";
                var questions = ParseDetached(questionsRaw);
                if (_pendingQuestion is { } replaced)
                    Emit("question.superseded", new { questionId = replaced.RequestId, reason = "replaced" });
                _pendingQuestion = new PendingQuestion
                {
                    RequestId = requestId,
                    ToolUseId = toolUseId,
                    QuestionsArrayRaw = questionsRaw,
                    QuestionTexts = questions.EnumerateArray()
                        .Select(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("question", out var t)
                            && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "")
                        .ToList(),
                };
                Emit("ask.user.question", new { questionId = requestId, toolUseId, questions });
                return;
            }
            if (!_forwardControlRequests)
                denial = "No mesh client answers permission requests for this session.";
            else if (_pendingControlRequests.Count >= MaxParkedControlRequests)
                denial = $"Too many permission requests waiting ({MaxParkedControlRequests}).";
            else
            {
                _pendingControlRequests.Add(new PendingControlRequest { RequestId = requestId, ToolName = toolName, ToolUseId = toolUseId });
                Emit("control.request", new { requestId, toolName, toolUseId, input = input.Clone() });
                return;
            }
        }
        if (!_backend.SendControlResponse(requestId, "deny", null, toolUseId, denial))
            ReportControlResponseDeliveryFailure(toolName, requestId);
    }
}
