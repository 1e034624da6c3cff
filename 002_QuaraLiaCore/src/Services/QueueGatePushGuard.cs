using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraLia.Core.Services;

/// <summary>
/// Unattended commit/push safety (RC-QC). The auto-commit stages everything dirty and pushes
/// unconditionally, and the candidate-root resolver can be wider than the user meant. For a queue
/// gate that is a session-killer rather than a convenience — it runs with no user present, so it
/// must never silently push a shared remote from an unmapped repository.
///
/// This guard sits between the runner and that auto-commit. It never commits, never pushes and
/// never alters the push primitive; it only decides whether an unattended push is safe to run, and
/// parks the gate for Retry (after a manual commit) or Release (skip the commit) when it is not.
/// A parked gate leaves everything uncommitted exactly as found. Like the rest of the Manager
/// layer this references no UI toolkit.
/// </summary>
public static class QueueGatePushGuard
{
    /// <summary>
    /// The shared remediation sentence every refusal message ends with — an unattended run has no
    /// human to sort out a mis-scoped sweep, so the operator's way back is always "commit it by
    /// hand and press Retry", or "throw the commit away by pressing Release".
    /// </summary>
    private const string Remediation =
        "Commit the intended changes manually and press Retry, or press Release to skip the commit and let the queue continue.";

    /// <summary>
    /// Judges, in order, whether the unattended push may proceed:
    /// <list type="number">
    /// <item><description>An UNMEASURABLE repository (its dirty-file read produced no
    /// answer) is never pushed — own message, unknown count.</description></item>
    /// <item><description>Pending changes spanning more than one repository are never pushed
    /// unattended.</description></item>
    /// <item><description>More pending files than <paramref name="maxDirtyFiles"/> are never pushed —
    /// only strictly more than the cap refuses, so exactly the cap still runs. A cap of zero or
    /// less disables this check.</description></item>
    /// </list>
    /// A test with exactly one repository at <paramref name="maxDirtyFiles"/> files therefore
    /// returns proceed, while the same test at cap + 1 returns refuse.
    /// </summary>
    public static (bool Refuse, string Message) Evaluate(
        IReadOnlyList<(string Repository, IReadOnlyList<string>? DirtyPaths)> measured,
        int maxDirtyFiles)
    {
        // A negative cap is clamped to zero, which turns off the file-count rule in step 3.
        int max = Math.Max(0, maxDirtyFiles);

        // 1. An unmeasurable repository is a refusal of its own, checked before the count or span
        //    rules: with git having refused to answer there is no count to compare against anything.
        foreach (var (repository, paths) in measured)
        {
            // The first unmeasurable repository decides the outcome. Only it is named, even if
            // later ones are unmeasurable too.
            if (paths == null)
                return (true,
                    $"Queue gate push parked: repository '{repository}' could not be measured (git did not answer), " +
                    $"so the size of the pending change set is unknown. Nothing was committed or pushed. {Remediation}");
        }

        // 2. Spanning more than one repository — checked on the measured list, before the count:
        //    this is the "did the resolver take too much" signal and must fire even when the
        //    resolver did name a specific repository.
        if (measured.Count > 1)
        {
            // For repositories A and B this gives "'A', 'B'", which the message reports as
            // spanning 2 repositories.
            var spanned = string.Join(", ", measured.Select(m => $"'{m.Repository}'"));
            return (true,
                $"Queue gate push parked: the sweep spans {measured.Count} repositories ({spanned}); " +
                $"an unattended commit across multiple repositories is refused. {Remediation}");
        }

        // 3. Too many pending files in total. Summed over the measured repositories, which after
        //    step 2 is at most one — but counted honestly rather than short-circuited, so the
        //    message reports the real figure.
        if (max > 0)
        {
            // After step 2 at most one entry remains. An empty list sums to 0 and proceeds.
            int total = measured.Sum(m => m.DirtyPaths!.Count); // no null — step 1 cleared that
            // With a cap of 20, 20 files proceed and 21 refuse.
            if (total > max)
                return (true,
                    $"Queue gate push parked: {total} pending file(s) exceed the unattended-push " +
                    $"limit of {max}. {Remediation}");
        }

        // On proceed the message is empty, so callers must test Refuse rather than the message
        // text.
        return (false, "");
    }
}
