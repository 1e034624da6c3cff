namespace QuaraLia.Core.Models;

/// <summary>How the usage bar refreshes (see AppSettings.UsageRefreshMode).</summary>
public enum UsageRefreshMode
{
    InactivityTimer,
    Fixed,
    EventHook,
}
