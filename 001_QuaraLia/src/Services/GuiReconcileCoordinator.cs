/*
 * Runs reconcile-from-canon on every visible target or on the active one, handing the work to a
 * supplied UI-dispatch delegate. A synchronous throw from that dispatcher is logged and becomes a
 * completed task. Each target's failure is logged separately, so later targets still run. The
 * delegates are stored at construction and called again on each request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaraLia.Services
{
    /// <summary>
    /// GUI reconcile coordinator. Runs ReconcileFromCanonAsync on the visible
    /// targets or on the active one, marshalled to the UI; failures are logged.
    /// </summary>
    internal sealed class GuiReconcileCoordinator
    {
        internal const int PeriodicIntervalSeconds = 30;

        private readonly Func<IReadOnlyList<IReconcileTarget>> _enumerateVisible;
        private readonly Func<IReconcileTarget?> _getActive;
        private readonly Func<Func<Task>, Task> _runOnUi;

        internal GuiReconcileCoordinator(
            Func<IReadOnlyList<IReconcileTarget>> enumerateVisible,
            Func<IReconcileTarget?> getActive,
            Func<Func<Task>, Task> runOnUi)
        {
            _enumerateVisible = enumerateVisible;
            _getActive = getActive;
            _runOnUi = runOnUi;
        }

        public Task ReconcileVisibleTabsAsync(string reason) =>
            Marshal(async () =>
            {
                // Targets are reconciled one after another, each awaited before the next.
                foreach (var session in _enumerateVisible())
                    await SafeReconcileAsync(session, reason);
            }, reason);

        public Task ReconcileActiveTabAsync(string reason) =>
            Marshal(async () =>
            {
                var session = _getActive();
                // With no active target, nothing runs and nothing is logged.
                if (session is not null)
                    await SafeReconcileAsync(session, reason);
            }, reason);

        private Task Marshal(Func<Task> body, string reason)
        {
            // A faulted task returned by the dispatcher is not caught here and reaches the caller
            // unchanged.
            try { return _runOnUi(body); }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("GUI_RECONCILE", $"reconcile ({reason}) marshal failed: {ex.Message}");
                return Task.CompletedTask;
            }
        }

        private static async Task SafeReconcileAsync(IReconcileTarget session, string reason)
        {
            // Catching per target keeps one failure from stopping the visible-target loop.
            try { await session.ReconcileFromCanonAsync(); }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("GUI_RECONCILE", $"session reconcile ({reason}) failed: {ex.Message}");
            }
        }
    }
}
