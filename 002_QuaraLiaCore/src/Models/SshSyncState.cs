/*
 * Keeps SSH sync bookkeeping: a versioned dictionary of entries, each linking an item to a server
 * key or connection id with its sync times.
 */
namespace QuaraLia.Core.Models;

public class SshSyncState
{
    public int Version { get; set; } = 1;
    public Dictionary<string, SshSyncEntry> Entries { get; set; } = [];
}

public class SshSyncEntry
{
    public int? ServerKeyId { get; set; }
    public int? ServerConnectionId { get; set; }
    public DateTime LastSyncedAt { get; set; }
    public DateTime LastServerUpdatedAt { get; set; }
    public SshSyncEntryType Type { get; set; }
}
