namespace QuaraLia.Core.Models;

/// <summary>What an import produced: the new chat id, the messages it holds and the project it landed in.</summary>
public sealed record ChatImportResult(string NewId, int MessageCount, string? ProjectPath);
