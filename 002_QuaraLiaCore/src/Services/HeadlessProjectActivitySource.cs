using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>One sub-chat's activity-relevant facts, flattened out of the host's history
/// entry. Only rows flagged as still running are projected - activity = "in front of you
/// right now", so a finished sub-chat never appears here.</summary>
public readonly record struct HeadlessSubChatActivityRow(
    string Id,
    string Title,
    string? ProjectPath,
    DateTime? StartedAtUtc,
    string Role,
    bool IsRunning);

/// <summary>
/// Headless host's <see cref="IProjectActivitySource"/> wiring, kept out of the
/// host's composition root so its three projections (live chats, sub-chats, team workers)
/// are reachable from tests.
/// </summary>
public sealed class HeadlessProjectActivitySource : IProjectActivitySource
{
    private readonly Func<IReadOnlyList<MeshLiveActivitySession>> _liveChatSessions;
    private readonly Func<IReadOnlyList<HeadlessSubChatActivityRow>> _subChats;
    private readonly Func<IReadOnlyList<(string Status, string FeatureId, string ProjectDirectory)>> _teamWorkers;
    private readonly Func<string, string> _featureLabelResolver;
    private readonly Func<IReadOnlyList<ActivityEntry>> _scheduledScriptRuns;
    private readonly Func<IReadOnlyList<ActivityEntry>> _projectReviews;
    private readonly Func<IReadOnlyList<ActivityEntry>> _backgroundActivity;
    private readonly Func<DateTime> _clock;

    public HeadlessProjectActivitySource(
        Func<IReadOnlyList<MeshLiveActivitySession>> liveChatSessions,
        Func<IReadOnlyList<HeadlessSubChatActivityRow>> subChats,
        Func<IReadOnlyList<(string Status, string FeatureId, string ProjectDirectory)>> teamWorkers,
        Func<string, string> featureLabelResolver,
        Func<IReadOnlyList<ActivityEntry>> scheduledScriptRuns,
        Func<IReadOnlyList<ActivityEntry>>? projectReviews = null,
        Func<IReadOnlyList<ActivityEntry>>? backgroundActivity = null,
        Func<DateTime>? clock = null)
    {
        _liveChatSessions = liveChatSessions ?? throw new ArgumentNullException(nameof(liveChatSessions));
        _subChats = subChats ?? throw new ArgumentNullException(nameof(subChats));
        _teamWorkers = teamWorkers ?? throw new ArgumentNullException(nameof(teamWorkers));
        _featureLabelResolver = featureLabelResolver ?? throw new ArgumentNullException(nameof(featureLabelResolver));
        _scheduledScriptRuns = scheduledScriptRuns ?? throw new ArgumentNullException(nameof(scheduledScriptRuns));
        // Optional sources default to empty lists, so GetActivity can always call them.
        _projectReviews = projectReviews ?? (() => Array.Empty<ActivityEntry>());
        _backgroundActivity = backgroundActivity ?? (() => Array.Empty<ActivityEntry>());
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public ActivityListResult GetActivity(string? projectFilter)
    {
        var entries = new List<ActivityEntry>();
        // All sources are concatenated in this order, and grouping and the project filter are
        // applied only afterwards by ActivityGrouping.
        entries.AddRange(ProjectLiveChats(_liveChatSessions()));
        entries.AddRange(ProjectSubChats(_subChats()));
        entries.AddRange(ProjectTeamWorkers(_teamWorkers(), _featureLabelResolver));
        entries.AddRange(_projectReviews());
        entries.AddRange(_backgroundActivity());
        entries.AddRange(_scheduledScriptRuns());
        return ActivityGrouping.Group(entries, ResolveProjectLabel, projectFilter);
    }

    internal static IEnumerable<ActivityEntry> ProjectLiveChats(IReadOnlyList<MeshLiveActivitySession> sessions)
    {
        foreach (MeshLiveActivitySession session in sessions)
        {
            // Sessions that are not in flight are skipped, so only current work is listed.
            if (!session.InFlight) continue;
            // Team-internal sessions are not the CEO's own conversation, so they are
            // not listed here.
            if (session.IsTeamInternal) continue;
            yield return new ActivityEntry(
                Kind: ProjectActivityKind.MainChat,
                // Fall back to SessionId rather than emitting a blank line when the session
                // has no title yet.
                Label: string.IsNullOrEmpty(session.Title) ? session.SessionId : session.Title,
                StartedAtUtc: null,
                ProjectPath: session.WorkingDirectory ?? string.Empty,
                ChatId: session.SessionId,
                Role: null,
                FeatureId: null);
        }
    }

    internal static IEnumerable<ActivityEntry> ProjectSubChats(IReadOnlyList<HeadlessSubChatActivityRow> rows)
    {
        foreach (HeadlessSubChatActivityRow row in rows)
        {
            // Rows not flagged as running are dropped here, even if the host passed them in.
            if (!row.IsRunning) continue;
            yield return new ActivityEntry(
                ProjectActivityKind.SubChat,
                row.Title,
                row.StartedAtUtc,
                row.ProjectPath ?? string.Empty,
                row.Id,
                row.Role,
                null);
        }
    }

    internal static IEnumerable<ActivityEntry> ProjectTeamWorkers(
        IReadOnlyList<(string Status, string FeatureId, string ProjectDirectory)> workers,
        Func<string, string> featureLabelResolver)
    {
        foreach ((string status, string featureId, string projectDirectory) in workers)
        {
            // The status string must equal the enum member name "Running" exactly (ordinal). A
            // differently cased status is skipped.
            if (!string.Equals(status, nameof(OrchestratorState.Running), StringComparison.Ordinal)) continue;
            // Workers with no feature id are skipped, because the title is resolved from that id.
            if (string.IsNullOrEmpty(featureId)) continue;
            yield return new ActivityEntry(
                ProjectActivityKind.TeamWorker,
                featureLabelResolver(featureId),
                StartedAtUtc: null,
                ProjectPath: projectDirectory ?? string.Empty,
                ChatId: null,
                null,
                featureId);
        }
    }

    /// <summary>Project label for grouping: final path segment of a POSIX/Windows path,
    /// falling back to the raw path when there's nothing to trim it to.</summary>
    internal static string ResolveProjectLabel(string path)
    {
        // Null, empty and whitespace-only paths are returned as given.
        if (string.IsNullOrWhiteSpace(path)) return path;
        // Trailing separators are stripped first, e.g. "C:\src\app\" and "/home/u/proj/" give
        // "app" and "proj".
        string trimmed = path.TrimEnd('/', '\\');
        int separator = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        string label = separator >= 0 ? trimmed[(separator + 1)..] : trimmed;
        // A path made only of separators, e.g. "/", trims to empty and falls back to the raw path.
        return string.IsNullOrEmpty(label) ? path : label;
    }
}
