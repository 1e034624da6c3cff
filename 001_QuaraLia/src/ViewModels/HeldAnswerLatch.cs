#nullable enable
using System;
using System.Collections.Generic;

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
