namespace QuaraLia.Core.Services;

/// <summary>The on-disk wrapper of a tab's <see cref="SubChatPanelState"/>, with its schema version.</summary>
public sealed class SubChatPanelStateFile
{
    public int SchemaVersion { get; set; }
    public SubChatPanelState? State { get; set; }
}
