using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Builds the machine state snapshot and publishes it on the mesh event hub as a
/// <c>state.snapshot</c> poke, debounced whenever sessions, the backlog, usage data or the
/// orchestrator state change.
/// </summary>
public sealed class MeshSnapshotService : IDisposable
{
    private const int DebounceMs = 150;
    /// A continuous snapshot-trigger stream would otherwise starve the single-shot debounce
    /// indefinitely; fire at most this long after the first event of a burst.
    private const int DebounceMaxMs = 1000;

    /// Event frames that materially change the returned snapshot.
    private static readonly HashSet<string> TriggerMethods = new(StringComparer.Ordinal)
    {
        "session.created",
        "session.closed",
        "message.started",
        "message.completed",
        "turn.cancelled",
        "error.raised",
    };

    private readonly MachineIdentity _identity;
    private readonly MeshEventHub _hub;
    private readonly MeshChatService _chat;
    private readonly BacklogService _backlog;
    private readonly MeshUsageService _usage;
    private readonly TeamOrchestratorService? _orchestrator;
    private readonly Func<DateTime> _clock;
    private readonly System.Threading.Timer _debounceTimer;
    private int _debouncePending; // Interlocked flag: 1 = timer armed/pending
    private long _debounceFirstTicks;
    private volatile bool _disposed;
    private readonly Action<MeshEventFrame> _framePublishedHandler;
    private readonly Action _scheduleRebuildHandler; // covers OnChanged, OnExternalChange, usage.Refreshed
    private readonly Action<OrchestratorState>? _orchestratorStateHandler;

    public MeshSnapshotService(MachineIdentity identity, MeshEventHub events, MeshChatService chat,
        BacklogService backlog, MeshUsageService usage, TeamOrchestratorService? orchestrator = null,
        Func<DateTime>? clock = null)
    {
        _identity = identity;
        _hub = events;
        _chat = chat;
        _backlog = backlog;
        _usage = usage;
        _orchestrator = orchestrator;
        _clock = clock ?? (() => DateTime.UtcNow);
        // Due time and period of -1 create the timer disarmed; it only runs once ScheduleRebuild
        // arms it.
        _debounceTimer = new System.Threading.Timer(FireDebounced, null, -1, -1);

        _framePublishedHandler = OnFramePublished;
        _hub.FramePublished += _framePublishedHandler;
        _scheduleRebuildHandler = ScheduleRebuild;
        _backlog.OnChanged += _scheduleRebuildHandler;
        _backlog.OnExternalChange += _scheduleRebuildHandler;
        _usage.Refreshed += _scheduleRebuildHandler;
        if (_orchestrator != null)
        {
            // The lambda is stored in a field so Dispose can detach this exact delegate; a new
            // lambda there would not unsubscribe.
            _orchestratorStateHandler = _ => ScheduleRebuild();
            _orchestrator.OnStateChanged += _orchestratorStateHandler;
        }
    }

    private void OnFramePublished(MeshEventFrame f)
    {
        if (TriggerMethods.Contains(f.Method)) ScheduleRebuild();
    }

    /// <summary>Builds the snapshot payload.</summary>
    private object BuildSnapshotDto()
    {
        // Example: with two sessions processing, runningSessionId is null and no session is
        // chosen, so workingDirectory is null, messageCount is 0 and backlog is omitted.
        var sessions = _chat.SnapshotSessions();
        var runningSessions = sessions.Where(s => s.IsProcessing).ToList();
        var isRunning = runningSessions.Count > 0;
        var runningSessionId = runningSessions.Count == 1 ? runningSessions[0].SessionId : null;
        var sessionInfo = runningSessionId != null
            ? runningSessions[0]
            : (sessions.Count == 1 ? sessions[0] : null);
        var workingDirectory = sessionInfo?.WorkingDirectory;
        var messageCount = sessionInfo?.MessageCount ?? 0;
        var recentSessions = sessions.Select(s => new
        {
            sessionId = s.SessionId,
            title = s.Title,
            isRunning = s.IsProcessing,
            date = s.LastUserAt,
        }).ToList();

        // Usage: rebuild() only *reads* the cache; trigger a background refresh whose
        // RefreshAsync completion fires usage.Refreshed → another debounced rebuild, so the next
        // snapshot reflects fresh data.
        _usage.RefreshAsync();
        var lastUtil = _usage.LastUtilization;
        // Usage is null until the usage service has cached a first result.
        object? usage = lastUtil is { } u ? new { fiveHour = u.fiveHour, sevenDay = u.sevenDay, opus = u.opus } : null;

        var orchestratorState = _orchestrator?.State.ToString();
        // The backlog is only read for a non-empty working directory; otherwise the section is
        // null.
        object? backlog = workingDirectory is { Length: > 0 }
            ? new { features = _backlog.GetFeatures(workingDirectory).Select(MapFeatureDto).ToList(), orchestratorState }
            : null;

