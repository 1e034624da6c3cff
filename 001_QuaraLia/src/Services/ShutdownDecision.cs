using System.Diagnostics;

namespace QuaraLia.Services;

/// <summary>
/// The shutdown-gate choice policy: which gate to arm, and whether to keep or
/// force-stop the manager. Extracted as a pure function with no WPF or process
/// dependency so the policy is unit-testable in isolation.
/// </summary>
public readonly record struct ShutdownPlan(
    ShutdownGate Gate,
    bool KeepManagerAlive,
    bool ForceStopManager);

public static class ShutdownDecision
{
    /// <summary>
    /// A shutdown gate restarts/quits the app. Quitting while an update is in flight —
    /// an update active OR a bundled CLI swap in flight — can leave the engine in a
    /// half-updated state.
    /// </summary>
    public static bool IsUpdateInProgress(bool updateActive, bool cliSwapInFlight)
    {
        // Either flag alone counts as an update in progress.
        return updateActive || cliSwapInFlight;
    }

    /// <summary>
    /// A gate blocks shutdown while an update is in flight. A second, distinct
    /// confirmation overrides the block. The caller tracks the two confirmation attempts;
    /// this just states the rule: both confirmations are required to override.
    /// </summary>
    public static bool ShouldOverrideUpdateBlock(bool firstConfirm, bool secondConfirm)
    {
        // One confirmation alone never overrides the block.
        return firstConfirm && secondConfirm;
    }

    /// <summary>
    /// Decide the gate for an operator-prompted engine shutdown from the already-gathered
    /// runtime facts. If an update is in flight return
    /// <see cref="ShutdownGate.BlockedByUpdate"/>. On a Cancel return
    /// <see cref="ShutdownGate.Cancelled"/>. Otherwise arm the gate — waiting for the
    /// manager to stop when work is running and the choice is "after work finishes" —
    /// keep the manager alive for KeepManager and force-stop it for "Close everything".
    /// </summary>
    public static ShutdownPlan Decide(
        bool isUpdateInProgress, bool isAnyWorkRunning,
        ShutdownChoice choice, ShutdownWhen timing)
    {
        // The update check comes before Cancel, so an update in flight gives BlockedByUpdate
        // whatever the choice. Both manager flags are then false.
        if (isUpdateInProgress)
            return new ShutdownPlan(ShutdownGate.BlockedByUpdate, false, false);
        if (choice == ShutdownChoice.Cancel)
            return new ShutdownPlan(ShutdownGate.Cancelled, false, false);

        // The gate waits on the manager only when work is running and the timing is
        // AfterWorkFinishes. With no work running, AfterWorkFinishes arms at once.
        var managerStop = isAnyWorkRunning && timing == ShutdownWhen.AfterWorkFinishes;
        // Each flag is tied to a single choice value, so the two are never both true. Other
        // choices leave both false.
        return new ShutdownPlan(
            Gate: managerStop ? ShutdownGate.ArmedAwaitingManagerStop : ShutdownGate.Armed,
            KeepManagerAlive: choice == ShutdownChoice.KeepManager,
            ForceStopManager: choice == ShutdownChoice.CloseEverything);
    }

    /// <summary>
    /// Headless keep-alive resolution: a captured plan decides; without one, keep alive
    /// only when the feature is active and this is not a restart for an update.
    /// </summary>
    public static bool ResolveKeepAlive(
        ShutdownPlan? plan, bool featureActive, bool isRestartingForUpdate)
    {
        // A captured plan always decides, even a blocked or cancelled one, whose KeepManagerAlive
        // is false.
        if (plan is { } p) return p.KeepManagerAlive;
        return featureActive && !isRestartingForUpdate;
    }

    /// <summary>
    /// Stop EVERYTHING and withdraw the headless task, so the next engine start doesn't
    /// immediately re-launch it.
    /// Unregisters with a bounded wait, then runs the force-stop whether or not the
    /// unregister succeeded.
    /// Separated out so the unregister→stop contract is unit-testable without spinning up
    /// the whole engine.
    /// </summary>
    public static void StopEverythingAndUnregister(
        Func<CancellationToken, Task<bool>> unregisterAsync,
        Action forceStop,
        TimeSpan unregisterTimeout)
    {
        try
        {
            // The token cancels after the timeout. The wait is bounded only if unregisterAsync
            // observes the token.
            using var cts = new CancellationTokenSource(unregisterTimeout);
            unregisterAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS_TASK", "Close-everything unregister failed: " + ex.Message);
        }
        // This call is outside the try, so it runs after success, a false result or an exception,
        // and its own exceptions reach the caller.
        forceStop();
    }

    // --- Graceful bounded stop for an UPDATE restart (not a user "close everything") ---

    /// <summary>
    /// Stop the host for an update restart without waiting forever.
    ///
    /// 1. Poll an idleness fact for a bounded budget.
    /// 2. Run the shell's graceful stop.
    /// 3. Whether or not the calls succeeded, run the force-stop.
    ///
    /// Each step is isolated (its own try/catch + log) so one failure can't skip the rest.
    /// </summary>
    /// <param name="isHostIdleAsync">
    /// Idleness fact; <b>true</b> ends the wait early. A failing probe also ends the wait.
    /// </param>
    /// <param name="gracefulStopAsync">The shell's graceful shutdown; the caller
    /// relaunches after this method returns.</param>
    /// <param name="forceStop">Kill the engine process; the caller relaunches after this
    /// method returns.</param>
    /// <param name="idleWaitBudget">How long to wait for the host to become idle before
    /// the graceful stop.</param>
    /// <param name="idlePollInterval">Interval between idleness polls.</param>
    public static void GracefulThenForceStopForUpdate(
        Func<Task<bool>> isHostIdleAsync,
        Func<Task> gracefulStopAsync,
        Action forceStop,
        TimeSpan idleWaitBudget,
        TimeSpan idlePollInterval)
    {
        try
        {
            if (isHostIdleAsync != null)
            {
                var sw = Stopwatch.StartNew();
                // The budget is checked before each probe, so a slow probe plus one sleep can
                // overrun it. A zero budget skips probing entirely.
                while (sw.Elapsed < idleWaitBudget)
                {
                    bool idle;
                    // A throwing probe ends the wait and moves on to the graceful stop, not the
                    // log below.
                    try { idle = isHostIdleAsync().GetAwaiter().GetResult(); }
                    catch { break; }
                    if (idle) break;
                    // The calling thread blocks for the whole wait.
                    Thread.Sleep(idlePollInterval);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS", "Update-restart graceful idle-wait failed: " + ex.Message);
        }

        // A null gracefulStopAsync skips this step.
        try { gracefulStopAsync?.Invoke().GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS", "Update-restart graceful stop failed: " + ex.Message);
        }

        // The force-stop runs even after a successful graceful stop. Its exceptions are not caught
        // here.
        forceStop();
    }
}
