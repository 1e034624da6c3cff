namespace QuaraLia.Models;

/// <summary>What closing the app would do to a background activity, from harmless to blocking (ordered: higher is worse).</summary>
public enum SafetyLevel
{
    SafeToClose,
    Warning,
    LossOnClose,
    BlocksClose
}
