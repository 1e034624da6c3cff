namespace QuaraLia.ViewModels;

/// <summary>How the team panel is laid out.</summary>
public enum TeamPanelState
{
    Hidden,
    Docked,
    Floating
}
