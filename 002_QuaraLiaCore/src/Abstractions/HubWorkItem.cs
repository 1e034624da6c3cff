namespace QuaraLia.Core.Abstractions;

/// <summary>
/// A raw take on one backlog row — the id the app stores the row under, its title, owning project,
/// kind, status text, and whether it is an in-progress team task.
/// <para>
/// Deliberately NOT the same type as <c>Services.WorkItemResult</c> (the Project-side provider DTO);
/// independent <c>Id</c>/<c>Title</c> namespaces keep a stored ULID from being mistaken for a human
/// work-item id.
/// </para> Record, not class — enforces with-expression usage + free value equality.
/// </summary>
public sealed record HubWorkItem(
    string Id,
    string Title,
    string Project,
    string Kind,
    string StatusText,
    bool IsInProgressTeamTask);
