/*
 * Wraps a queue gate for display, exposing its fields plus derived state flags, drag and retry
 * permissions, an icon and labels. Every derived property reads Gate on each access and raises no
 * notifications of its own, so a change to the gate is not seen by bindings unless the view model
 * is rebuilt or refreshed. Only IsFirstQueueItem notifies when it changes.
 */
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

// Queue gate item viewmodel.
public class QueueGateVM : ViewModelBase
{
    internal QueueGate Gate { get; }

    public QueueGateVM(QueueGate gate) => Gate = gate;

    public string Id => Gate.Id;
    public QueueGateKind Kind => Gate.Kind;
    public QueueGateStatus Status => Gate.Status;
    public int? QueueOrder => Gate.QueueOrder;
    public string Note => Gate.Note;
    public string? LastError => Gate.LastError;

    public bool IsPending => Gate.Status == QueueGateStatus.Pending;
    public bool IsActive => Gate.Status == QueueGateStatus.Active;
    public bool IsReleased => Gate.Status == QueueGateStatus.Released;
    public bool IsFailed => Gate.Status == QueueGateStatus.Failed;

    public bool IsManual => Gate.Kind == QueueGateKind.Manual;
    public bool IsDeploy => Gate.Kind == QueueGateKind.Deploy;
    public bool IsCommitPush => Gate.Kind == QueueGateKind.CommitPush;

    /// <summary>
    /// Only the Active gate, which is holding the queue, cannot be dragged.
    /// </summary>
    public bool CanDrag => Gate.Status != QueueGateStatus.Active;
    /// <summary>
    /// A failed Manual gate gives false; only Deploy and CommitPush gates can be retried.
    /// </summary>
    public bool CanRetry => IsFailed && (IsDeploy || IsCommitPush);
    public bool HasLastError => !string.IsNullOrEmpty(Gate.LastError);
    public bool HasNote => !string.IsNullOrEmpty(Gate.Note);

    public bool ReleaseAfterPush => Gate.ReleaseAfterPush;
    /// <summary>
    /// Editable only while a Deploy gate is still Pending.
    /// </summary>
    public bool CanEditReleaseAfterPush => IsDeploy && IsPending;

    /// <summary>
    /// Unknown kinds fall back to the pause icon.
    /// </summary>
    public string Icon => Kind switch
    {
        QueueGateKind.Manual => "⏸",
        QueueGateKind.Deploy => "🚀",
        QueueGateKind.CommitPush => "⬆",
        _ => "⏸"
    };

    public string KindLabel => Kind switch
    {
        QueueGateKind.Manual => "Manual pause",
        QueueGateKind.Deploy => "Deploy gate",
        QueueGateKind.CommitPush => "Commit & Push gate",
        _ => Kind.ToString()
    };

    public string StatusText => Status switch
    {
        QueueGateStatus.Pending => "Pending",
        QueueGateStatus.Active => "Active — holding queue",
        QueueGateStatus.Released => "Released",
        QueueGateStatus.Failed => "Failed",
        _ => Status.ToString()
    };

    /// <summary>
    /// Set by the owner from the gate's position in the queue, not derived from Gate.
    /// </summary>
    private bool _isFirstQueueItem;
    /// <summary>Gate Release is enabled only for the first queue item.</summary>
    public bool IsFirstQueueItem
    {
        get => _isFirstQueueItem;
        set => SetProperty(ref _isFirstQueueItem, value);
    }
}
