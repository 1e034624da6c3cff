namespace QuaraLia.Core.Models;

/// <summary>
/// Classifies each <see cref="ActivityKind"/> for queue-governor purposes: does surfacing it
/// imply an Anthropic/Claude reasoning turn?
/// Every member is classified explicitly below — no heuristic catch-all.
/// </summary>
public static class ActivitySpendClassification
{
    /// <summary>
    /// True when surfacing this kind implies an Anthropic/Claude reasoning turn.
    /// Switch is exhaustive with NO wildcard/default, so adding an <see cref="ActivityKind"/>
    /// member triggers CS8509 naming the member rather than silently defaulting either way.
    ///
    /// Cognit is classified NOT-spending *statically* —
    /// <see cref="SpendsAnthropicTokens(ActivityItem)"/> refines this per-item using
    /// <see cref="ActivityItem.FellBackToClaude"/>.
    /// </summary>
    public static bool SpendsAnthropicTokens(ActivityKind kind) => kind switch
    {
        ActivityKind.Chat => true,
        ActivityKind.SubChat => true,
        ActivityKind.TeamPhase => true,
        ActivityKind.ProjectReview => true,
        ActivityKind.PendingQuestion => false,
        ActivityKind.Background => false,
        ActivityKind.Planning => true,
        ActivityKind.Compaction => true,
        ActivityKind.CommitMessage => true,
        ActivityKind.Cognit => false,                           // STATICALLY not-spending — refined per-item by FellBackToClaude
    };

    /// <summary>
    /// Per-item form: a <see cref="ActivityKind.Cognit"/> item counts as spending when it
    /// fell back to Claude (<see cref="ActivityItem.FellBackToClaude"/>).
    /// Every other kind is classified statically by <see cref="SpendsAnthropicTokens(ActivityKind)"/>.
    /// </summary>
    public static bool SpendsAnthropicTokens(ActivityItem item) =>
        SpendsAnthropicTokens(item.Kind) || (item.Kind == ActivityKind.Cognit && item.FellBackToClaude);

    /// <summary>
    /// 0 until the first fallback logs, then 1 for the rest of the process, across all threads.
    /// </summary>
    private static int _unclassifiedKindLogged; // Interlocked.Exchange guard — log once per process.

    /// <summary>
    /// Sum <see cref="SpendsAnthropicTokens(ActivityItem)"/> across already-materialized
    /// <see cref="ActivityItem"/> rows (pure — no I/O).
    /// If an <see cref="ActivityKind"/> member is not classified by the switch, this falls back
    /// to counting EVERY item while logging exactly once per process — counting every item is
    /// the safe direction for the governor (over-gating, never under-gating).
    /// </summary>
    public static int CountTokenSpending(IEnumerable<ActivityItem> items)
    {
        // Enumerate once so the fallback can still return list.Count without enumerating a lazy
        // sequence a second time.
        IReadOnlyList<ActivityItem> list = items as IReadOnlyList<ActivityItem> ?? items.ToList();
        // A kind value outside the listed members, such as a cast int, makes the wildcard-free
        // switch throw SwitchExpressionException.
        try
        {
            // A partial count is dropped on exception, so items counted before the throw don't
            // carry into the fallback.
            int count = 0;
            foreach (ActivityItem item in list)
                if (SpendsAnthropicTokens(item)) count++;
            return count;
        }
        catch (System.Runtime.CompilerServices.SwitchExpressionException ex)
        {
            // Exchange returns the previous value, so only the first caller to flip 0 to 1 logs;
            // later fallbacks return silently.
            if (System.Threading.Interlocked.Exchange(ref _unclassifiedKindLogged, 1) == 0)
                CoreDiagnostics.Log("LIMIT_GOVERNOR",
                    "ActivityKind not classified by SpendsAnthropicTokens — counting every activity item as " +
                    $"token-spending (conservative). Add the member to the switch: {ex}");
            // For example, 5 items with 2 spending returns 5, not 2, so the governor over-gates.
            return list.Count;
        }
    }
}
