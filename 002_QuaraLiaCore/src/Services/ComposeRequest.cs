namespace QuaraLia.Core.Services;

// Chat send preamble parameter bundle; ComposeAsync receives this as its single argument.
public sealed record ComposeRequest
{
    public string? ChatId { get; init; }
    public string? WorkingDirectory { get; init; }
    public bool IsExecutor { get; init; }
    public string? ExecutorProjectRoot { get; init; }
    /// <summary>
    /// Only entries whose path ends in .pdf are used, for the PDF preview.
    /// </summary>
    public IReadOnlyList<PreambleAttachment>? Attachments { get; init; }
}
