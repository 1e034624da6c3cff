/*
 * Fires a schedule entry into a sub-chat, a new chat or a given chat id; every fire method takes
 * the entry, an expected generation and an optional prompt override.
 */
using QuaraLia.Core.Models;
namespace QuaraLia.Core.Abstractions;

public interface IScheduleFireHandler
{
    Task FireSubChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null);
    Task FireNewChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null);
    Task FireChatIdAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null);
    /// <summary>Returns (parentChatId, workingDirectory) for the given creating chat.</summary>
    Task<(string? ParentChatId, string? Cwd)> ResolveSessionContextAsync(string? createdByChatId);
}
