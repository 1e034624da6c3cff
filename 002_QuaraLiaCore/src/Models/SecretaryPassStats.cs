using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Models;

/// <summary>
/// Per-chat stability counters the secretary stamps so the chat surface can show
/// whether the finding-stream caps are biting. Mirrors the
/// <see cref="SecretaryInstructionProgress"/> stamp.
/// </summary>
public sealed record SecretaryPassStats
{
    /// <summary>Lifetime auto-materialized TaskItem count this secretary has created.</summary>
    public int MaterializedTodoCount { get; set; }

    /// <summary>Lifetime project→global backlog promotions this secretary has written.</summary>
    public int MaterializedBacklogCount { get; set; }

    /// <summary>Lifetime candidates dropped by the commit-chore dedupe + self-YES cap.</summary>
    public int DroppedCommitChoreCount { get; set; }

    /// <summary>Lifetime candidates dropped by the no-retirement-signal admission gate.</summary>
    public int DroppedNoRetirementSignalCount { get; set; }

    /// <summary>Lifetime cap breaches across the three caps.</summary>
    public int TotalBreaches { get; set; }

    /// <summary>Which cap breached most recently.</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(TolerantEnumConverter<SecretaryCapBreachKind>))]
    public SecretaryCapBreachKind LastBreachKind { get; set; }

    /// <summary>UTC timestamp of the most recent breach; null when none yet.</summary>
    public DateTime? LastBreachAt { get; set; }

    /// <summary>Candidate count the most recent breach dropped.</summary>
    public long LastBreachCount { get; set; }
}
