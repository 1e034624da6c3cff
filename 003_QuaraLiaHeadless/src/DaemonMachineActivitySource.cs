using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// The headless daemon's <see cref="IMachineActivitySource"/>. Files one activity
/// item per in-flight session reported by the <c>liveSessions</c> delegate
/// (labelled by the session's project folder, kind chosen by its team-internal
/// flag), plus one item per team phase label from the optional
/// <c>teamPhaseLabels</c> delegate.
///
/// CollectAsync stamps observedAtUtc from the clock at read time.
/// </summary>
public sealed class DaemonMachineActivitySource : IMachineActivitySource
{
    private readonly MachineIdentity _identity;
    private readonly Func<IReadOnlyList<MeshLiveActivitySession>> _liveSessions;
    private readonly Func<IReadOnlyList<string>>? _teamPhaseLabels;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// <paramref name="liveSessions"/> reports this machine's per-session activity
    /// projection: one entry per session, carrying its in-flight flag, working
    /// directory (label) and team-internal flag.
    ///
    /// <paramref name="teamPhaseLabels"/> reports this machine's current team
    /// phase labels, one item each. Null means no team source is wired, so no
    /// such items are published.
    /// <paramref name="clock"/> stamps observedAtUtc at read time.
    /// </summary>
    public DaemonMachineActivitySource(
        MachineIdentity identity,
        Func<IReadOnlyList<MeshLiveActivitySession>> liveSessions,
        Func<IReadOnlyList<string>>? teamPhaseLabels = null,
        Func<DateTime>? clock = null)
    {
        _identity = identity;
        _liveSessions = liveSessions;
        _teamPhaseLabels = teamPhaseLabels;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public Task<MachineActivitySnapshot> CollectAsync(CancellationToken ct)
    {
        // The delegate is called once per collect, and the snapshot reflects that single read.
        var liveSessions = _liveSessions();
        var items = BuildActivityItems(
            liveSessions,
            s => ProjectFolderLabel(s.WorkingDirectory),
            _teamPhaseLabels is null ? [] : _teamPhaseLabels());
        // The clock is read after the items are built, so observedAtUtc is never earlier than the
        // session read.
        return Task.FromResult(new MachineActivitySnapshot(
            _identity.MachineId,
            _identity.DisplayName,
            true,
            items,
            _clock(),
            null));
    }

    /// <summary>
    /// The per-session → per-item mapping. Each in-flight session becomes one item
    /// carrying its SessionId, labelled by <paramref name="sessionLabel"/>;
    /// team-internal sessions file as <see cref="ActivityKind.TeamPhase"/>,
    /// all others as <see cref="ActivityKind.Chat"/>. Each
    /// <paramref name="teamPhaseLabels"/> entry files as a non-session
    /// <see cref="ActivityKind.TeamPhase"/> item.
    /// </summary>
    private static List<ActivityItem> BuildActivityItems(
        IReadOnlyList<MeshLiveActivitySession> liveSessions,
        Func<MeshLiveActivitySession, string> sessionLabel,
        IReadOnlyList<string> teamPhaseLabels)
    {
        var items = new List<ActivityItem>();
        foreach (var s in liveSessions)
        {
            // Sessions that are not in flight produce no item. An empty or all-idle list yields no
            // session items.
            if (!s.InFlight) continue;
            items.Add(new ActivityItem(
                s.IsTeamInternal ? ActivityKind.TeamPhase : ActivityKind.Chat,
                sessionLabel(s),
                s.SessionId,
                null));
        }

        foreach (var label in teamPhaseLabels)
        {
            // Phase items carry no session id.
            items.Add(new ActivityItem(ActivityKind.TeamPhase, label, null, null));
        }

        return items;
    }

    /// <summary>
    /// A session counts as spending only while running a command
    /// (<see cref="OrchestratorState.Running"/> AND a nonblank execution id).
    /// </summary>
    internal static bool IsRunningPhaseSpending(
        (OrchestratorState State, string ExecutionId) w) =>
        w.State == OrchestratorState.Running && !string.IsNullOrEmpty(w.ExecutionId);

    /// <summary>
    /// Counts the token-spending activity through
    /// <see cref="ActivitySpendClassification.CountTokenSpending"/>, the shared
    /// spending classifier.
    /// </summary>
    internal static int CountTokenSpending(
        IReadOnlyList<MeshLiveActivitySession> liveSessions,
        IReadOnlyList<(OrchestratorState State, string ExecutionId)> workerActivity)
    {
        // Running workers get one placeholder item each, so the shared counter
        // reads them from the same item list as the sessions.
        int runningSessions = 0;
        foreach (var w in workerActivity)
        {
            if (IsRunningPhaseSpending(w)) runningSessions++;
        }
        // Each running worker goes in as one empty-label TeamPhase item through the phase-label
        // path. For example, 2 in-flight sessions and 3 running workers give the counter 5 items.
        return ActivitySpendClassification.CountTokenSpending(
            BuildActivityItems(liveSessions, _ => "", Enumerable.Repeat("", runningSessions).ToList()));
    }

    /// <summary>
    /// The last folder name of <paramref name="workingDirectory"/> (trailing
    /// separators ignored), or an empty string when it is blank.
    /// </summary>
    internal static string ProjectFolderLabel(string workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory)) return "";
        // Example: "/home/u/proj/" trims to "/home/u/proj", giving "proj". A string of only
        // separators, such as "/", trims to "" and returns "". A name with no separator is
        // returned whole.
        var trimmed = workingDirectory.TrimEnd('/', '\\');
        var slash = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
    }
}
