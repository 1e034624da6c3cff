/*
 * Records for a chat's local hash and update time, and the sync action chosen for it.
 */
using System.Security.Cryptography;

namespace QuaraLia.Core.Services
{
    public sealed record LocalChatInfo(string ChatId, string LocalHash, DateTime UpdatedAt);

    public sealed record ChatSyncDecision(string ChatId, ChatSyncAction Action, string? OwnerMachine = null, bool ConflictNotice = false);
}
