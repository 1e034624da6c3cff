namespace QuaraLia.Core.Models;

/// <summary>A backlog task whose raw idea overlaps a secretary proposal's debt text, with its overlap score.</summary>
public sealed record StaleTaskCandidate(string TaskId, string RawIdea, double Score);
