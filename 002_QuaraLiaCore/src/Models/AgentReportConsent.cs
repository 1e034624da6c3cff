namespace QuaraLia.Core.Models;

/// <summary>
/// Ask is the zero value, so unset consent means asking.
/// </summary>
public enum AgentReportConsent
{
    Ask,
    Always,
    Never
}
