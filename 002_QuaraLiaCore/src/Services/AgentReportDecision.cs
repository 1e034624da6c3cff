namespace QuaraLia.Core.Services;

/// <summary>The consent policy's answer to an agent's request to file a report.</summary>
public enum AgentReportDecision { Allow, NeedsConfirmation, RefusedByPolicy, CapExceeded }
