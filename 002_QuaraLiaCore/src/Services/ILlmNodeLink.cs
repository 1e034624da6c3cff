using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The mesh egress of <see cref="OpenAiCompatibleService"/> to an LLM endpoint that only another
/// machine of the profile can reach (its <c>llm.models</c> / <c>llm.chat</c> methods).
/// </summary>
public interface ILlmNodeLink
{
    bool IsMachineOnline(string machineId);

    Task<(List<OpenAiModelInfo> Models, string? Error)> ListModelsAsync(
        string machineId, string nodeLocalEndpoint, string? apiKey, CancellationToken ct);

    IAsyncEnumerable<OpenAiStreamEvent> ChatAsync(
        string machineId, string nodeLocalEndpoint, string model,
        List<OpenAiChatMessage> messages, List<OpenAiToolDefinition>? tools,
        float temperature, int maxTokens, CancellationToken ct);
}
