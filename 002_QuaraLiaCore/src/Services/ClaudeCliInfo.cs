namespace QuaraLia.Core.Services;

/// <summary>The Claude CLI as a node's dependency probe found it.</summary>
public sealed record ClaudeCliInfo(bool Present, string? Version, string? InstallMethod, string? AuthReason);
