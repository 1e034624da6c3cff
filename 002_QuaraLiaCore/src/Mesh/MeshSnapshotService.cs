using System.Diagnostics;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Publishes this daemon's state snapshot as a <c>state.snapshot</c> POKE frame through the <see cref="MeshEventHub"/>.
/// <list type="bullet">
///   <item><description><see cref="TriggerMethods"/> — WHICH <c>publish</c>ed frame kinds (chat lifecycle) schedule a
///     refresh of the snapshot.</description></item>
///   <item><description><see cref="MapFeatureDto"/> / <see cref="EnsureUtc"/> — the backlog feature shape the snapshot's
///     features map uses.</description></item>
/// </list>
/// Backlog changes, usage refreshes and orchestrator state changes also schedule a refresh.
/// Debounced (coalesce, ≤150 ms after the last trigger; a 1 s max-latency cap for a continuous burst) via a one-shot
/// <see cref="Timer"/>.
/// </summary>
public sealed class MeshSnapshotService : IDisposable
{
    /// <summary>
    /// Chat event frames the snapshot reflects — the predicate for WHICH publishes schedule a snapshot poke.
    /// </summary>
    private static readonly HashSet<string> TriggerMethods = new(StringComparer.Ordinal)
    {
        "session.created",
        "session.closed",
        "message.started",
        "message.completed",
        "turn.cancelled",
        "error.raised",
    };

    /// <summary>
    /// Quiet window: the snapshot is built 150 ms after the latest trigger.
    /// </summary>
    private const int DebounceMs = 150;
    /// <summary>
    /// Cap measured from the first trigger of a burst. Example: with triggers every 100 ms, the
    /// trigger at or after 1000 ms fires at once.
    /// </summary>
    private const int DebounceMaxMs = 1000;

    private readonly MachineIdentity _identity;
    private readonly MeshEventHub _hub;
    private readonly MeshChatService _chat;
    private readonly BacklogService _backlog;
    private readonly MeshUsageService _usage;
    private readonly TeamOrchestratorService? _orchestrator;
    private readonly Func<DateTime> _clock;

    private readonly Timer _debounceTimer;
    /// <summary>
    /// 1 while a burst awaits its timer; cleared by FireDebounced.
    /// </summary>
    private int _debouncePending;
    /// <summary>
    /// Stopwatch timestamp of the burst's first trigger, not milliseconds.
    /// </summary>
    private long _debounceFirstTicks;
    private volatile bool _disposed;

    /// <summary>
    /// The delegates are stored so Dispose removes the same instances; the orchestrator lambda
    /// could not be unsubscribed otherwise.
    /// </summary>
    private readonly Action<MeshEventFrame> _framePublishedHandler;
    private readonly Action _scheduleRebuildHandler;
    private readonly Action<OrchestratorState>? _orchestratorStateHandler;

    public MeshSnapshotService(
        MachineIdentity identity,
        MeshEventHub events,
        MeshChatService chat,
        BacklogService backlog,
        MeshUsageService usage,
        TeamOrchestratorService? orchestrator = null,
        Func<DateTime>? clock = null)
    {
        _identity = identity;
        _hub = events;
        _chat = chat;
        _backlog = backlog;
        _usage = usage;
        _orchestrator = orchestrator;
        _clock = clock ?? (() => DateTime.UtcNow);
        // Created disarmed and without a period; each ScheduleRebuild arms it for a single firing.
        _debounceTimer = new Timer(FireDebounced, null, Timeout.Infinite, Timeout.Infinite);

        _framePublishedHandler = OnFramePublished;
        _hub.FramePublished += _framePublishedHandler;

        _scheduleRebuildHandler = ScheduleRebuild;
        _backlog.OnChanged += _scheduleRebuildHandler;
        _backlog.OnExternalChange += _scheduleRebuildHandler;
        _usage.Refreshed += _scheduleRebuildHandler;
        if (_orchestrator is not null)
        {
            // The new state value is ignored; the snapshot reads the orchestrator's current State
            // when it is built.
            _orchestratorStateHandler = _ => ScheduleRebuild();
            _orchestrator.OnStateChanged += _orchestratorStateHandler;
        }
    }

    private void OnFramePublished(MeshEventFrame f)
    {
        // state.snapshot is not in TriggerMethods, so this service's own poke cannot schedule
        // another one.
        if (TriggerMethods.Contains(f.Method))
            ScheduleRebuild();
    }

    // ------------------------------------------------------------------
    // Snapshot DTO — the {projectPath, chatBusy, chatActiveSessionId, orchestratorState, usage, features,
    // chatSessionCount, chatSessions} map carried as the poke's payload.
    // ------------------------------------------------------------------

    private object BuildSnapshotDto()
    {
        IReadOnlyList<MeshSessionSummary> sessions = _chat.SnapshotSessions();

        // Snapshot-level scalars: derive from a SINGLE processing session when one exists, else a single-session machine's
        // (null/0 on an ambiguous state).
        var processing = sessions.Where(s => s.IsProcessing).ToList();
        // Example: two processing sessions give chatBusy true, a null active id and a null focus,
        // so projectPath is null and features are omitted.
        bool chatBusy = processing.Count > 0;
        string? chatActiveSessionId = processing.Count == 1 ? processing[0].SessionId : null;
        // With no processing session, a machine holding exactly one idle session still focuses on
        // it; zero or several idle sessions give no focus.
        MeshSessionSummary? focus = chatActiveSessionId is not null ? processing[0] : (sessions.Count == 1 ? sessions[0] : null);
        string? projectPath = focus?.WorkingDirectory;
        int chatSessionCount = focus?.MessageCount ?? 0;

