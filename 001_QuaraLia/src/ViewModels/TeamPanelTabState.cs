namespace QuaraLia.ViewModels;

/// <summary>Rules for the team panel's tab: restoring it from settings and which tab shows.</summary>
public static class TeamPanelTabState
{
    /// <summary>The tab stored as its enum name; an unknown or empty name gives Orchestrator.</summary>
    public static TeamPanelTab Restore(string? stored)
        => Enum.TryParse<TeamPanelTab>(stored, ignoreCase: false, out var tab) && Enum.IsDefined(tab)
            ? tab
            : TeamPanelTab.Orchestrator;

    /// <summary>
    /// The tab actually shown: the chosen one, except that a hidden Orchestrator tab falls back to
    /// the Archive tab.
    /// </summary>
    public static TeamPanelTab Resolve(TeamPanelTab chosen, bool showOrchestrator)
        => chosen == TeamPanelTab.Orchestrator && !showOrchestrator ? TeamPanelTab.Archive : chosen;

    /// <summary>The Orchestrator tab's header, with the pending count when there is one.</summary>
    public static string OrchestratorTitle(int pendingCount)
        => pendingCount > 0 ? $"Orchestrator ({pendingCount})" : "Orchestrator";
}
