namespace QuaraLia.Core.Services;

/// <summary>Whether startup-failure detection proposes a rollback, and why.</summary>
public sealed class StartupFailureDecision
{
    public bool ShouldRollback { get; init; }
    public StartupFailureTrigger FiredTrigger { get; init; }
    public string Reason { get; init; } = "";

    public static StartupFailureDecision NoAction(string reason) => new() { Reason = reason };
}
