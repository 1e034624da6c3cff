namespace QuaraLia.Services.Orchestration;

/// <summary>
/// What kind of in-flight work a <see cref="WorkItem"/> represents.
/// </summary>
public enum WorkItemKind
{
    /// <summary>A team-orchestrated task.</summary>
    Team,

    /// <summary>An ad-hoc child session.</summary>
    SubChat
}

/// <summary>
/// One in-flight work item, in either flavor. The hub maps both live sources into this shape so
/// the Control Tower UI renders a single merged list; a team worker vs. a sub-chat is told apart
/// by <see cref="Kind"/>.
/// </summary>
public sealed record WorkItem(
    string Id,
    WorkItemKind Kind,
    string Title,
    string? Project,
    string State,
    bool CanCancel);
