using QuaraLia.Core.Models;

namespace QuaraLia.Services;

/// <summary>
/// User-facing short label per <see cref="ActivityKind"/>, shared by
/// <see cref="ActivityIndicatorPresenter.ActivityRowText(ActivityItem)"/> and other
/// row builders so the wording can't drift apart.
/// </summary>
public static partial class ActivityIndicatorPresenter
{
    /// <summary>
    /// A kind with no case here falls back to its enum name through ToString, so a newly added kind
    /// shows its raw identifier until it gets a label.
    /// </summary>
    public static string ActivityKindLabel(ActivityKind kind) => kind switch
    {
        ActivityKind.Chat => "Chat",
        ActivityKind.PendingQuestion => "Awaiting answer",
        ActivityKind.SubChat => "Sub-chat",
        ActivityKind.TeamPhase => "Team phase",
        ActivityKind.ProjectReview => "Code review",
        ActivityKind.Background => "Background",
        ActivityKind.Planning => "Planning",
        ActivityKind.CommitMessage => "Commit message",
        ActivityKind.Cognit => "Cognits",
        ActivityKind.Compaction => "Chat compaction",
        _ => kind.ToString(),
    };

    /// <summary>e.g. "Code review: repo-name" — the kind's label followed by
    /// <see cref="ActivityItem.Label"/>.</summary>
    public static string ActivityRowText(ActivityItem item) =>
        $"{ActivityKindLabel(item.Kind)}: {item.Label}";
}
