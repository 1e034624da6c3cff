/*
 * Exposes the host's mesh chat commands by registering handlers on a MeshRouter; each handler
 * reads its JSON params, resolves or creates a live MeshChatSession, and returns an anonymous
 * object as the reply. Live sessions sit in one dictionary keyed by a generated working id and
 * guarded by a single lock; the same lock also guards the disposed flag, so creation and disposal
 * cannot interleave. Persisted chats from the history store are either listed and read directly,
 * or adopted into a live session that is seeded with the stored transcript and a context preamble.
 * Public helpers let other host code look up a chat's live session by working id or canonical chat
 * id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The mesh chat surface: <c>chat.newSession</c> / <c>chat.send</c> / <c>chat.cancel</c> /
/// <c>chat.endSession</c> / <c>chat.getSnapshot</c> and friends, backed by <see cref="MeshChatSession"/> live
/// sessions. All live sessions are disposed when the service is disposed.
/// </summary>
public sealed class MeshChatService : IDisposable
{
    /// <summary>
    /// Supplies the machine id that is handed to every session this service constructs.
    /// </summary>
    private readonly MachineIdentity _identity;
    /// <summary>
    /// Event hub passed to each session; the service itself never publishes to it directly.
    /// </summary>
    private readonly MeshEventHub _hub;
    // CliBackendOptions → live backend.
    private readonly Func<CliBackendOptions, ICliChatBackend> _richFactory;
    /// <summary>
    /// Guards _sessions and _disposed. Backend creation and session disposal in CreateSession and
    /// HandleEndSession happen outside it, while BuildOrReuseSeededSession builds its backend
    /// inside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Live sessions keyed by their working id ("s-" plus 12 hex digits), compared ordinally. A
    /// session's canonical chat id is not a key here, so lookups by chat id scan the values.
    /// </summary>
    private readonly Dictionary<string, MeshChatSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Canonical chat store. When null, listing shows only live sessions, history loads fail with
    /// INTERNAL, and persisted chats cannot be adopted.
    /// </summary>
    private readonly ChatHistoryService? _history;
    /// <summary>
    /// Turns metadata-only media refs into file attachments; when null, chat.send forwards the refs
    /// with no resolved attachments.
    /// </summary>
    private readonly Func<IReadOnlyList<MediaAttachmentRef>, CancellationToken, Task<List<FileAttachment>>>? _mediaResolver;
    private readonly Func<string, bool>? _isChatOpenOnDesktop;   // lazy adopt refuses a chat that is open on the desktop host
    // Main chats only. When non-null, a session created for a canonical chat id gets the chat's
    // current ACTIVE task armed as an `<active-task>` preamble on its first turn.
    private Func<string, TaskSpec?>? _activeTaskLookup;
    // Preamble composer + feedback-read callback, passed through to every session this service creates.
    private Func<ComposeRequest, Task<(string preamble, IReadOnlyList<string> injectedExchangeIds)>>? _composePreamble;
    /// <summary>
    /// Called by sessions with exchange ids; it is stored here only to be passed on to each new
    /// session.
    /// </summary>
    private Action<IReadOnlyList<string>>? _markFeedbackRead;
    /// <summary>
    /// Set once under _lock by Dispose; after that, session creation fails or returns null instead
    /// of adding to the dictionary.
    /// </summary>
    private bool _disposed;

    /// <summary>Fires with the chat id after a mesh session's turn lands in the canonical store.</summary>
    public Action<string>? OnCanonicalTurnCompleted { get; set; }

    /// <summary>Where each finished turn's token usage is recorded (a UserTurn of the chat); none when null.</summary>
    public TokenUsageStatsService? TokenStats { get; set; }

    /// <summary>
    /// Minimal wiring: adapts a working-directory-only backend factory to the options-based one and
    /// leaves history, media resolution, the desktop-open check and the preamble hooks unset.
    /// </summary>
    public MeshChatService(MachineIdentity identity, MeshEventHub hub,
        Func<string, ICliChatBackend> backendFactory)
        : this(identity, hub, opts => backendFactory(opts.WorkingDirectory), null, null, null)
    {
    }

    /// <summary>
    /// Full-options mesh chat surface: a paired PWA's <c>chat.newSession</c> (and the persisted-chat
    /// lazy adopt) builds its CLI backend from the same <see cref="CliBackendOptions"/> contract
    /// desktop panes use — root working directory plus per-session fields carried over from the
    /// <c>chat.newSession</c> params. Loopback callers additionally get the skip-permissions config
    /// (never honoured over a paired connection).
    /// </summary>
    public static MeshChatService CreateWithCliOptions(MachineIdentity identity, MeshEventHub hub,
        Func<CliBackendOptions, ICliChatBackend> backendFactory,
        ChatHistoryService? history = null,
        Func<IReadOnlyList<MediaAttachmentRef>, CancellationToken, Task<List<FileAttachment>>>? mediaResolver = null,
        Func<string, bool>? isChatOpenOnDesktop = null,
        Func<ComposeRequest, Task<(string preamble, IReadOnlyList<string> injectedExchangeIds)>>? composePreamble = null,
        Action<IReadOnlyList<string>>? markFeedbackRead = null) =>
        new(identity, hub, backendFactory, history, mediaResolver, isChatOpenOnDesktop,
            composePreamble: composePreamble, markFeedbackRead: markFeedbackRead);

    /// <summary>
    /// Only stores the collaborators. Sessions are created lazily by the handlers, and the preamble
    /// hooks can be replaced later through SetPreambleComposer.
    /// </summary>
    private MeshChatService(MachineIdentity identity, MeshEventHub hub,
        Func<CliBackendOptions, ICliChatBackend> backendFactory,
        ChatHistoryService? history,
        Func<IReadOnlyList<MediaAttachmentRef>, CancellationToken, Task<List<FileAttachment>>>? mediaResolver,
        Func<string, bool>? isChatOpenOnDesktop,
        Func<ComposeRequest, Task<(string preamble, IReadOnlyList<string> injectedExchangeIds)>>? composePreamble = null,
        Action<IReadOnlyList<string>>? markFeedbackRead = null)
    {
        _identity = identity;
        _hub = hub;
        _richFactory = backendFactory;
        _history = history;
        _mediaResolver = mediaResolver;
        _isChatOpenOnDesktop = isChatOpenOnDesktop;
        _composePreamble = composePreamble;
        _markFeedbackRead = markFeedbackRead;
    }

    /// <summary>Late-bind the preamble composer — set once in wiring.</summary>
    public void SetPreambleComposer(
        Func<ComposeRequest, Task<(string preamble, IReadOnlyList<string> injectedExchangeIds)>>? composePreamble,
        Action<IReadOnlyList<string>>? markFeedbackRead)
    {
        // Only sessions created after this call see the new composer, because each session
        // receives the delegate value at construction.
        _composePreamble = composePreamble;
        _markFeedbackRead = markFeedbackRead;
    }

    /// <summary>
    /// Maps every wire method name to its handler. The history and adopt commands,
    /// getSessionMessages and isHostIdle are registered with allowAnonymous set to false, and most
    /// of those also check for a loopback connection inside the handler.
    /// </summary>
    public void Register(MeshRouter router)
    {
        // The newSession, send, cancel and most per-session commands use the router's default
        // registration.
        router.Register("chat.newSession", HandleNewSession);
        router.Register("chat.send", HandleSend);
        router.Register("chat.adoptPersisted", HandleAdoptPersisted, allowAnonymous: false);
        router.Register("chat.cancel", HandleCancel);
        router.Register("chat.endSession", HandleEndSession);
        router.Register("chat.getSnapshot", HandleGetSnapshot);
        router.Register("chat.answerQuestion", HandleAnswerQuestion);
        router.Register("chat.controlResponse", HandleControlResponse);
        router.Register("chat.oneShot", HandleOneShot);
        router.Register("chat.setModel", HandleSetModel);
        router.Register("chat.rebuildContext", HandleRebuildContext);
        router.Register("chat.resetSession", HandleResetSession);
        router.Register("context.reset", HandleContextReset);
        router.Register("chat.getFileSnapshot", HandleGetFileSnapshot);
        router.Register("chat.clearFileSnapshots", HandleClearFileSnapshots);
        router.Register("session.list", HandleSessionList);
        router.Register("session.resume", HandleSessionResume);
        router.Register("chat.listSessions", HandleListSessions);
        router.Register("chat.listTeamSessions", HandleListTeamSessions);
        // Reads a transcript by live id or by canonical chat id, falling back to the history
        // store.
        router.Register("chat.getSessionMessages", HandleGetSessionMessages, allowAnonymous: false);
        // Mobile chat history (loopback-only).
        router.Register("chat.listHistory", HandleListHistory, allowAnonymous: false);
        router.Register("chat.loadHistory", HandleLoadHistory, allowAnonymous: false);
        router.Register("chat.loadHistorySince", HandleLoadHistorySince, allowAnonymous: false);
        router.Register("chat.isHostIdle", HandleIsHostIdle, allowAnonymous: false);
    }

    /// <summary>
    /// Validates the working directory, builds backend options from the params, and either creates
    /// a session or reuses the one already serving the given chatId.
    /// </summary>
    private Task<object?> HandleNewSession(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // An absent workingDirectory is allowed and stays null in the options; only a supplied
        // path that does not exist is rejected.
        var workingDirectory = OptionalString(command.Params, "workingDirectory");
        if (workingDirectory is not null && !Directory.Exists(workingDirectory))
            throw new MeshErrorException("INVALID_PARAMS", "workingDirectory does not exist: " + workingDirectory);
        // Wire-optional.
        var forwardControl = OptionalBool(command.Params, "forwardControlRequests") == true;
        var options = BuildCliBackendOptions(command.Params, workingDirectory, connection);
        var session = CreateSession(options, out var reused, forwardControlRequests: forwardControl, canonicalChatId: OptionalString(command.Params, "chatId"));
        // A reused session was announced when it was first created, so it is not announced again.
        // The reply still carries its existing working id.
        if (!reused)
            session.AnnounceCreated(command.Id);
        return Task.FromResult<object?>(new { sessionId = session.SessionId });
    }

    /// <summary>
    /// Sends one user turn. It resolves the target by live id or chat id, adopts a persisted chat
    /// when no live session exists, resolves any media, then hands everything to the session.
    /// </summary>
    private async Task<object?> HandleSend(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // sessionId = the LIVE session working key or a canonical chat id.
        var sessionId = OptionalString(command.Params, "sessionId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "Missing 'sessionId'.");
        // The text is required even when cliText is supplied; cliText is passed through as a
        // separate value.
        var text = OptionalString(command.Params, "text");
        if (string.IsNullOrWhiteSpace(text))
            throw new MeshErrorException("INVALID_PARAMS", "chat.send requires a non-empty 'text'.");

        var cliText = OptionalString(command.Params, "cliText");
        // Compared case-insensitively, so "SystemTrigger" also marks the turn as system-triggered.
        // Any other kind, or none, sends a normal turn.
        var systemTrigger = string.Equals(OptionalString(command.Params, "kind"), "systemTrigger", StringComparison.OrdinalIgnoreCase);

        // A persisted chat this service never ran is answered by lazily seeded-adopting it into
        // the registry (FindLiveByIdOrCanonical ∥ TryAdoptPersisted).
        var session = FindLiveByIdOrCanonical(sessionId)
            ?? TryAdoptPersisted(sessionId)
            ?? throw new MeshErrorException("INVALID_PARAMS", "Unknown sessionId '" + sessionId + "' — it may have ended with the host; start a new session.");

        // Mesh chat-image attach: the PWA sends metadata-only refs; resolve the bytes here.
        // Bounded (30s) so a slow/dead relay can't wedge the turn.
        var mediaRefs = OptionalMediaRefs(command.Params, "media", connection);
        // Stays null when no resolver is configured or no refs were sent; the session then
        // receives the refs alone.
        System.Collections.Generic.IReadOnlyList<FileAttachment>? attachments = null;
        // OptionalMediaRefs returns an empty list when every item is malformed, and this Count
        // check skips the resolver in that case.
        if (_mediaResolver is not null && mediaRefs is { Count: > 0 })
        {
            // The 30-second token is passed to the resolver. If the awaited call throws, the
            // handler exits before Send, so the turn is not started.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            attachments = await _mediaResolver(mediaRefs, cts.Token);
        }
        // The reply returns the session's working id, which differs from the id the caller sent
        // when it passed a canonical chat id.
        session.Send(text, command.Id, mediaRefs, attachments, cliText, systemTrigger);
        return new { ok = true, sessionId = session.SessionId };
    }

    /// <summary>
    /// Accepts only the live working id (RequireSession does no chat-id lookup) and cancels any
    /// in-flight turn with the reason "cancelled".
    /// </summary>
    private Task<object?> HandleCancel(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.Cancel("cancelled");
        return Task.FromResult<object?>(new { ok = true, sessionId = session.SessionId });
    }

    /// <summary>
    /// Removes the session from the registry first, then cancels, announces and disposes it outside
    /// the lock.
    /// </summary>
    private Task<object?> HandleEndSession(MeshCommandFrame command, MeshConnectionContext _)
    {
        var sessionId = OptionalString(command.Params, "sessionId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "Missing 'sessionId'.");
        MeshChatSession? session;
        lock (_lock)
        {
            // Because removal happens under the lock, two concurrent endSession calls cannot both
            // tear down the same session. The loser gets alreadyEnded instead of an error.
            if (!_sessions.Remove(sessionId, out session))
                return Task.FromResult<object?>(new { ok = true, sessionId, alreadyEnded = true });
        }
        session.Cancel("sessionEnded");
        session.AnnounceClosed(command.Id);
        session.Dispose();
        return Task.FromResult<object?>(new { ok = true, sessionId = session.SessionId });
    }

    /// <summary>
    /// Returns the session's snapshot, optionally only from a sequence number onward.
    /// </summary>
    private Task<object?> HandleGetSnapshot(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        long? sinceSeq = null;
        // A sinceSeq that is missing or not a JSON number is ignored, so a full snapshot is
        // returned.
        if (command.Params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("sinceSeq", out var s) && s.ValueKind == JsonValueKind.Number)
        {
            // A number that does not fit a long, such as 1.5, is rejected rather than rounded.
            if (!s.TryGetInt64(out var parsed))
                throw new MeshErrorException("INVALID_PARAMS", "'sinceSeq' must be an integer.");
            sinceSeq = parsed;
        }
        return Task.FromResult<object?>(session.Snapshot(sinceSeq));
    }

    /// <summary>
    /// Routes a reply to a pending question. With sessionId it looks up only by live id; without
    /// it, it scans all live sessions for the first one that owns the question id.
    /// </summary>
    private Task<object?> HandleAnswerQuestion(MeshCommandFrame command, MeshConnectionContext _)
    {
        var questionId = OptionalString(command.Params, "questionId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "chat.answerQuestion requires 'questionId'.");
        MeshChatSession? session = null;
        var sessionId = OptionalString(command.Params, "sessionId");
        if (sessionId is not null)
            session = FindSession(sessionId);
        else
            lock (_lock)
                session = _sessions.Values.FirstOrDefault(s => s.OwnsQuestion(questionId));
        if (session is null)
            throw new MeshErrorException("INVALID_PARAMS", "No session owns question '" + questionId + "'.");

        // `decline:true` declines the question instead of answering it.
        if (OptionalBool(command.Params, "decline") == true)
        {
            session.DeclineQuestion(questionId, OptionalString(command.Params, "errorMessage"));
            return Task.FromResult<object?>(new { ok = true, declined = true, questionId, sessionId = session.SessionId });
        }

        Dictionary<string, string>? answers = null;
        if (command.Params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("answers", out var a) && a.ValueKind == JsonValueKind.Object)
        {
            // Only string values enter the map, and non-string entries are silently dropped. For
            // example, {"q1":"yes","q2":3} yields only q1.
            answers = new Dictionary<string, string>();
            foreach (var prop in a.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String)
                    answers[prop.Name] = prop.Value.GetString() ?? "";
        }
        var answer = OptionalString(command.Params, "answer");
        // Either form suffices, and when both are present both are passed to the session. An
        // 'answers' object whose values were all dropped still counts as present.
        if (answers is null && answer is null)
            throw new MeshErrorException("INVALID_PARAMS", "chat.answerQuestion requires 'answer' (string) or 'answers' (question → answer map).");
        session.AnswerQuestion(questionId, answers, answer);
        return Task.FromResult<object?>(new { ok = true, questionId, sessionId = session.SessionId });
    }

    /// <summary>
    /// Delivers an allow or deny decision to a pending control request, located the same way
    /// questions are: by live id, or by scanning for the owner of requestId.
    /// </summary>
    private Task<object?> HandleControlResponse(MeshCommandFrame command, MeshConnectionContext _)
    {
        var requestId = OptionalString(command.Params, "requestId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "chat.controlResponse requires 'requestId'.");
        MeshChatSession? session = null;
        var sessionId = OptionalString(command.Params, "sessionId");
        if (sessionId is not null)
            session = FindSession(sessionId);
        else
            lock (_lock)
                session = _sessions.Values.FirstOrDefault(s => s.OwnsControlRequest(requestId));
        if (session is null)
            throw new MeshErrorException("INVALID_PARAMS", "No session owns control request '" + requestId + "'.");
        var behavior = OptionalString(command.Params, "behavior");
        // The match is exact and case-sensitive, so "Allow" or a missing behavior is rejected.
        if (behavior != "allow" && behavior != "deny")
            throw new MeshErrorException("INVALID_PARAMS", "chat.controlResponse 'behavior' must be 'allow' or 'deny'.");
        var toolUseId = OptionalString(command.Params, "toolUseId");
        var denyMessage = OptionalString(command.Params, "errorMessage");
        // Validated as a JSON object here so it can't inject non-object content into
        // the control_response payload.
        var updatedInputJson = OptionalString(command.Params, "updatedInputJson");
        if (updatedInputJson is not null)
        {
            try
            {
                // The MeshErrorException thrown inside this try is not a JsonException, so it
                // passes through the catch with its own message.
                using var doc = JsonDocument.Parse(updatedInputJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new MeshErrorException("INVALID_PARAMS", "chat.controlResponse 'updatedInputJson' must be a JSON object.");
                // Re-serialized compactly, so the session receives normalized JSON of the parsed
                // object rather than the caller's raw string.
                updatedInputJson = JsonSerializer.Serialize(doc.RootElement, JsonDefaults.CompactOptions);
            }
            catch (JsonException)
            {
                throw new MeshErrorException("INVALID_PARAMS", "chat.controlResponse 'updatedInputJson' is not valid JSON.");
            }
        }
        // ok reflects whether the session reported delivery, so a request that was already settled
        // can produce ok: false without an error.
        var delivered = session.RespondToControlRequest(requestId, behavior, updatedInputJson, toolUseId, denyMessage);
        return Task.FromResult<object?>(new { ok = delivered, requestId, sessionId = session.SessionId });
    }

    /// <summary>
    /// Runs a single request on the session's backend with an optional system prompt and model,
    /// bounded by a 120-second token, and replies with the response text.
    /// </summary>
    private async Task<object?> HandleOneShot(MeshCommandFrame command, MeshConnectionContext _)
    {
        var text = OptionalString(command.Params, "text");
        if (string.IsNullOrWhiteSpace(text))
            throw new MeshErrorException("INVALID_PARAMS", "chat.oneShot requires a non-empty 'text'.");
        var session = RequireSession(command.Params);
        var systemPrompt = OptionalString(command.Params, "systemPrompt");
        var model = OptionalString(command.Params, "model");
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
        var response = await session.OneShotAsync(text, systemPrompt, model, cts.Token);
        return new { text = response };
    }

    /// <summary>
    /// The model string is passed through as-is and echoed back. It is not validated against any
    /// list here.
    /// </summary>
    private Task<object?> HandleSetModel(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        var model = OptionalString(command.Params, "model");
        if (string.IsNullOrWhiteSpace(model))
            throw new MeshErrorException("INVALID_PARAMS", "chat.setModel requires a non-empty 'model'.");
        session.SetModel(model);
        return Task.FromResult<object?>(new { model });
    }

    /// <summary>
    /// Both rebuild and reset act only on the live session named by the working id; the session
    /// defines what each does.
    /// </summary>
    private Task<object?> HandleRebuildContext(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.RebuildContextWithReseed();
        return Task.FromResult<object?>(new { ok = true });
    }

    private Task<object?> HandleResetSession(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.ResetSession();
        return Task.FromResult<object?>(new { ok = true });
    }

    /// <summary>
    /// Archives the session's visible transcript and reports the resulting state.
    /// </summary>
    private Task<object?> HandleContextReset(MeshCommandFrame command, MeshConnectionContext _)
    {
        // `confirm` is REQUIRED — a stray or replayed context.reset over mesh must not archive
        // the caller's own chat.
        var session = RequireSession(command.Params);
        if (OptionalBool(command.Params, "confirm") != true)
            throw new MeshErrorException("INVALID_PARAMS", "context.reset requires {\"confirm\": true} — it archives the whole visible transcript (still recoverable) and clears the running summary.");
        // The reset state is read after the reset, so archivedMessages and the version describe
        // the outcome. wasProcessing is the inverse of the idle flag read at that moment.
        session.ResetVisibleContext();
        var (archivedMessages, newVersion, idle) = session.SnapshotContextResetState();
        return Task.FromResult<object?>(new
        {
            archivedMessages,
            wasProcessing = !idle,
            contextSignalVersion = newVersion,
            chatId = session.CanonicalChatId ?? session.SessionId,
        });
    }

    /// <summary>
    /// Returns the session's stored content for one file path; the session decides what a missing
    /// snapshot yields.
    /// </summary>
    private Task<object?> HandleGetFileSnapshot(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        var filePath = OptionalString(command.Params, "filePath");
        if (string.IsNullOrWhiteSpace(filePath))
            throw new MeshErrorException("INVALID_PARAMS", "chat.getFileSnapshot requires a non-empty 'filePath'.");
        return Task.FromResult<object?>(new { content = session.GetFileSnapshot(filePath) });
    }

    private Task<object?> HandleClearFileSnapshots(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.ClearFileSnapshots();
        return Task.FromResult<object?>(new { ok = true });
    }

    /// <summary>
    /// Lists every live session, team ones included, oldest first by creation time, with the CLI
    /// resume key alongside the working id.
    /// </summary>
    private Task<object?> HandleSessionList(MeshCommandFrame command, MeshConnectionContext _)
    {
        lock (_lock)
        {
            var infos = _sessions.Values.OrderBy(s => s.CreatedAt)
                .Select(s => new { sessionId = s.SessionId, cliSessionId = s.CliSessionId, workingDirectory = s.WorkingDirectory, createdAt = s.CreatedAt.ToString("O"), inFlight = s.InFlight })
                .ToList();
            return Task.FromResult<object?>(new { sessions = infos });
        }
    }

    /// <summary>
    /// Creates a backend restored to the given CLI session, or reuses the live session already
    /// bound to chatId.
    /// </summary>
    private Task<object?> HandleSessionResume(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // cliSessionId = the CLI --resume value. The PWA calls this to continue a persisted chat —
        // start a new backend and RestoreSession(cliSessionId) so the CLI picks up where it left off.
        var cliSessionId = OptionalString(command.Params, "cliSessionId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "session.resume requires 'cliSessionId' (the CLI --resume key).");
        var workingDirectory = OptionalString(command.Params, "workingDirectory");
        if (workingDirectory is not null && !Directory.Exists(workingDirectory))
            throw new MeshErrorException("INVALID_PARAMS", "workingDirectory does not exist: " + workingDirectory);
        var options = BuildCliBackendOptions(command.Params, workingDirectory, connection);
        // CreateSession throws if another live session already holds this CLI id. When chatId
        // matches a live session, that session is returned as reused.
        MeshChatSession session = CreateSession(options, out var reused, cliSessionId,
            canonicalChatId: OptionalString(command.Params, "chatId"));
        if (!reused)
            session.AnnounceCreated(command.Id);
        // A reused session may carry its own CLI id; the requested one is reported only when the
        // session has none.
        var effectiveCliId = session.CliSessionId ?? cliSessionId;
        return Task.FromResult<object?>(new { sessionId = session.SessionId, cliSessionId = effectiveCliId });
    }

    /// <summary>
    /// Builds the chat catalog by merging non-team live sessions with stored chats, newest activity
    /// first.
    /// </summary>
    private Task<object?> HandleListSessions(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // The shared chat catalog. Metadata only, no message bodies. workingDirectory ships over
        // mesh only at loopback trust.
        static DateTime Utc(DateTime dt) => dt == default ? dt : dt.ToUniversalTime();
        // Working directories are included only for loopback-paired callers; paired remote callers
        // get null.
        bool useDesktopPaths = connection.AuthKind == MeshAuthKind.LoopbackPaired;
        var all = new List<(DateTime recency, object entry)>();
        var liveIds = new HashSet<string>(StringComparer.Ordinal);
        lock (_lock)
        {
            foreach (var s in _sessions.Values)
            {
                if (s.TeamRole is not null) continue; // hidden teammates
                // Collects the canonical ids of live chats so the stored copy of the same chat is
                // skipped below. A live session without a canonical id is listed by its working
                // id.
                if (s.CanonicalChatId is { } cid) liveIds.Add(cid);
                var lastAct = s.LastUserAt;
                var created = Utc(s.CreatedAt);
                // LastActivityAt is a string. If it does not parse as a round-trip date, recency
                // falls back to the creation time, so sessions without activity still sort.
                var recency = DateTime.TryParse(s.LastActivityAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var la) ? la.ToUniversalTime() : created;
                all.Add((recency, new
                {
                    chatId = s.CanonicalChatId ?? s.SessionId,
                    id = s.SessionId,
                    workingDirectory = useDesktopPaths ? s.WorkingDirectory : null,
                    createdAt = created.ToString("O"),
                    lastActivityAt = recency.ToString("O"),
                    inFlight = s.InFlight,
                    messageCount = s.MessageCount,
                    title = s.DeriveTitle(),
                    lastUserPreview = lastAct,
                    isGeneral = GeneralChatService.IsGeneralChatId(s.CanonicalChatId),
                }));
            }
        }
        // Stored entries carry no working directory and are never reported as in flight.
        if (_history is not null)
        {
            foreach (var h in _history.ListAll())
            {
                if (h.TeamRole is not null) continue;
                // Without this skip the same chat would appear twice, once live and once stored.
                if (liveIds.Contains(h.Id)) continue; // live session above owns the same id
                var recency = Utc(h.UpdatedAt);
                all.Add((recency, new
                {
                    id = h.Id,
                    title = h.Title,
                    createdAt = (h.CreatedAt == default ? recency : Utc(h.CreatedAt)).ToString("O"),
                    lastActivityAt = recency.ToString("O"),
                    messageCount = h.MessageCount,
                    inFlight = false,
                    lastUserPreview = (string?)null,
                    isGeneral = h.IsGeneral,
                }));
            }
        }
        // Sorting by recency descending interleaves live and stored chats. For example, a stored
        // chat updated at 10:05 sorts above a live one last active at 10:00.
        var ordered = all.OrderByDescending(e => e.recency).Select(e => e.entry).ToList();
        return Task.FromResult<object?>(new { sessions = ordered });
    }

    /// <summary>
    /// Lists only live sessions that have a team role, newest created first. These are the sessions
    /// HandleListSessions hides.
    /// </summary>
    private Task<object?> HandleListTeamSessions(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // Live sessions carrying a teamRole ONLY.
        bool useDesktopPaths = connection.AuthKind == MeshAuthKind.LoopbackPaired;
        var teammates = new List<(DateTime recency, object entry)>();
        lock (_lock)
        {
            foreach (var s in _sessions.Values)
            {
                if (s.TeamRole is not { } role) continue;
                teammates.Add((s.CreatedAt, new
                {
                    id = s.SessionId,
                    teamRole = role,
                    title = s.DeriveTitle(),
                    inFlight = s.InFlight,
                    messageCount = s.MessageCount,
                    createdAt = s.CreatedAt.ToString("O"),
                    lastUserPreview = s.LastUserAt,
                    workingDirectory = useDesktopPaths ? s.WorkingDirectory : null,
                }));
            }
        }
        var ordered = teammates.OrderByDescending(e => e.recency).Select(e => e.entry).ToList();
        return Task.FromResult<object?>(new { sessions = ordered });
    }

    /// <summary>
    /// Serves one page of a transcript. A live session answers first; otherwise the history store
    /// is read in one of three modes: since a sequence number, newest page, or page before an
    /// index.
    /// </summary>
    private Task<object?> HandleGetSessionMessages(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Mobile chat: load a chat's transcript on re-attach. sessionId may be a live id OR a
        // canonical chat id. Paged — limit clamped, beforeIndex exclusive.
        var id = OptionalString(command.Params, "sessionId") ?? OptionalString(command.Params, "chatId");
        if (string.IsNullOrEmpty(id)) throw new MeshErrorException("INVALID_PARAMS", "Missing 'sessionId'.");
        // A missing or non-Int32 limit becomes 30, and the result is clamped to 1..100. For
        // example, 500 becomes 100 and 0 becomes 1.
        int limit = System.Math.Clamp(OptionalInt(command.Params, "limit") ?? 30, 1, 100);
        // A negative beforeIndex becomes 0, which yields an empty older page.
        int? beforeIndex = OptionalInt(command.Params, "beforeIndex") is { } bi ? System.Math.Max(0, bi) : null;
        // Resolved UNDER the registry lock.
        MeshChatSession? liveResolved;
        // Uses the same two-step lookup as FindLiveByIdOrCanonical, inlined so both steps share
        // one lock acquisition.
        lock (_lock) liveResolved = _sessions.GetValueOrDefault(id) ?? _sessions.Values.FirstOrDefault(s => string.Equals(s.CanonicalChatId, id, StringComparison.Ordinal));
        // For a live chat, sinceSeq is ignored and paging is delegated to the session.
        if (liveResolved is { } s)
        {
            var page = s.GetTranscriptPage(limit, beforeIndex);
            var messages = new List<object>(page.Messages.Count);
            for (int i = 0; i < page.Messages.Count; i++)
            {
                var m = page.Messages[i];
                // Each message gets an index-based id built from the page's start index plus its
                // offset in the page.
                messages.Add(new { messageId = LiveMessageId(m.Ts, m.Role, page.StartIndex + i), role = m.Role, text = m.Text, ts = m.Ts });
            }
            return Task.FromResult<object?>(new { sessionId = s.SessionId, messages, total = page.Total, hasMore = page.HasMore, startIndex = page.StartIndex, inFlight = s.InFlight, hostIdle = false });
        }
        long? sinceSeqL = null;
        if (command.Params is { ValueKind: JsonValueKind.Object } ph
            && ph.TryGetProperty("sinceSeq", out var sq) && sq.ValueKind == JsonValueKind.Number)
        {
            if (!sq.TryGetInt64(out var parsedL)) throw new MeshErrorException("INVALID_PARAMS", "'sinceSeq' must be an integer.");
            sinceSeqL = parsedL;
        }
        // Reached only when no live session matches; an id unknown to the store ends in the error
        // at the bottom.
        if (_history is not null && _history.Exists(id))
        {
            if (sinceSeqL.HasValue)
            {
                var (msgs, totalL) = _history.GetMessagesSinceWithTotal(id, sinceSeqL.Value);
                int total = (int)totalL;
                // Assumes the returned messages are the tail of the chat. For example, total 40
                // with 5 new messages gives baseIndex 35 and hasMore true.
                int baseIndex = System.Math.Max(0, total - msgs.Count);
                var list = new List<object>(msgs.Count);
                for (int i = 0; i < msgs.Count; i++) list.Add(MeshMessageDto.Map(msgs[i], baseIndex + i));
                return Task.FromResult<object?>(new { sessionId = id, messages = list, total, hasMore = baseIndex > 0, startIndex = baseIndex, inFlight = false, hostIdle = false });
            }
            if (beforeIndex is null)
            {
                // "Newest page" (limit, no beforeIndex).
                var (tail, totalL) = _history.LoadTailWithTotal(id, limit);
                int total = (int)totalL;
                int startIdx = System.Math.Max(0, total - tail.Count);
                var list = new List<object>(tail.Count);
                for (int i = 0; i < tail.Count; i++)
                {
                    var m = tail[i];
                    list.Add(MeshMessageDto.Map(m, startIdx + i));
                }
                return Task.FromResult<object?>(new { sessionId = id, messages = list, total, hasMore = startIdx > 0, startIndex = startIdx, inFlight = false, hostIdle = false });
            }
            // Older page (beforeIndex).
            var entry = _history.Load(id);
            if (entry is not null)
            {
                int total = entry.Messages.Count;
                // beforeIndex is exclusive and capped at the total. For example, total 50,
                // beforeIndex 40 and limit 30 give messages 10..39 with hasMore true.
                int end = System.Math.Min(beforeIndex.Value, total);
                int start = System.Math.Max(0, end - limit);
                var list = new List<object>(end - start);
                for (int i = start; i < end; i++)
                {
                    var m = entry.Messages[i];
                    list.Add(MeshMessageDto.Map(m, i));
                }
                return Task.FromResult<object?>(new { sessionId = id, messages = list, total, hasMore = start > 0, startIndex = start, inFlight = false, hostIdle = false });
            }
        }
        // Also reached when the store reports the id exists but Load returns null.
        throw new MeshErrorException("INVALID_PARAMS", "Unknown sessionId '" + id + "' — it may have ended with the host; start a new session.");
    }

    /// <summary>
    /// A LIVE chat's message id: the timestamp's ticks (hex), an assistant bit and the
    /// message's position.
    /// </summary>
    private static string LiveMessageId(string ts, string role, int index)
    {
        // An unparseable timestamp contributes 0 ticks, so the id still forms but relies on role
        // and index for uniqueness.
        var ticksL = System.DateTime.TryParse(ts, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dtL) ? dtL.Ticks : 0L;
        int bitL = string.Equals(role, "assistant", System.StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // Ticks are written in lowercase hex. For example, a user message at index 5 with an
        // unparseable ts becomes "0-0-5", and an assistant one becomes "0-1-5".
        return $"{ticksL:x}-{bitL}-{index}";
    }

    /// <summary>
    /// Loopback-only list of stored chats with project paths. When no store is configured it
    /// returns an empty list rather than an error.
    /// </summary>
    private Task<object?> HandleListHistory(MeshCommandFrame command, MeshConnectionContext connection)
    {
        if (connection.AuthKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "chat.listHistory is loopback-only.");
        if (_history is null) return Task.FromResult<object?>(new { chats = Array.Empty<object>() });
        var history = _history.ListAll().Select(s => new
        {
            id = s.Id, title = s.Title, projectPath = s.ProjectPath,
            createdAt = s.CreatedAt.ToString("O"), updatedAt = s.UpdatedAt.ToString("O"),
            messageCount = s.MessageCount,
        }).ToList();
        return Task.FromResult<object?>(new { chats = history });
    }

    /// <summary>
    /// Loopback-only read of one stored chat, returned as a JSON string of the whole entry.
    /// </summary>
    private Task<object?> HandleLoadHistory(MeshCommandFrame command, MeshConnectionContext connection)
    {
        if (connection.AuthKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "chat.loadHistory is loopback-only.");
        var chatId = OptionalString(command.Params, "chatId");
        if (string.IsNullOrEmpty(chatId)) throw new MeshErrorException("INVALID_PARAMS", "chat.loadHistory requires 'chatId'.");
        if (_history is null) throw new MeshErrorException("INTERNAL", "history store unavailable");
        var (entry, status) = _history.LoadWithStatus(chatId);
        // PARTIAL GUARD: a partial chat read refuses to ferry — a caller fed a cut transcript
        // could silently truncate the chat.
        if (status == ChatLoadStatus.Partial || entry?.IsPartial == true)
        {
            CoreDiagnostics.Log("HISTORY_PARTIAL", $"chat.loadHistory: refusing to serve chat '{chatId}' — it loaded PARTIAL and the marker cannot ride the wire.");
            throw new MeshErrorException("CHAT_PARTIALLY_UNREADABLE",
                "This chat's stored history could not be read in full; the caller must read it locally so the partial-load guard applies.");
        }
        // A missing entry is reported as "damaged" only when the store said so; any other
        // non-partial status is reported as "absent".
        if (entry is null) return Task.FromResult<object?>(new { entry = (string?)null, status = status == ChatLoadStatus.Damaged ? "damaged" : "absent" });
        var payload = JsonSerializer.Serialize(entry, JsonDefaults.Options);
        return Task.FromResult<object?>(new
        {
            entry = payload,
            status = "ok",
        });
    }

    /// <summary>
    /// Loopback-only incremental read: returns messages newer than sinceSeq plus head metadata. The
    /// cheap checks run first so an unchanged chat costs no body read.
    /// </summary>
    private Task<object?> HandleLoadHistorySince(MeshCommandFrame command, MeshConnectionContext connection)
    {
        if (connection.AuthKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "chat.loadHistorySince is loopback-only.");
        var chatId = OptionalString(command.Params, "chatId");
        if (string.IsNullOrEmpty(chatId)) throw new MeshErrorException("INVALID_PARAMS", "chat.loadHistorySince requires 'chatId'.");
        // Unlike chat.getSnapshot, sinceSeq is mandatory here, and a non-number is an error rather
        // than being ignored.
        if (command.Params is not { ValueKind: JsonValueKind.Object } p || !p.TryGetProperty("sinceSeq", out var sq) || sq.ValueKind != JsonValueKind.Number)
            throw new MeshErrorException("INVALID_PARAMS", "chat.loadHistorySince requires 'sinceSeq'.");
        if (!sq.TryGetInt64(out var sinceSeq))
            throw new MeshErrorException("INVALID_PARAMS", "'sinceSeq' must be an integer.");
        if (_history is null) throw new MeshErrorException("INTERNAL", "history store unavailable");
        // Watermark: cheap probes first — an UNCHANGED chat's reconcile tick pays only the exists
        // check and the max-seq read.
        if (!_history.Exists(chatId))
            return Task.FromResult<object?>(new { chatId, total = 0L, entry = (string?)null });
        var maxSeq = _history.GetMaxSeq(chatId);
        // Nothing newer than the caller's watermark. The reply carries no messages, but it still
        // refreshes the running summary from the head file when head metadata exists.
        if (maxSeq <= sinceSeq)
        {
            // An empty since serve still delivers the head state. Head file only: no body read.
            ChatHeadMeta? headless = _history.GetHeadMeta(chatId, true);
            if (headless is not { } h)
                return Task.FromResult<object?>(new { chatId, total = maxSeq, entry = (string?)null });
            return Task.FromResult<object?>(new
            {
                chatId,
                total = maxSeq,
                runningContextSummary = h.RunningContextSummary,
                contextSummaryHead = h.LastSummarizedIndex,
                entry = (string?)null,
            });
        }
        // Only reached when maxSeq exceeds sinceSeq. Messages are shipped as a JSON string, and
        // count is the store's own total for the tail.
        var (tailMessages, tailIdTotal, headMeta) = _history.GetMessagesSinceWithHead(chatId, sinceSeq);
        var tailMessageJson = JsonSerializer.Serialize(tailMessages, JsonDefaults.Options);
        // Despite its name, this is the highest sequence seen, taken from the head's last assigned
        // seq and the tail's max Seq. For example, head 14 with tail max 12 gives 14.
        var tailCount = Math.Max(headMeta?.LastAssignedSeq ?? 0L, tailMessages.Count > 0 ? tailMessages.Max(m => m.Seq) : 0L);
        // Without head metadata, the reply omits lastAssignedSeq and the summary fields but keeps
        // the same total and messages.
        if (headMeta is not { } hm)
        {
            return Task.FromResult<object?>(new
            {
                chatId,
                total = Math.Max(maxSeq, tailCount),
                count = tailIdTotal,
                messages = tailMessageJson,
            });
        }

        return Task.FromResult<object?>(new
        {
            chatId,
            total = Math.Max(maxSeq, tailCount),
            lastAssignedSeq = hm.LastAssignedSeq,
            runningContextSummary = hm.RunningContextSummary,
            contextSummaryHead = hm.LastSummarizedIndex,
            count = tailIdTotal,
            messages = tailMessageJson,
        });
    }

    /// <summary>
    /// Counts in-flight sessions under the lock so idle and the count come from one consistent view
    /// of the registry.
    /// </summary>
    private Task<object?> HandleIsHostIdle(MeshCommandFrame command, MeshConnectionContext connection)
    {
        // Registry-derived, loopback-only.
        if (connection.AuthKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "chat.isHostIdle is loopback-only.");
        lock (_lock)
        {
            var inFlight = _sessions.Values.Count(s => s.InFlight);
            return Task.FromResult<object?>(new { idle = inFlight == 0, inFlight });
        }
    }

    /// <summary>
    /// The same check as chat.isHostIdle, offered to in-process callers without any auth check.
    /// </summary>
    public bool IsAnySessionInFlight()
    {
        lock (_lock)
            return _sessions.Values.Any(s => s.InFlight);
    }

    /// <summary>
    /// Only sessions created after this call get their active task armed; existing sessions are not
    /// revisited.
    /// </summary>
    public void SetActiveTaskLookup(Func<string, TaskSpec?>? lookup)
    {
        _activeTaskLookup = lookup;
    }

    /// <summary>Arm the active task at chat-open — no-op unless this host runs a lookup AND the
    /// chat resolves an active task.</summary>
    private void MaybeArmActiveTaskPreamble(MeshChatSession session)
    {
        // Copied to a local so a concurrent SetActiveTaskLookup(null) cannot null it between the
        // check and the call.
        var lookup = _activeTaskLookup;
        if (lookup is null) return;
        var id = session.CanonicalChatId;
        // Team sessions and sessions without a canonical chat id never get the active-task
        // preamble.
        if (id is not { Length: > 0 } || session.TeamRole is not null) return;
        var spec = lookup(id);
        // Done and Abandoned tasks are not armed; any other status is.
        if (spec is null or { Status: QuaraLia.Core.Models.TaskStatus.Done or QuaraLia.Core.Models.TaskStatus.Abandoned }) return;
        var block = TaskPreambleFormatter.Build(spec);
        if (string.IsNullOrEmpty(block)) return;
        // Queued on the session rather than sent, so it rides along with the session's next turn.
        session.AppendPendingPreamble("<active-task>\n" + block + "\n</active-task>");
        CoreDiagnostics.Log("MESH", $"First-turn active task armed for chat '{id}': {spec.Title} [{spec.Status}].");
    }

    /// <summary>
    /// Builds a backend and session first, then decides under the lock whether to insert it, reuse
    /// an existing session for the same chat, or fail. Any losing session is disposed before
    /// returning or throwing.
    /// </summary>
    private MeshChatSession CreateSession(CliBackendOptions options, out bool reused, string? resumeCliSessionId = null,
        bool forwardControlRequests = false, string? canonicalChatId = null)
    {
        reused = false;
        var backend = _richFactory(options);
        if (resumeCliSessionId is not null)
            backend.RestoreSession(resumeCliSessionId);
        // The working id is "s-" plus the first 12 of the GUID's 32 hex digits, for example
        // "s-3f2a9c0b1d4e".
        string id = "s-" + Guid.NewGuid().ToString("N")[..12];
        var session = new MeshChatSession(id, options.WorkingDirectory, backend, _hub, _identity.MachineId, forwardControlRequests,
            null, canonicalChatId, _history, options.TeamRole, null,
            cid => OnCanonicalTurnCompleted?.Invoke(cid),
            _composePreamble, _markFeedbackRead);
        // Usage is attributed to the canonical chat id when one is given, otherwise to the working
        // id.
        RecordTurnUsage(backend, canonicalChatId ?? id, options.WorkingDirectory);
        MeshChatSession? dedupeWinner = null;
        bool insertWon = false;
        Exception? dedupeError = null;
        lock (_lock)
        {
            // Checked first, so a service disposed mid-call rejects the new session instead of
            // storing it past Dispose.
            if (_disposed) dedupeError = new ObjectDisposedException(nameof(MeshChatService));
            // Atomic CLI-id dedupe — two OPENs on the same persisted chat must not ship two
            // divergent live sessions.
            else if (resumeCliSessionId is not null
                     && _sessions.Values.FirstOrDefault(s => string.Equals(s.CliSessionId, resumeCliSessionId, StringComparison.Ordinal)) is { } existingByCli)
                dedupeError = new MeshErrorException("INVALID_PARAMS", $"CLI session '{resumeCliSessionId}' is already attached to live session '{existingByCli.SessionId}'; end it first or use that session.");
            // A chat that already has a live session reuses it.
            else if (canonicalChatId is not null
                     && _sessions.Values.FirstOrDefault(s => string.Equals(s.CanonicalChatId, canonicalChatId, StringComparison.Ordinal)) is { } prior)
                dedupeWinner = prior;
            else
            {
                // Inserted only when neither dedupe rule matched. Arming and any disposal of a
                // loser happen after the lock is released.
                _sessions[id] = session;
                insertWon = true;
            }
        }
        if (insertWon)
        {
            // Only a newly inserted session is armed; a reused one is returned unchanged.
            MaybeArmActiveTaskPreamble(session);
            return session;
        }
        // Reached for both a reuse and an error, so the freshly built backend never outlives this
        // call.
        session.Dispose();
        if (dedupeWinner is not null)
        {
            reused = true;
            return dedupeWinner;
        }
        // Non-null here because each branch that leaves insertWon false sets either dedupeWinner
        // or dedupeError.
        throw dedupeError!;
    }

    /// <summary>Each turn the session's CLI finishes is recorded in <see cref="TokenStats"/> as a UserTurn of the chat.</summary>
    private void RecordTurnUsage(ICliChatBackend backend, string chatId, string? workingDirectory) =>
        backend.OnCompleted += r => TokenStats?.Record(chatId, null, workingDirectory ?? "", Path.GetFileName(workingDirectory), r.Model, r);

    /// <summary>
    /// Lazy-adopt mode: the desktop-open guard applies, control requests are not forwarded, and a
    /// chat absent from the store returns null.
    /// </summary>
    private MeshChatSession? TryAdoptPersisted(string sessionId) =>
        BuildOrReuseSeededSession(sessionId, true, false, null, out _);

    /// <summary>
    /// Seeded adopt of a persisted chat: a live session whose transcript is seeded from the
    /// canonical store and whose first turn carries the conversation as a context preamble.
    /// Reuses a live session already serving the chat.
    /// </summary>
    private MeshChatSession? BuildOrReuseSeededSession(string chatId, bool applyOpenElsewhereGuard, bool forwardControlRequests,
        string? establishWorkingDirectory, out bool reused)
    {
        // Two modes. Lazy adopt (from chat.send) refuses chats that are missing or open on the
        // desktop, while establish (from chat.adoptPersisted) creates a fresh session for a
        // missing chat.
        reused = false;
        if (_history is null) return null;
        var entry = _history.Load(chatId);
        if (entry is null)
        {
            // Only lazy adopt returns null here. Establish mode goes on to create an empty live
            // session under that chat id.
            if (applyOpenElsewhereGuard) return null;
            // A supplied directory that does not exist is dropped silently, so the session runs
            // without a working directory instead of failing.
            var establishDir = !string.IsNullOrEmpty(establishWorkingDirectory) && Directory.Exists(establishWorkingDirectory)
                ? establishWorkingDirectory
                : null;
            return CreateSession(new CliBackendOptions { WorkingDirectory = establishDir }, out reused, null, forwardControlRequests, chatId);
        }
        // Refused in both modes, and before any live-session reuse check, so a partially read chat
        // is never continued from this path.
        if (entry.IsPartial)
        {
            CoreDiagnostics.Log("HISTORY_PARTIAL", $"Refusing to adopt chat '{chatId}' — the canon store returned a PARTIAL transcript ({entry.Messages.Count} message(s)); continuing it would truncate the stored history.");
            throw new MeshErrorException("CHAT_PARTIALLY_UNREADABLE",
                "This chat's stored history could not be read in full, so it cannot be continued here — continuing it would permanently truncate the saved transcript.");
        }
        // Only lazy adopt asks whether the desktop has the chat open; a missing callback counts as
        // not open.
        if (applyOpenElsewhereGuard && (_isChatOpenOnDesktop?.Invoke(chatId) ?? false))
            throw new MeshErrorException("CHAT_OPEN_ELSEWHERE",
                "This chat is currently open in the desktop app; sending from the PWA is unavailable while it stays open there.");
        // The preamble is built outside the lock from the stored messages and running summary, and
        // is armed for the new session's first turn.
        var contextPreamble = MeshConversationHistoryBuilder.Build(entry.Messages, entry.RunningContextSummary, entry.LastSummarizedIndex, false);
        var projectPath = entry.ProjectPath;
        // A stored project path that no longer exists on disk is replaced by null rather than
        // failing the adopt.
        var workingDirectory = !string.IsNullOrEmpty(projectPath) && Directory.Exists(projectPath) ? projectPath : null;
        var options = new CliBackendOptions { WorkingDirectory = workingDirectory };
        MeshChatSession session;
        lock (_lock)
        {
            // After Dispose this returns null, which chat.send reports as an unknown session and
            // chat.adoptPersisted as unavailable.
            if (_disposed) return null;
            // Checked under the same lock as the insert below, so two concurrent adopts of one
            // chat end with a single live session.
            var existing = _sessions.Values.FirstOrDefault(s => string.Equals(s.CanonicalChatId, chatId, StringComparison.Ordinal));
            if (existing is not null)
            {
                reused = true;
                return existing;
            }
            var backend = _richFactory(options);
            string id = "s-" + Guid.NewGuid().ToString("N")[..12];
            session = new MeshChatSession(id, workingDirectory, backend, _hub, _identity.MachineId, forwardControlRequests,
                null, chatId, _history, null, entry.CreatedAt == default ? default(DateTime?) : entry.CreatedAt,
                cid => OnCanonicalTurnCompleted?.Invoke(cid),
                _composePreamble, _markFeedbackRead);
            RecordTurnUsage(backend, chatId, workingDirectory);
            // Seeding and arming the preamble happen before the session is inserted, so no other
            // handler can send to it before it holds the stored transcript.
            session.SeedAdoptedTranscript(entry);
            session.SetPendingContextPreamble(contextPreamble);
            _sessions[id] = session;
            CoreDiagnostics.Log("MESH", $"Seeded-adopt {(applyOpenElsewhereGuard ? "lazy-adopted" : "established")} persisted chat '{chatId}' as live session '{id}' ({entry.Messages.Count} prior messages).");
        }
        // Runs outside the lock. The task block is appended after the context preamble set above.
        MaybeArmActiveTaskPreamble(session);
        return session;
    }

    /// <summary>
    /// Loopback-only explicit adopt: establishes or reuses a live session for a stored chat,
    /// forwarding control requests.
    /// </summary>
    private Task<object?> HandleAdoptPersisted(MeshCommandFrame command, MeshConnectionContext connection)
    {
        if (connection.AuthKind != MeshAuthKind.LoopbackPaired)
            throw new MeshErrorException("UNAUTHORIZED", "chat.adoptPersisted is loopback-only.");
        var chatId = OptionalString(command.Params, "chatId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "chat.adoptPersisted requires 'chatId'.");
        var workingDirectory = OptionalString(command.Params, "workingDirectory");
        // Returns null only when there is no history store or the service is disposed; both are
        // reported as METHOD_UNAVAILABLE.
        var session = BuildOrReuseSeededSession(chatId, false, true, workingDirectory, out var reused)
            ?? throw new MeshErrorException("METHOD_UNAVAILABLE", "chat.adoptPersisted is unavailable on this host (no canonical chat store).");
        if (!reused)
            session.AnnounceCreated(command.Id);
        return Task.FromResult<object?>(new { sessionId = session.SessionId });
    }

    /// <summary>
    /// In-process listing of every live session, team ones included, oldest first.
    /// </summary>
    public IReadOnlyList<MeshSessionSummary> SnapshotSessions()
    {
        lock (_lock)
        {
            return _sessions.Values.OrderBy(s => s.CreatedAt)
                .Select(s => new MeshSessionSummary(s.SessionId, s.DeriveTitle(), s.WorkingDirectory, s.InFlight, s.MessageCount, s.LastUserAt))
                .ToList();
        }
    }

    /// <summary>
    /// In-process view of all live sessions with a flag marking team sessions; the order follows
    /// the dictionary.
    /// </summary>
    public IReadOnlyList<MeshLiveActivitySession> SnapshotLiveActivity()
    {
        lock (_lock)
        {
            return _sessions.Values
                .Select(s => new MeshLiveActivitySession(s.SessionId, s.WorkingDirectory, s.InFlight, s.TeamRole is not null, s.DeriveTitle()))
                .ToList();
        }
    }

    /// <summary>
    /// Used by most per-session commands, so those accept only the live working id, not a canonical
    /// chat id.
    /// </summary>
    private MeshChatSession RequireSession(JsonElement? @params)
    {
        // sessionId = the LIVE session working key (returned by chat.newSession); distinct
        // from cliSessionId = the CLI resume key (session.list reports it).
        string sessionId = OptionalString(@params, "sessionId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "Missing 'sessionId'.");
        return FindSession(sessionId)
            ?? throw new MeshErrorException("INVALID_PARAMS", "Unknown sessionId '" + sessionId + "' — it may have ended with the host; start a new session.");
    }

    /// <summary>
    /// Exact ordinal match on the working id only.
    /// </summary>
    private MeshChatSession? FindSession(string sessionId)
    {
        lock (_lock)
            return _sessions.GetValueOrDefault(sessionId);
    }

    /// <summary>Resolves on either the LIVE working key (`s-…`) OR the canonical chat id.</summary>
    private MeshChatSession? FindLiveByIdOrCanonical(string id)
    {
        // The working-id match wins. Otherwise the first session whose canonical id matches is
        // returned.
        lock (_lock)
            return _sessions.GetValueOrDefault(id)
                ?? _sessions.Values.FirstOrDefault(s => string.Equals(s.CanonicalChatId, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Reaches the registry by working id only.
    /// </summary>
    internal MeshChatSession? GetSessionForTest(string sessionId) => FindSession(sessionId);

    /// <summary>
    /// The chat's LIVE session context view on THIS host, resolved by live id or canonical chat
    /// id. Null if the chat has no live session here.
    /// </summary>
    public QuaraLia.Core.Abstractions.IContextReadSession? TryGetContextReadSession(string chatId)
    {
        // Empty ids short-circuit to null without taking the lock.
        if (string.IsNullOrEmpty(chatId)) return null;
        return FindLiveByIdOrCanonical(chatId)?.SnapshotContextRead();
    }

    /// <summary>True while THIS chat's live session has an in-flight turn.
    /// Same dual lookup as <see cref="TryGetContextReadSession"/>.</summary>
    public bool IsChatProcessing(string chatId)
    {
        // A chat with no live session on this host reports false, even if it exists in the store.
        if (string.IsNullOrEmpty(chatId)) return false;
        return FindLiveByIdOrCanonical(chatId)?.InFlight ?? false;
    }

    /// <summary>
    /// Queue an `&lt;active-task&gt;` section as a pending preamble on the chat's live session.
    /// False = not a live chat on this host.
    /// </summary>
    public bool TryAppendTaskPreamble(string chatId, string section)
    {
        // Unlike MaybeArmActiveTaskPreamble, this applies to team sessions too and does not check
        // task status; the caller supplies the section text.
        if (string.IsNullOrEmpty(chatId)) return false;
        var s = FindLiveByIdOrCanonical(chatId);
        if (s is null) return false;
        s.AppendPendingPreamble("<active-task>\n" + section + "\n</active-task>");
        return true;
    }

    /// <summary>
    /// Rescind a queued task preamble — false when the chat has no live session here.
    /// </summary>
    public bool TryClearTaskPreamble(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) return false;
        var s = FindLiveByIdOrCanonical(chatId);
        if (s is null) return false;
        // The session decides which queued preamble counts as the task one; this method only
        // reports whether a live session was found.
        s.ClearPendingTaskPreamble();
        return true;
    }

    // Per-chat context write-back from the host API, run by the chat's live session.
    // Returns null when no live mesh session serves the chat.
    public object? TryRunContextWrite(string chatId, Func<QuaraLia.Core.Abstractions.IContextWriteSession, object?> body)
    {
        // The body runs inside the session's RunContextWrite, and its result is returned as-is;
        // null also means no live session.
        if (string.IsNullOrEmpty(chatId)) return null;
        return FindLiveByIdOrCanonical(chatId)?.RunContextWrite(body);
    }

    /// <summary>The session's live working directory (null when no LIVE session exists for it).</summary>
    public string? TryGetWorkingDirectory(string sessionId)
    {
        // Working id only. A live session without a directory yields "" so callers can tell it
        // apart from a missing session, which yields null.
        lock (_lock) return _sessions.TryGetValue(sessionId, out var s) ? s.WorkingDirectory ?? "" : null;
    }

    /// <summary>
    /// Returns null for absent params, a non-object params value, a missing field, or a non-string
    /// value; an empty string is returned as-is.
    /// </summary>
    private static string? OptionalString(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.String)
            return val.GetString();
        return null;
    }

    /// <summary>
    /// Per-session CLI behavior carried in chat.newSession / session.resume params: root working
    /// directory, model, system prompt, prompt delivery, tool disallows, team role. Only LOOPBACK
    /// callers may set dangerouslySkipPermissions.
    /// </summary>
    private static CliBackendOptions BuildCliBackendOptions(JsonElement? @params, string? workingDirectory, MeshConnectionContext connection) =>
        new()
        {
            WorkingDirectory = workingDirectory,
            Model = OptionalString(@params, "model"),
            SystemPrompt = OptionalString(@params, "systemPrompt"),
            AppendSystemPrompt = OptionalBool(@params, "appendSystemPrompt") ?? true,
            DisallowedTools = OptionalStringArray(@params, "disallowedTools"),
            DangerouslySkipPermissions = connection.AuthKind == MeshAuthKind.LoopbackPaired
                ? OptionalBool(@params, "dangerouslySkipPermissions")
                : null,
            TeamRole = OptionalString(@params, "teamRole"),
        };

    /// <summary>
    /// Non-string items are skipped, so ["a", 1, "b"] yields ["a", "b"]. A field that is not an
    /// array gives null, while an empty array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string>? OptionalStringArray(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && item.GetString() is { } value)
                    list.Add(value);
            }
            return list;
        }
        return null;
    }

    /// <summary>
    /// Builds media refs from the array, skipping items that are not objects or lack a non-empty
    /// string mediaId.
    /// </summary>
    internal static IReadOnlyList<MediaAttachmentRef>? OptionalMediaRefs(JsonElement? @params, string name, MeshConnectionContext connection)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } p
            || !p.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        // localPath is honoured only from loopback callers.
        bool loopback = connection.AuthKind == MeshAuthKind.LoopbackPaired;
        var refs = new List<MediaAttachmentRef>();
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("mediaId", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                continue;
            var mediaId = idEl.GetString();
            if (string.IsNullOrEmpty(mediaId)) continue;
            var fileName = item.TryGetProperty("fileName", out var fn) && fn.ValueKind == JsonValueKind.String ? fn.GetString() ?? "" : "";
            // Only a JSON true marks a screenshot; strings and numbers count as false.
            var isScreenshot = item.TryGetProperty("isScreenshot", out var sc) && sc.ValueKind == JsonValueKind.True;
            // For non-loopback callers localPath is always "", even when the item carries one.
            var localPath = loopback && item.TryGetProperty("localPath", out var lp) && lp.ValueKind == JsonValueKind.String ? lp.GetString() ?? "" : "";
            refs.Add(new MediaAttachmentRef { MediaId = mediaId, FileName = fileName, IsScreenshot = isScreenshot, LocalPath = localPath });
        }
        return refs;
    }

    /// <summary>
    /// Only numbers that fit an Int32 count. Values like 2.5 or 3000000000 yield null, so the
    /// caller's default applies.
    /// </summary>
    private static int? OptionalInt(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.Number
            && val.TryGetInt32(out var number))
            return number;
        return null;
    }

    /// <summary>
    /// Only JSON true or false are recognized; "true" as a string, 1, or a missing field give null.
    /// </summary>
    private static bool? OptionalBool(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(name, out var val))
        {
            if (val.ValueKind == JsonValueKind.True) return true;
            if (val.ValueKind == JsonValueKind.False) return false;
        }
        return null;
    }

    /// <summary>
    /// Marks the service disposed and takes all sessions under the lock, then disposes them outside
    /// it.
    /// </summary>
    public void Dispose()
    {
        List<MeshChatSession> closing;
        lock (_lock)
        {
            // A second call returns immediately, so the sessions are disposed only once.
            if (_disposed) return;
            _disposed = true;
            closing = _sessions.Values.ToList();
            _sessions.Clear();
        }
        foreach (var s in closing)
        {
            // A failing session is logged and skipped so the remaining sessions are still
            // disposed.
            try { s.Dispose(); }
            catch (Exception ex) { CoreDiagnostics.Log("MESH", "Session " + s.SessionId + " dispose failed: " + ex.Message); }
        }
    }
}