        var chatSessions = sessions.Select(s => new
        {
            SessionId = s.SessionId,
            Title = s.Title,
            IsProcessing = s.IsProcessing,
            LastUserAt = s.LastUserAt,
        }).ToList();

        // Kick a usage refresh and take the last known utilization.
        _usage.RefreshAsync();
        (double Util5h, double Util7d, double OpusUtil7d)? usage = _usage.LastUtilization;
        // Null until the usage service has a utilization reading.
        var dtoUsage = usage is { } u
            ? new { Util5h = u.Util5h, Util7d = u.Util7d, OpusUtil7d = u.OpusUtil7d }
            : null;

        // Null when the service was built without an orchestrator.
        string? orchestratorState = _orchestrator?.State.ToString();

        // The focused project's features, together with the orchestrator state.
        object? features = string.IsNullOrEmpty(projectPath)
            ? null
            : new
            {
                Features = _backlog.GetFeatures(projectPath).Select(MapFeatureDto).ToList(),
                OrchestratorState = orchestratorState,
            };

        return new
        {
            Poke = true,
            ProjectPath = projectPath,
            ChatBusy = chatBusy,
            ChatActiveSessionId = chatActiveSessionId,
            OrchestratorState = orchestratorState,
            Usage = dtoUsage,
            Features = features,
            ChatSessionCount = chatSessionCount,
            ChatSessions = chatSessions,
        };
    }

    /// <summary>
    /// Feature mapper. Truncates the long free-text fields (RawIdea to 2000, ErrorDetails to 500) via
    /// <see cref="TeamTaskLimits.TruncateForRemote"/> so a verbose backlog entry can't bloat the snapshot frame.
    /// </summary>
    private static object MapFeatureDto(BacklogFeature f) => new
    {
        Id = f.Id,
        ProjectPath = f.ProjectPath,
        RawIdea = TeamTaskLimits.TruncateForRemote(f.RawIdea, 2000),
        Title = f.Title,
        Status = f.Status.ToString(),
        NeedsTriage = f.NeedsTriage,
        Priority = f.Priority,
        CreatedAt = EnsureUtc(f.CreatedAt),
        UpdatedAt = EnsureUtc(f.UpdatedAt),
        PlannerQuestion = f.PlannerQuestion,
        ErrorSummary = f.ErrorSummary,
        ErrorDetails = TeamTaskLimits.TruncateForRemote(f.ErrorDetails, 500),
        Phases = f.Phases.Select(p => new
        {
            Id = p.Id,
            Order = p.Order,
            Title = p.Title,
            Status = p.Status.ToString(),
            StartedAt = p.StartedAt is { } st ? EnsureUtc(st) : default(DateTime?),
            CompletedAt = p.CompletedAt is { } ca ? EnsureUtc(ca) : default(DateTime?),
        }).ToList(),
    };

    /// <summary>
    /// Force UTC ('Z') so the renderer parses consistent wall-clock semantics across machines with different timezones;
    /// an unspecified kind is treated as local time.
    /// </summary>
    private static DateTime EnsureUtc(DateTime dt) => dt.Kind switch
    {
        DateTimeKind.Utc => dt,
        DateTimeKind.Local => dt.ToUniversalTime(),
        _ => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime(),
    };

    // ------------------------------------------------------------------
    // Push (debounced) — publishes the fresh snapshot as a poke frame.
    // ------------------------------------------------------------------

    /// <summary>Push the snapshot NOW: one <c>state.snapshot</c> POKE for callers that want an immediate refresh.</summary>
    public void PushNow()
    {
        // This bypasses the debounce and leaves _debouncePending alone, so an already armed timer
        // still fires a second poke.
        if (_disposed) return;
        EmitPoke("state.snapshot", BuildSnapshotDto());
    }

    private void ScheduleRebuild()
    {
        if (_disposed) return;
        // Only the trigger that flips 0 to 1 records the burst start; later triggers keep it.
        if (Interlocked.CompareExchange(ref _debouncePending, 1, 0) == 0)
            _debounceFirstTicks = Stopwatch.GetTimestamp();
        long elapsedMs = (long)Stopwatch.GetElapsedTime(_debounceFirstTicks).TotalMilliseconds;
        // Change replaces any earlier due time, so each trigger pushes the firing back by 150 ms
        // until the cap forces 0.
        int fireAfter = elapsedMs >= DebounceMaxMs ? 0 : DebounceMs;
        // Dispose can dispose the timer between the _disposed check and this call.
        try { _debounceTimer.Change(fireAfter, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private void FireDebounced(object? _)
    {
        // Clearing the flag before building means triggers during the build start a new burst
        // rather than being lost.
        if (Interlocked.Exchange(ref _debouncePending, 0) == 0) return;
        if (_disposed) return;
        PushNow();
    }

    /// <summary>
    /// Publish a poke through the event hub, stamped with a fresh event id, the clock's time and this machine's id.
    /// Seq is stamped 0 and the frame carries no session id.
    /// </summary>
    private void EmitPoke(string method, object payload)
    {
        // A fresh event id per poke; Seq is always 0 and SessionId always null for these frames.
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
        // Set before unsubscribing, so handlers and timer callbacks already under way return at
        // their _disposed checks.
        _disposed = true;
        _hub.FramePublished -= _framePublishedHandler;
        _backlog.OnChanged -= _scheduleRebuildHandler;
        _backlog.OnExternalChange -= _scheduleRebuildHandler;
        _usage.Refreshed -= _scheduleRebuildHandler;
        if (_orchestrator is not null && _orchestratorStateHandler is not null)
            _orchestrator.OnStateChanged -= _orchestratorStateHandler;
        _debounceTimer.Dispose();
    }
}
