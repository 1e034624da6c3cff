using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure async gate execution for the queue's Manager (SELLEVEX23) — composes
/// <see cref="IQueueGateCommitPush"/> with <see cref="BacklogService"/>. No WPF, no UI toolkit.
/// </summary>
public static class QueueGateRunner
{
    /// <summary>
    /// Performs the gate's action (async, with await at the top level — never .Result/.Wait).
    ///
    /// <para><b>Manual</b> — a no-op here. A Manual gate waits for the human (text/button) path
    /// that releases it. Nothing to execute off the UI thread.</para>
    ///
    /// <para><b>CommitPush</b> — invokes <see cref="IQueueGateCommitPush"/>.
    /// <c>projectPath</c> = gate.ProjectPath, title = gate.Note. Success → release;
    /// failure → fail with LastError.</para>
    ///
    /// <para><b>Deploy</b> — commits &amp; pushes the same way as CommitPush (reusing
    /// <see cref="IQueueGateCommitPush"/>). On success it launches a deploy chat
    /// <em>seeded with context</em> (<see cref="QueueGateDeployPrompt"/>) — if
    /// <paramref name="deployChatLauncher"/> is supplied — then releases the gate only when
    /// <c>ReleaseAfterPush</c> is set (otherwise leaves it Held). Failure → fail with
    /// LastError, no deploy is launched.</para>
    /// </summary>
    public static async Task RunGateAsync(
        QueueGate gate,
        BacklogService backlog,
        IQueueGateCommitPush commitPush,
        CancellationToken ct,
        Func<string, string, Task>? deployChatLauncher = null,
        IReadOnlyList<TeamNote>? notes = null,
        IReadOnlyList<TeamFeedbackReport>? reports = null)
    {
        // Any exception, including cancellation, becomes a Failed gate carrying the exception
        // message. Nothing is rethrown to the caller.
        try
        {
            // A kind not listed here falls through the switch and leaves the gate untouched.
            switch (gate.Kind)
            {
                case QueueGateKind.Manual:
                    // Human gate: wait for the human (text/button path) to release it via the
                    // existing Release/Fail/Retry. Nothing to execute here; simply return.
                    return;

                case QueueGateKind.CommitPush:
                    {
                        var (ok, detail) = await commitPush.RunAsync(gate.ProjectPath, gate.Note, ct);
                        // On success, detail is discarded. Release also clears LastError.
                        if (ok) ReleaseLocked(backlog, gate.Id);
                        else FailLocked(backlog, gate.Id, detail);
                        return;
                    }

                case QueueGateKind.Deploy:
                    {
                        var (ok, detail) = await commitPush.RunAsync(gate.ProjectPath, gate.Note, ct);
                        if (!ok)
                        {
                            FailLocked(backlog, gate.Id, detail);
                            return;
                        }

                        // Success path: push first, then launch the seeded deploy chat (if
                        // wired), then release when configured.
                        backlog.ModifyGate(gate.Id, g => g.LastError = null);

                        // LastError was cleared just above so that a gate left Held does not still
                        // show an error from an earlier failed attempt.
                        if (deployChatLauncher != null)
                        {
                            // The deploy chat seed is built from the slice of work completed
                            // since the previous gate for the project, plus the supplied team
                            // feedback tied to those features.
                            var slice = backlog.GetFeaturesCompletedSinceLastGate(
                                gate.ProjectPath!, gate);
                            var seedPrompt = QueueGateDeployPrompt.Build(
                                gate.ProjectPath!,
                                slice,
                                notes ?? Array.Empty<TeamNote>(),
                                reports ?? Array.Empty<TeamFeedbackReport>());
                            // If building the seed or launching the chat throws, the catch below
                            // marks the gate Failed even though the push already happened, and
                            // ReleaseAfterPush is never applied.
                            await deployChatLauncher(gate.ProjectPath!, seedPrompt);
                        }

                        // Without ReleaseAfterPush the gate keeps its current status, waiting for
                        // a manual Release.
                        if (gate.ReleaseAfterPush)
                        {
                            ReleaseLocked(backlog, gate.Id);
                        }
                        return;
                    }
            }
        }
        catch (Exception ex)
        {
            try
            {
                // This write is wrapped separately so that a failing ModifyGate inside the handler
                // cannot escape. In that case the gate's status stays unchanged.
                FailLocked(backlog, gate.Id, ex.Message);
            }
            catch { /* best effort */ }
        }
    }

    private static void ReleaseLocked(BacklogService backlog, string id)
    {
        backlog.ModifyGate(id, g =>
        {
            g.Status = QueueGateStatus.Released;
            // The release time is stored in UTC.
            g.ReleasedAt = DateTime.UtcNow;
            g.LastError = null;
        });
    }

    private static void FailLocked(BacklogService backlog, string id, string? detail)
    {
        backlog.ModifyGate(id, g =>
        {
            g.Status = QueueGateStatus.Failed;
            // A blank detail becomes a generic message, so a Failed gate always has a non-blank
            // LastError.
            g.LastError = string.IsNullOrWhiteSpace(detail) ? "Commit & push failed." : detail;
        });
    }
}
