namespace QuaraLia.Core.Models;

/// <summary>Which secretary cap a pass ran into; None when none.</summary>
public enum SecretaryCapBreachKind
{
    None,
    PerPassCeiling,
    GlobalOpenCap,
    InputBudget,
    ColdCatchUpDeferred,
}
