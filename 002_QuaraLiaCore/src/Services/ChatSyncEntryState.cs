namespace QuaraLia.Core.Services;

/// <summary>One chat's state at its last sync.</summary>
public sealed class ChatSyncEntryState
{
    public long LastSyncedVersion { get; set; }
    public string? LastSyncedContentHash { get; set; }
    /// <summary>The machine the chat was created on.</summary>
    public string? OwnerMachine { get; set; }
    /// <summary>The machine that wrote the synced version.</summary>
    public string? LastWriterMachine { get; set; }
    /// <summary>The chat file's stamp when it was synced; lets an unchanged chat skip the load.</summary>
    public string? SyncBodyStamp { get; set; }
}
