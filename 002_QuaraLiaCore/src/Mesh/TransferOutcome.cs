namespace QuaraLia.Core.Mesh;

/// <summary>
/// Cloned is the zero value, so an unset outcome reads as a successful clone.
/// </summary>
public enum TransferOutcome
{
    Cloned,
    Synced,
    TargetNotEmpty,
    Refused,
    AuthOrHostKeyFailure,
    RemoteNotFound,
    BudgetExceeded,
    Failed
}
