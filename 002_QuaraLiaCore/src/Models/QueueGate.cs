using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Models;

/// <summary>
/// Represents a push gate or regression gate on the queue.
/// </summary>
public class QueueGate
{
    /// <summary>
    /// The first 8 hex characters of a GUID: short enough to show, but not guaranteed unique.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string ProjectPath { get; set; } = "";
    public int? QueueOrder { get; set; }
    [JsonConverter(typeof(TolerantEnumConverter<QueueGateKind>))]
    public QueueGateKind Kind { get; set; }
    [JsonConverter(typeof(TolerantEnumConverter<QueueGateStatus>))]
    public QueueGateStatus Status { get; set; }
    /// <summary>
    /// Set at construction; deserialized JSON overwrites it when the value is present.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ActivatedAt { get; set; }
    public DateTime? ReleasedAt { get; set; }
    public string? Note { get; set; }
    /// <summary>Last release transition error.</summary>
    public string? LastError { get; set; }
    /// <summary>User choice: after successful push completion, release this push gate.</summary>
    public bool ReleaseAfterPush { get; set; }

    /// <summary>Deep clone via serialization (for cross-thread snapshots).</summary>
    public QueueGate DeepClone() =>
        JsonSerializer.Deserialize<QueueGate>(JsonSerializer.Serialize(this, JsonDefaults.Options), JsonDefaults.Options)!;
}
