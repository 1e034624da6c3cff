namespace QuaraLia.Core.Services;

/// <summary>
/// Logical API-provider tags for the profile layer's provider ladder. Promoted out of
/// Admin's <c>ModelLadder.LlmProvider</c>.
/// Carries all three tags the previous host type did; only <see cref="Claude"/> wires an
/// adapter today.
/// </summary>
public enum LlmProvider
{
    /// <summary>
    /// Ollama and OpenAi are tags only; selecting one does not wire an adapter.
    /// </summary>
    Claude,
    Ollama,
    OpenAi,
}
