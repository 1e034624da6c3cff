using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// Dismisses the notice for a chat's Incomplete cold-catch-up spans: takes <c>{"chatId":"…"}</c>
/// and drops those spans from the chat's row in the cold-catch-up store under
/// <paramref name="coldCatchUpDir"/>. Read-error and pre-fix spans stay.
/// </summary>
public static class SecretaryDismissBurnedSpanCommand
{
    public sealed record DismissResult(string? ChatId, int Dismissed, string? Error);

    public static DismissResult Run(string coldCatchUpDir, string? paramsJson)
    {
        string? chatId = null;
        try
        {
            using var doc = JsonDocument.Parse(paramsJson ?? "");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("chatId", out var id) && id.ValueKind == JsonValueKind.String)
                chatId = id.GetString()?.Trim();
        }
        catch (JsonException) { }
        if (string.IsNullOrWhiteSpace(chatId))
            return new DismissResult(null, 0, "secretary.dismiss requires a \"chatId\".");
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            return new DismissResult(chatId, 0, $"secretary.dismiss rejected an invalid chatId '{chatId}'.");

        var store = new SecretaryColdCatchUpStore(coldCatchUpDir);
        if (store.TryGet(chatId) is null)
            return new DismissResult(chatId, 0, $"No cold catch-up row for '{chatId}'.");
        int dismissed = 0;
        if (!store.Mutate(chatId, e => dismissed = e.SkippedSpans.RemoveAll(s => s.Reason == SecretaryColdSpanReason.Incomplete)))
            return new DismissResult(chatId, 0, "The cold catch-up store could not be written.");
        return new DismissResult(chatId, dismissed, null);
    }
}
