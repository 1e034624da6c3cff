/*
 * Hands a brief to a sub-chat with role, write permission and optional provider settings, and
 * returns a string.
 */
namespace QuaraLia.Core.Abstractions;

public interface ISubChatDelegateHandler
{
    Task<string> DelegateAsync(string brief, bool allowWriteTools, string role,
        string? parentChatId, string? provider, string? model, string? trustProfile, string? title);
}
