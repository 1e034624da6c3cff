namespace QuaraLia.Core.Services;

/// <summary>The chat a system message is routed to, and why it was chosen.</summary>
public sealed record TargetResolution(string ChatId, string Reason);
