namespace QuaraLia.Services;

public readonly record struct ShutdownPlan(ShutdownGate Gate, bool KeepManagerAlive, bool ForceStopManager);

/// <summary>
/// The pure decision half of the shutdown coordinator. It takes raw inputs only;
/// reading the live application state is left to the call sites.
/// </summary>
public static class ShutdownDecision
{
    /// <summary>
    /// The update gate: an active update or a busy CLI blocks shutdown.
    /// </summary>
    public static bool IsUpdateInProgress(bool updateActive, bool cliBusy) =>
        updateActive || cliBusy;

    public static ShutdownPlan Decide(
        bool isUpdateInProgress, bool isAnyWorkRunning,
        ShutdownChoice choice, ShutdownWhen timing)
    {
        // This check comes before Cancel, so an update blocks shutdown whatever the user chose.
        if (isUpdateInProgress)
            return new ShutdownPlan(ShutdownGate.BlockedByUpdate, false, false);
        if (choice == ShutdownChoice.Cancel)
            return new ShutdownPlan(ShutdownGate.Cancelled, false, false);
        // Running work only delays shutdown when the user asked to wait. Otherwise shutdown
        // proceeds at once.
        ShutdownGate gate = isAnyWorkRunning && timing == ShutdownWhen.AfterWorkFinishes
            ? ShutdownGate.PendingWorkFinish : ShutdownGate.Proceed;
        // The manager flags follow the choice even when the gate is pending.
        return new ShutdownPlan(gate,
            KeepManagerAlive: choice == ShutdownChoice.KeepManager,
            ForceStopManager: choice == ShutdownChoice.CloseEverything);
    }
}
