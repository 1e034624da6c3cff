#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuaraLia.ViewModels;

/// <summary>
/// Holds an answer until usage limits clear. Arming and setting the payload are separate steps;
/// Disarm clears both.
/// </summary>
internal sealed class HeldAnswerLatch
{
    public bool Pending { get; private set; }
    public string? RequestId { get; private set; }
    public string? ToolUseId { get; private set; }
    public string? UpdatedInputJson { get; private set; }
    public IReadOnlyList<string> DisplayLines { get; private set; } = Array.Empty<string>();

    public void SetPayload(string requestId, string toolUseId, string updatedInputJson, IReadOnlyList<string> displayLines)
    {
        RequestId = requestId;
        ToolUseId = toolUseId;
        UpdatedInputJson = updatedInputJson;
        DisplayLines = displayLines;
    }

    /// <summary>
    /// Sets the payload of an AskUserQuestion answer: the CLI's questions array as it came, and one
    /// answer per question keyed by its text (several chosen labels joined by ", "), as the CLI reads
    /// its updatedInput; each question with its answer is also a display line.
    /// </summary>
    public void SetAnswer(string requestId, string toolUseId, string questionsArrayJson,
        IReadOnlyList<(string Question, IReadOnlyList<string> Labels)> answers)
    {
        var byQuestion = new Dictionary<string, string>();
        foreach (var (question, labels) in answers) byQuestion[question] = string.Join(", ", labels);
        SetPayload(requestId, toolUseId,
            "{\"questions\":" + questionsArrayJson + ",\"answers\":" + JsonSerializer.Serialize(byQuestion) + "}",
            byQuestion.Select(a => $"{a.Key} → {a.Value}").ToList());
    }

    public void Arm() => Pending = true;

    public void Disarm()
    {
        Pending = false;
        RequestId = null;
        ToolUseId = null;
        UpdatedInputJson = null;
        DisplayLines = Array.Empty<string>();
    }

    public bool TryRelease(bool force, Func<bool> stillLimited, Action deliver)
    {
        if (!Pending) return false;
        if (!force && stillLimited()) return false;
        // Cleared before deliver so a re-entrant release cannot deliver twice. The payload stays
        // until Disarm. When force is true, stillLimited is not called.
        Pending = false;
        deliver();
        return true;
    }
}
