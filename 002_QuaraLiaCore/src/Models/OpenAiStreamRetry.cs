namespace QuaraLia.Core.Models;

/// <summary>Transient-error retry info.</summary>
public sealed record OpenAiStreamRetry(int Attempt, int MaxAttempts, TimeSpan Delay, string Reason) : OpenAiStreamEvent;
