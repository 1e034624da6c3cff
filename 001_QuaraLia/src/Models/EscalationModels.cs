using System.Text.Json;

namespace QuaraLia.Models;

/// <summary>
/// Escalation packet raised by an agent asking for approval of an action
/// </summary>
public sealed record EscalationPacket
{
    /// <summary>Unique packet identifier</summary>
    public required string Id { get; init; }

    /// <summary>Identity of the escalating agent</summary>
    public required string Identity { get; init; }

    /// <summary>Timestamp of escalation</summary>
    public required DateTime Timestamp { get; init; }

    /// <summary>Current status of the escalation</summary>
    public EscalationStatus Status { get; init; }

    // ── Proposal fields ──

    /// <summary>Tool action chosen for escalation</summary>
    public required string Action { get; init; }

    /// <summary>Arguments for the tool action</summary>
    public JsonElement? Args { get; init; }

    /// <summary>Why the agent needs this action</summary>
    public required string WhyNeeded { get; init; }

    /// <summary>Expected effect of the action</summary>
    public required string ExpectedEffect { get; init; }

    /// <summary>What could go wrong</summary>
    public required string WhatCouldGoWrong { get; init; }

    /// <summary>What the agent checked before escalating</summary>
    public required string WhatIChecked { get; init; }
}

/// <summary>Decision result for an escalation packet</summary>
public sealed record EscalationDecision
{
    /// <summary>Unique decision record identifier</summary>
    public required string Id { get; init; }

    /// <summary>Packet this decision applies to</summary>
    public required string PacketId { get; init; }

    /// <summary>Decision outcome</summary>
    public required EscalationStatus Decision { get; init; }

    /// <summary>Who made the decision</summary>
    public required string DecidedBy { get; init; }

    /// <summary>Timestamp of the decision</summary>
    public required DateTime DecidedAt { get; init; }

    /// <summary>Reason provided by the human for the decision</summary>
    public string? Reason { get; init; }

    /// <summary>Optional edited action replacing the proposed one</summary>
    public string? EditedAction { get; init; }

    /// <summary>Whether the human viewed the risk field before deciding</summary>
    public required bool ViewedRiskField { get; init; }
}
