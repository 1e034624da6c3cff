namespace QuaraLia.Core.Models;

/// <summary>
/// Token-usage report from OpenAI-compatible streams.
/// </summary>
public sealed record OpenAiStreamUsage(OpenAiUsage Usage) : OpenAiStreamEvent;
