using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable {
    /// <summary>
    /// Remove a provider on the application dispatcher together with the Cognits
    /// that referenced it, and report which Cognits and roles were affected.
    /// </summary>
    private async Task<object?> DeleteProviderOnUiAsync(JsonElement p) {
        // Every call needs a provider registry. If none is configured the call fails, even when
        // the id is unknown.
        var registry = _providerRegistry ?? throw new InvalidOperationException("OpenAiProviderRegistry not configured");
        var id = GetString(p, "id");
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id is required");
        // An unknown id reports deleted = false and changes nothing, so repeating the call is
        // harmless.
        if (registry.GetById(id) is null) return new { deleted = false };

        // The Cognit ids are collected before RemoveByProvider drops them. Otherwise the response
        // could not list them. With no Cognit registry the list is empty.
        var removedCognitIds = _cognitRegistry?.GetAll()
            .Where(c => c.ProviderId == id)
            .Select(c => c.Id)
            .ToList() ?? [];

        // Capture the Cognit role assignments that referenced this provider
        // BEFORE the registry is mutated, so the caller knows which roles
        // were cleared.
        var clearedRoles = removedCognitIds.SelectMany(cid => _cognitRegistry!.GetRolesForCognit(cid)).Distinct().ToList();

        // Both removals run in one dispatcher callback, after the ids and roles have been
        // captured.
        await MutateOnUiAsync(() => {
            registry.Remove(id);
            _cognitRegistry?.RemoveByProvider(id);
        });
        return new { deleted = true, removedCognitIds, clearedRoles };
    }

    /// <summary>
    /// Return the projected thinking events of one chat: the live session's
    /// events when available, otherwise those stored in the chat history.
    /// </summary>
    private async Task<object?> GetThinkingEventsAsync(JsonElement p) {
        var chatId = GetString(p, "chatId") ?? throw new ArgumentException("chatId is required for thinking.getEvents");

        // With a dispatcher, only the live session is read. A missing session yields an empty
        // list, and chat history is not consulted.
        if (_uiDispatcher is { IsAvailable: true } dispatcher) {
            var events = await dispatcher.InvokeAsync(() =>
                (_contextWriteSessionRunner?.Invoke(chatId, s => s.SnapshotThinkingEvents()) as IReadOnlyList<ThinkingEvent> ?? [])
                    .Select(ProjectThinkingEvent)
                    .ToArray());
            return new { events, count = events.Length };
        }

        if (_contextWriteSessionRunner is not { } runner)
            throw new InvalidOperationException("Application dispatcher not available");
        // The chatId format is checked only on this path, where the id may also be used to load
        // stored history.
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException($"Invalid chatId format: '{chatId}'");

        // A live session snapshot takes precedence. History is used only when the runner returns
        // no event list. Messages with null or empty event lists are skipped.
        IEnumerable<ThinkingEvent> source = runner(chatId, s => s.SnapshotThinkingEvents()) as IReadOnlyList<ThinkingEvent>
            ?? _chatHistory?.Load(chatId)?.Messages
                .Where(m => m.ThinkingEvents is { Count: > 0 })
                .SelectMany(m => m.ThinkingEvents!)
            ?? Enumerable.Empty<ThinkingEvent>();

        var projected = source.Select(ProjectThinkingEvent).ToArray();
        return new { events = projected, count = projected.Length };
    }
}