        return new
        {
            connected = true,
            workingDirectory,
            isRunning,
            runningSessionId,
            orchestratorState,
            usage,
            backlog,
            messageCount,
            recentSessions,
        };
    }

    /// <summary>Per-feature DTO for the snapshot's backlog section. Error details ride the
    /// snapshot capped at 500 characters.</summary>
    private static object MapFeatureDto(BacklogFeature f) => new
    {
        id = f.Id,
        rawIdea = f.RawIdea,
        title = f.Title,
        status = f.Status.ToString(),
        priority = f.Priority,
        createdAt = EnsureUtc(f.CreatedAt),
        updatedAt = EnsureUtc(f.UpdatedAt),
        plannerQuestion = f.PlannerQuestion,
        errorSummary = f.ErrorSummary,
        errorDetails = TruncateForRemote(f.ErrorDetails, 500),
        phases = f.Phases.Select(p => new
        {
            id = p.Id,
            order = p.Order,
            title = p.Title,
            status = p.Status.ToString(),
            startedAt = p.StartedAt.HasValue ? (DateTime?)EnsureUtc(p.StartedAt.Value) : null,
            completedAt = p.CompletedAt.HasValue ? (DateTime?)EnsureUtc(p.CompletedAt.Value) : null,
        }).ToList(),
    };

    /// <summary>Backlog timestamps are stored as local wall-clock (often <see cref="DateTimeKind.Unspecified"/>).
    /// Declare them UTC so remote clients get UTC values instead of assuming a local offset.</summary>
    private static DateTime EnsureUtc(DateTime dt)
    {
        return dt.Kind switch
        {
            DateTimeKind.Utc => dt,
            DateTimeKind.Local => dt.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime(),
        };
    }

    /// <summary>Truncate error details for the snapshot payload so a scheduled push can't bloat
    /// the DTO.</summary>
    private static string? TruncateForRemote(string? value, int maxLength)
    {
        if (value == null || value.Length <= maxLength) return value;
        // The suffix makes the returned string longer than maxLength; the cap bounds the kept
        // text, not the total length.
        return value[..maxLength] + "... (truncated)";
    }

    /// <summary>Builds and emits the snapshot immediately.</summary>
    public void PushNow()
    {
        if (_disposed) return;
        EmitPoke("state.snapshot", BuildSnapshotDto());
    }

    private void ScheduleRebuild()
    {
        if (_disposed) return;
        // First event in an idle window stamps the burst start; later events in the same burst
        // keep it, so the max-window floor still measures from the burst.
        if (Interlocked.CompareExchange(ref _debouncePending, 1, 0) == 0)
            _debounceFirstTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        // Example: with events arriving every 100 ms, each one re-arms the 150 ms timer, so it
        // would never fire; once 1000 ms have passed since the burst began the delay drops to 0
        // and it fires at once.
        var delayMs = System.Diagnostics.Stopwatch.GetElapsedTime(_debounceFirstTicks).TotalMilliseconds >= DebounceMaxMs
            ? 0 : DebounceMs;
        // Change re-arms the one-shot timer, replacing any earlier due time, which is what
        // collapses a burst into one push.
        try { _debounceTimer.Change(delayMs, Timeout.Infinite); }
        catch (ObjectDisposedException) { /* disposed while we were checking */ }
    }

    private void FireDebounced(object? _)
    {
        // Clearing the flag before building means an event during the build starts a new burst and
        // gets its own push, not a lost one.
        if (Interlocked.Exchange(ref _debouncePending, 0) == 0) return; // no rebuild pending
        if (_disposed) return;
        PushNow();
    }

    /// <summary>Poke-envelope emit.</summary>
    private void EmitPoke(string method, object payload)
    {
        // Seq 0 and a null SessionId mark this as a machine-level poke rather than part of a
        // session stream.
        _hub.Publish(new MeshEventFrame
        {
            EventId = Guid.NewGuid().ToString("N"),
            Seq = 0,
            SessionId = null,
            Ts = _clock().ToString("O"),
            From = _identity.MachineId,
            Method = method,
            Payload = payload,
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag first makes ScheduleRebuild and a timer tick already in flight return
        // without publishing.
        _disposed = true;
        _hub.FramePublished -= _framePublishedHandler;
        _backlog.OnChanged -= _scheduleRebuildHandler;
        _backlog.OnExternalChange -= _scheduleRebuildHandler;
        _usage.Refreshed -= _scheduleRebuildHandler;
        if (_orchestrator != null && _orchestratorStateHandler != null)
            _orchestrator.OnStateChanged -= _orchestratorStateHandler;
        // Non-draining Dispose: this never blocks a caller. _disposed guards, so a late timer
        // tick is inert.
        _debounceTimer.Dispose();
    }

}
