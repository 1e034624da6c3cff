/*
 * Describes a saved SSH connection: host, port, user and auth method, with references to a key or
 * password secret, server-side ids for sync, owner and sharing details, favorite folders and SFTP
 * favorites. Whether it is shared is derived from the list of user ids rather than stored as its
 * own flag.
 */
namespace QuaraLia.Core.Models;

public class SshConnection
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Defaults to 22, the standard SSH port.
    /// </summary>
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public SshAuthMethod AuthMethod { get; set; }

    public string? SshKeyId { get; set; }
    public string? PasswordSecretName { get; set; }

    public DateTime? LastConnectedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public int? ServerSshConnectionId { get; set; }
    public int? ServerSshKeyId { get; set; }

    public string? OwnerUserId { get; set; }
    public string? OwnerEmail { get; set; }
    public bool IsReceivedShare { get; set; }

    /// <summary>
    /// True only when SharedWithUserIds holds at least one id; a null list counts as zero, so this
    /// reads false instead of throwing.
    /// </summary>
    public bool IsShared => (SharedWithUserIds?.Count ?? 0) > 0;
    public string? SyncWarning { get; set; }
    public bool NeedsCredentialSetup { get; set; }

    public List<SshFavoriteFolder> FavoriteFolders { get; set; } = [];

    public List<SftpFavorite> SftpFavorites { get; set; } = [];

    public List<string> SharedWithUserIds { get; set; } = [];

    public string? KnownHostFingerprint { get; set; }
}

public class SshFavoriteFolder
{
    public string Path { get; set; } = "";
    public string? Label { get; set; }
    public int SortOrder { get; set; }
}
