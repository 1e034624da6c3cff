namespace QuaraLia.Core.Services;

/// <summary>A chat deleted here, kept so the next sync does not pull it back.</summary>
public sealed class ChatDeletionTombstone
{
    /// <summary>The cloud version the chat had when deleted; a newer cloud copy is pulled back.</summary>
    public long DeletedAtVersion { get; set; }
    public DateTime DeletedAtUtc { get; set; }
    public string? OwnerMachine { get; set; }
}
