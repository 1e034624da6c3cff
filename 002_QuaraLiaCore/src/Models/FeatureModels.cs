/*
 * Holds the small enums for feature planning, tasks, schedules, sub-chat items, team roles, token
 * accounting, onboarding, the vault and SSH sync. None sets explicit values, so each member's
 * number is its position and reordering shifts it.
 */
namespace QuaraLia.Core.Models;


public enum FeatureStatus
{
    /// <summary>
    /// Members run in one sequence across both lines, from Planning as 0 through Paused as 9.
    /// </summary>
    Planning, PlanningFailed, AwaitingUser, PlanReady, PlanApproved, Queued,
    InProgress, Done, Cancelled, Paused,
}

public enum FeatureOutcome { CleanSuccess, ReviewCapReached, PartiallyFailed, Cancelled }

/// <summary>
/// Shares its name with System.Threading.Tasks.TaskStatus, so code importing both namespaces must
/// qualify it.
/// </summary>
public enum TaskStatus { Draft, Active, Testing, Done, Abandoned }

public enum ScheduleKind { Prompt, Script }
public enum ScheduleMode { OneShot, Recurring, IfIdle }
public enum ScheduleStatus { Scheduled, Running, Completed, Cancelled, Failed, Disabled }
public enum ScheduleTarget { SubChat, NewChat, ChatId }

public enum SubChatItemType { Script, Review, Investigation, UserTask, Test, Schedule, Execution }
public enum SubChatItemStatus { Running, Completed, Failed, Interrupted, Stopped }

public enum TeamRole { Planner, Developer, Reviewer }

public enum TokenUsageRecordType
{
    UserTurn,           // chat.db.chats.total_input/output deltas
    ReviewRound,        // per-round review_input/output in review JSON
    TeamDev,            // developer phase session tokens
    TeamPlan,           // planner session tokens
    TeamReview,         // reviewer session tokens
    SubChatGeneric,     // sub_chat_generic_sessions (FEAT_TODO chat AI)
    RoleCall,           // calls LlmRoleRouter routes to a cognit
    /// <summary>
    /// ScheduleInvocation and Delegation follow RoleCall as values 7 and 8.
    /// </summary>
    ScheduleInvocation, Delegation
}

public enum OnboardingStatus { None, InProgress, Completed, Skipped }

public enum VaultCategory { ApiKey, Password, Token, Ssh, Credential, Other }

public enum SshAuthMethod { Key, Password }

public enum SshSyncEntryType { Key, Connection }
