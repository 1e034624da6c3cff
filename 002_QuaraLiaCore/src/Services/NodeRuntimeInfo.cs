namespace QuaraLia.Core.Services;

/// <summary>The Node.js runtime as a node's dependency probe found it.</summary>
public sealed record NodeRuntimeInfo(bool Present, string? Version);
