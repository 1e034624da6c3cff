namespace QuaraLia.ViewModels;

/// <summary>Task-109: one not-yet-done sibling of an epic feature, for the gate-warning
/// popup. <c>Title</c> is the sibling's display title; <c>PhaseCount</c> its total phase count.
/// Pure data — no ViewModel base needed: the popup only reads these fields, it never raises
/// property changes.</summary>
public sealed class EpicPendingSubTaskVM
{
    public EpicPendingSubTaskVM(string title, int phaseCount)
    {
        Title = title;
        PhaseCount = phaseCount;
    }

    public string Title { get; }
    /// <summary>
    /// PhaseCountText reads this: only exactly 1 gives "phase", so 0 renders as "0 phases" and 3 as
    /// "3 phases".
    /// </summary>
    public int PhaseCount { get; }

    /// <summary>Task-109 CHANGE 3: preformatted "n phases" / "n phase" — the Popup's
    /// DataTemplate can't branch N==1-vs-plural inline.</summary>
    public string PhaseCountText => $"{PhaseCount} {(PhaseCount == 1 ? "phase" : "phases")}";
}
