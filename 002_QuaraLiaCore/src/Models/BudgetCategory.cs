namespace QuaraLia.Core.Models;

/// <summary>
/// Token budget category for a chat: Orchestrated chats (team/orchestrator-driven) get more
/// unattended headroom than interactive user chats.
/// </summary>
public enum BudgetCategory
{
    /// <summary>
    /// Selects which category budget cap the governor applies.
    /// </summary>
    Orchestrated,
    Interactive,
}
