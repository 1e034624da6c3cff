namespace QuaraLia.Core.Models;

/// <summary>What a queue gate waits for before the queue moves on.</summary>
public enum QueueGateKind
{
    Manual,
    CommitPush,
    Deploy,
}
