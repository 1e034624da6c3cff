namespace QuaraLia.Core.Models;

/// <summary>Why a resource-leak scan stopped before covering the whole tree; None when it finished.</summary>
public enum ScanIncompleteReason
{
    None,
    DepthCap,
    NodeBudget,
    TimeBudget,
}
