namespace QuaraLia.Core.Abstractions;

/// <summary>
/// One row in the Unified Hub planship panel — for example a plan step or a
/// team task.
/// <para>
/// <see cref="Kind"/> is a short tag used by the renderer to pick the icon /
/// colour of the pill (e.g. <c>"step"</c>, <c>"team"</c>, <c>"bead"</c>).
/// </para>
/// <para>
/// <see cref="IsInProgressTeamTask"/> marks a team task that is currently
/// in progress.
/// </para>
/// </summary>
public sealed record HubWorkItem(
    string Id,
    string Title,
    string? Project,
    string Kind,
    string StatusText,
    bool IsInProgressTeamTask);
