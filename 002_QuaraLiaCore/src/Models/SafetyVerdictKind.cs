namespace QuaraLia.Core.Models;

/// <summary>The verdict on a SafetyAction.</summary>
public enum SafetyVerdictKind
{
    Safe,
    Unsafe,
    Unknown,
    Held,
    WouldBlock,
}
