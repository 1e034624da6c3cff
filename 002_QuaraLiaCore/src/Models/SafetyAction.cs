namespace QuaraLia.Core.Models;

/// <summary>An action whose safety is judged against the work still running.</summary>
public enum SafetyAction
{
    ShutDownComputer,
    LeaveNetwork,
    UpdateApp,
    SwitchAnthropicProfile,
}
