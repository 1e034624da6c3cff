namespace QuaraLia.Core.Models;

/// <summary>What a queue gate does when the queue reaches it: hold for the user, commit and push, or open a deploy chat.</summary>
public enum QueueGateKind { Manual, CommitPush, Deploy }
