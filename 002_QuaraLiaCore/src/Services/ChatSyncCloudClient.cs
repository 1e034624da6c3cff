/*
 * Data shapes for moving chats to and from a sync service: a push request with a chat's JSON
 * content and hash, the version and timestamp a push returns, a pulled chat, and a list entry
 * without content. Non-nullable strings start empty, so an unset field reads as empty, not null.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Services
{
    public sealed class ChatSyncPushRequest
    {
        public string ChatId { get; set; } = string.Empty;
        public string OwnerMachine { get; set; } = string.Empty;
        public string LastWriterMachine { get; set; } = string.Empty;
        public string ContentJson { get; set; } = string.Empty;
        public string ContentHash { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string? ProjectName { get; set; }
        public bool AwaitingUser { get; set; }
        public DateTime ClientUpdatedAt { get; set; }
    }

    public sealed class ChatSyncPushResponse
    {
        /// <summary>
        /// Version number the push was stored under; the same field appears on pulled chats and
        /// list entries.
        /// </summary>
        public long Version { get; set; }
        public DateTime ServerTimestamp { get; set; }
    }

    public sealed class ChatSyncPullResponse
    {
        public string ChatId { get; set; } = string.Empty;
        public string ContentJson { get; set; } = string.Empty;
        public long Version { get; set; }
        public string OwnerMachine { get; set; } = string.Empty;
        public string LastWriterMachine { get; set; } = string.Empty;
        public string ContentHash { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; }
        public string? Title { get; set; }
    }

    /// <summary>
    /// Carries version, hash and owner but no ContentJson, so an entry describes a chat without its
    /// body.
    /// </summary>
    public sealed class ChatSyncListItem
    {
        public string ChatId { get; set; } = string.Empty;
        public long Version { get; set; }
        public string OwnerMachine { get; set; } = string.Empty;
        public string ContentHash { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; }
        public string? Title { get; set; }
    }
}
