namespace QuaraLia.Core.Services;

public sealed record PreambleAttachment(string FilePath, string FileName);
