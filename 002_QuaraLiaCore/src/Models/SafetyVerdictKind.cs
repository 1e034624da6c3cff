namespace QuaraLia.Core.Models;

/// <summary>The verdict on a SafetyAction; Unknown when a machine it depends on cannot be reached.</summary>
public enum SafetyVerdictKind
{
    Safe,
    Unsafe,
    Unknown,
}
