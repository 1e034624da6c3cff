namespace QuaraLia.Core.Models;

/// <summary>Life of a queue gate: pending until its turn, active while it holds the queue, then released or failed.</summary>
public enum QueueGateStatus
{
    Pending,
    Active,
    Released,
    Failed,
}
