namespace QuaraLia.Core.Models;

/// <summary>
/// Error reported by an OpenAI-compatible stream.
/// </summary>
public sealed record OpenAiStreamError(string Message) : OpenAiStreamEvent
{
    /// <summary>
    /// Init-only, so it is set at creation; false unless given.
    /// </summary>
    public bool EmptyTurn { get; init; }
}
