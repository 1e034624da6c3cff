namespace QuaraLia.Core.Services;

/// <summary>The sub-chat panel's saved layout for one tab.</summary>
public sealed class SubChatPanelState
{
    public bool Collapsed { get; set; }
    public double Height { get; set; }
}
