/*
 * Maps each token-usage record type to the budget category it counts against.
 */
namespace QuaraLia.Core.Models;

public static class BudgetCategoryMap
{
    /// <summary>
    /// Team plan, dev and review records and review rounds count as Orchestrated; every other type,
    /// listed or not, falls to Interactive.
    /// </summary>
    public static BudgetCategory For(TokenUsageRecordType type) => type switch
    {
        TokenUsageRecordType.TeamDev => BudgetCategory.Orchestrated,
        TokenUsageRecordType.TeamPlan => BudgetCategory.Orchestrated,
        TokenUsageRecordType.TeamReview => BudgetCategory.Orchestrated,
        TokenUsageRecordType.ReviewRound => BudgetCategory.Orchestrated,
        TokenUsageRecordType.UserTurn => BudgetCategory.Interactive,
        TokenUsageRecordType.SubChatGeneric => BudgetCategory.Interactive,
        TokenUsageRecordType.RoleCall => BudgetCategory.Interactive,
        _ => BudgetCategory.Interactive,
    };
}
