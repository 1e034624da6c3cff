namespace QuaraLia.Core.Services;

/// <summary>What a node reports of the outside programs chat and the team pipeline need.</summary>
public sealed record NodeDependencyReport(ClaudeCliInfo ClaudeCli, NodeRuntimeInfo Node);
