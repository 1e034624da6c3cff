namespace QuaraLia.Core.Models;

/// <summary>
/// The contract string for each <see cref="ProjectActivityKind"/> value.
/// </summary>
public static class ActivityKindNames
{
    /// <summary>Top-level user-driven chat (<see cref="ProjectActivityKind.MainChat"/>'s contract string).</summary>
    public const string MainChat = "mainChat";

    /// <summary>Awaiting a user decision (<see cref="ProjectActivityKind.PendingQuestion"/>'s contract string).</summary>
    public const string PendingQuestion = "pendingQuestion";

    /// <summary>Inline sub-chat (<see cref="ProjectActivityKind.SubChat"/>'s contract string).</summary>
    public const string SubChat = "subChat";

    /// <summary>Team worker (<see cref="ProjectActivityKind.TeamWorker"/>'s contract string).</summary>
    public const string TeamWorker = "teamWorker";

    /// <summary>Project review (<see cref="ProjectActivityKind.ProjectReview"/>'s contract string).</summary>
    public const string ProjectReview = "projectReview";

    /// <summary>Background activity (<see cref="ProjectActivityKind.BackgroundActivity"/>'s contract string).</summary>
    public const string BackgroundActivity = "backgroundActivity";

    /// <summary>Scheduled run (<see cref="ProjectActivityKind.ScheduledRun"/>'s contract string).</summary>
    public const string ScheduledRun = "scheduledRun";

    /// <summary>Planning turn (<see cref="ProjectActivityKind.Planning"/>'s contract string).</summary>
    public const string Planning = "planning";

    /// <summary>
    /// The contract string for this <see cref="ProjectActivityKind"/> value. Throws on an
    /// out-of-range value rather than guessing.
    /// </summary>
    public static string ToContractString(this ProjectActivityKind kind) => kind switch
    {
        ProjectActivityKind.MainChat => MainChat,
        ProjectActivityKind.PendingQuestion => PendingQuestion,
        ProjectActivityKind.SubChat => SubChat,
        ProjectActivityKind.TeamWorker => TeamWorker,
        ProjectActivityKind.ProjectReview => ProjectReview,
        ProjectActivityKind.BackgroundActivity => BackgroundActivity,
        ProjectActivityKind.ScheduledRun => ScheduledRun,
        ProjectActivityKind.Planning => Planning,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "No contract token defined for this ProjectActivityKind."),
    };
}
