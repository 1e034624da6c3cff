namespace QuaraLia.ViewModels;

/// <summary>How a machine turn group stands (MachineTurnGrouping.ClassifyStatus).</summary>
public enum MachineTurnStatus
{
    InProgress,
    NeedsAttention,
    Handled,
    Unanswered
}
