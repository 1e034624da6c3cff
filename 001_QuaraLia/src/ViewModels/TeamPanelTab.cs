namespace QuaraLia.ViewModels;

/// <summary>The tabs of the shared team panel.</summary>
public enum TeamPanelTab
{
    Orchestrator,
    Archive,
    Notepad,
    Explorer
}
