using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The <c>chat.*</c> and <c>session.*</c> command family: hosts <b>many</b> independent
/// conversations side by side. Each <c>chat.newSession</c> creates its own backend keyed by a
/// <c>"s-"+12-hex</c> sessionId which the controller passes to every subsequent
/// <c>chat.send</c> / <c>chat.getSnapshot</c> / <c>chat.cancel</c> / <c>chat.endSession</c> (or
/// <c>chat.answerQuestion</c> / <c>chat.controlResponse</c> / <c>chat.rebuildContext</c> /…).
/// A <c>sessionId</c> that is missing or already ended is rejected with
/// <c>INVALID_PARAMS</c> — a new session is never created silently.
/// </summary>
public sealed class MeshChatService : IDisposable
{
    private readonly MachineIdentity _identity;
    private readonly MeshEventHub _hub;
    /// <summary>
    /// Guards <see cref="_sessions"/> and <see cref="_disposed"/>.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Ordinal comparison: session ids match exactly, case included.
    /// </summary>
    private readonly Dictionary<string, MeshChatSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Creates the backend for each new <see cref="MeshChatSession"/> from its options.
    /// </summary>
    private readonly Func<CliBackendOptions, ICliChatBackend> _richFactory;
    private bool _disposed;

    /// <param name="backendFactory">Given a <c>chat.newSession</c> request's working directory
    /// (from its <c>workingDirectory</c> param — absent when the request had none), returns the
    /// <see cref="ICliChatBackend"/> for that session. Invoked once per created session, so each
    /// session gets its own backend instance.</param>
    public MeshChatService(MachineIdentity identity, MeshEventHub hub, Func<string?, ICliChatBackend> backendFactory)
        : this(identity, hub, opts => backendFactory(opts.WorkingDirectory)) { }

    /// <summary>
    /// Richer per-session setup: receives the full caller-provided <see cref="CliBackendOptions"/>
    /// (model, system prompt, working directory, disallowed tools,
    /// <c>dangerouslySkipPermissions</c>) so hosts that carry their own configuration can apply
    /// it. A construction site uses either this factory or the simpler one, never both.
    /// The <c>options.WorkingDirectory</c> it receives is the request's own
    /// <c>workingDirectory</c> param (when present).
    /// </summary>
    public static MeshChatService CreateWithCliOptions(
        MachineIdentity identity,
        MeshEventHub hub,
        Func<CliBackendOptions, ICliChatBackend> backendFactory)
        => new(identity, hub, backendFactory);

    private MeshChatService(
        MachineIdentity identity,
        MeshEventHub hub,
        Func<CliBackendOptions, ICliChatBackend> backendFactory)
    {
        _identity = identity;
        _hub = hub;
        _richFactory = backendFactory;
    }

    public void Register(MeshRouter router)
    {
        router.Register("chat.newSession", HandleNewSession);
        router.Register("chat.send", HandleSend);
        router.Register("chat.cancel", HandleCancel);
        router.Register("chat.endSession", HandleEndSession);
        router.Register("chat.getSnapshot", HandleGetSnapshot);
        router.Register("chat.answerQuestion", HandleAnswerQuestion);
        router.Register("chat.controlResponse", HandleControlResponse);
        // Request/response one-shot — the asker gets the answer as its own result.
        router.Register("chat.oneShot", HandleOneShot);
        router.Register("chat.setModel", HandleSetModel);
        router.Register("chat.rebuildContext", HandleRebuildContext);
        router.Register("chat.resetSession", HandleResetSession);
        router.Register("chat.getFileSnapshot", HandleGetFileSnapshot);
        router.Register("chat.clearFileSnapshots", HandleClearFileSnapshots);
        // Session listing + resume.
        router.Register("session.list", HandleSessionList);
        router.Register("session.resume", HandleSessionResume);
        // Session pool: every conversation this host is driving, with titles and transcripts.
        router.Register("chat.listSessions", HandleListSessions);
        router.Register("chat.getSessionMessages", HandleGetSessionMessages);
    }

    /// <remarks>
    /// Params: optional <c>model</c>, <c>workingDirectory</c>, <c>systemPrompt</c>,
    /// <c>appendSystemPrompt</c>, <c>disallowedTools</c>, <c>dangerouslySkipPermissions</c> and
    /// <c>forwardControlRequests</c>. <c>sessionId</c> is NOT a param — <c>chat.newSession</c>
    /// always mints a fresh one and returns it.
    /// </remarks>
    private Task<object?> HandleNewSession(MeshCommandFrame command, MeshConnectionContext _)
    {
        var workingDirectory = OptionalString(command.Params, "workingDirectory");

        // An empty string is not null, so "workingDirectory": "" reaches Directory.Exists and is
        // rejected. A path naming a file is rejected too, and a relative path resolves against the
        // process's current directory.
        if (workingDirectory is not null && !Directory.Exists(workingDirectory))
        {
            throw new MeshErrorException(
                "INVALID_PARAMS",
                $"workingDirectory does not exist: {workingDirectory}",
                retryable: false);
        }

        // Anything other than a JSON boolean counts as false.
        var hasControl = OptionalBool(command.Params, "forwardControlRequests") ?? false;
        var options = BuildCliBackendOptions(command.Params, workingDirectory);
        var session = CreateSession(options, resumeCliSessionId: null, forwardControlRequests: hasControl);
        // Announced only after CreateSession has registered the session, so the id already
        // resolves when the announcement goes out.
        session.AnnounceCreated(command.Id);
        return Task.FromResult<object?>(new { sessionId = session.SessionId });
    }

    private Task<object?> HandleSend(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        var text = OptionalString(command.Params, "text");
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new MeshErrorException("INVALID_PARAMS", "chat.send requires a non-empty 'text'.", retryable: false);
        }

        session.Send(text, command.Id);
        return Task.FromResult<object?>(new { queued = true, sessionId = session.SessionId });
    }

    private Task<object?> HandleCancel(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.Cancel("cancelled");
        return Task.FromResult<object?>(new { cancelled = true, sessionId = session.SessionId });
    }

    /// <remarks>
    /// Winds down and removes just the addressed session — leaves any other live session
    /// untouched. Rejects when <c>sessionId</c> is missing or already ended — never silently a
    /// no-op "success" on an unknown id.
    /// </remarks>
    private Task<object?> HandleEndSession(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        lock (_lock)
        {
            // Removal under the lock decides which of two concurrent endSession calls wins. Once
            // it returns, RequireSession on this id fails for every later command.
            if (!_sessions.Remove(session.SessionId))
            {
                // Already removed between RequireSession above and here (a concurrent
                // endSession on the same id) — same rejection as the up-front "unknown
                // sessionId" check, so a racing duplicate also gets a clear error rather
                // than a duplicate dispose.
                throw new MeshErrorException(
                    "INVALID_PARAMS",
                    $"Unknown sessionId '{session.SessionId}' — it already ended.",
                    retryable: false);
            }
        }

        // Announce the explicit close before disposing so other connections know this
        // conversation definitively ended.
        session.Cancel("sessionEnded");
        session.AnnounceClosed(command.Id);
        // Dispose comes last, after the session has left the map and the close has been announced.
        session.Dispose();
        return Task.FromResult<object?>(new { ended = true, sessionId = session.SessionId });
    }

    /// <remarks>
    /// Optional <c>sinceSeq</c>: a numeric value that is not an integer is rejected; any other
    /// non-numeric value is ignored. Scoped entirely to the addressed session.
    /// </remarks>
    private Task<object?> HandleGetSnapshot(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        long? sinceSeq = null;
        // A string such as "5" is ignored and means no sinceSeq. A number like 5.5, or one beyond
        // the long range, is rejected.
        if (command.Params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("sinceSeq", out var seqEl)
            && seqEl.ValueKind == JsonValueKind.Number)
        {
            if (!seqEl.TryGetInt64(out var seq))
            {
                throw new MeshErrorException(
                    "INVALID_PARAMS",
                    "'sinceSeq' must be an integer.",
                    retryable: false);
            }

            sinceSeq = seq;
        }

        return Task.FromResult<object?>(session.Snapshot(sinceSeq));
    }

    /// <remarks>
    /// Params: <c>questionId</c>, optional <c>sessionId</c> (see below), and either
    /// <c>decline: true</c> (with an optional <c>errorMessage</c>), <c>answer</c> (a plain
    /// string) or <c>answers</c> (an object map of question-text → answer). Without
    /// <c>decline</c>, at least one of <c>answer</c>/<c>answers</c> is required —
    /// <c>INVALID_PARAMS</c> otherwise. Resolves the owning conversation from the addressed
    /// <c>sessionId</c> when given; falls back to the live session that owns that question id
    /// when omitted.
    /// </remarks>
    private Task<object?> HandleAnswerQuestion(MeshCommandFrame command, MeshConnectionContext _)
    {
        var questionId = OptionalString(command.Params, "questionId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "chat.answerQuestion requires 'questionId'.", retryable: false);

        MeshChatSession? session = null;
        var sessionId = OptionalString(command.Params, "sessionId");
        if (sessionId is not null)
        {
            // An explicit sessionId never falls back to the scan. An unknown id is rejected even
            // if another live session owns the question, and whether the named session owns it is
            // not checked here.
            session = FindSession(sessionId); // could be null (unknown/ended) → rejected below
        }
        else
        {
            // Without a sessionId, the first live session whose OwnsQuestion matches wins.
            // Dictionary enumeration order decides between several matches.
            lock (_lock) { session = _sessions.Values.FirstOrDefault(s => s.OwnsQuestion(questionId)); }
        }

        if (session is null)
        {
            throw new MeshErrorException(
                "INVALID_PARAMS",
                $"No session owns question '{questionId}'.",
                retryable: false);
        }

        // Any non-boolean decline counts as false. A decline skips the answer/answers requirement
        // entirely.
        var decline = OptionalBool(command.Params, "decline") ?? false;
        if (decline)
        {
            session.DeclineQuestion(questionId, OptionalString(command.Params, "errorMessage"));
            return Task.FromResult<object?>(new { accepted = true, declined = true, questionId, sessionId = session.SessionId });
        }

        // Only string-valued entries are kept. An answers object whose values are all non-string
        // still yields an empty, non-null map, and that map passes the check below.
        Dictionary<string, string>? answers = null;
        if (command.Params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("answers", out var answersEl)
            && answersEl.ValueKind == JsonValueKind.Object)
        {
            answers = new Dictionary<string, string>();
            foreach (var prop in answersEl.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    // GetString on a String element does not return null; the fallback only
                    // satisfies the nullable signature.
                    answers[prop.Name] = prop.Value.GetString() ?? "";
                }
            }
        }

        var singleAnswer = OptionalString(command.Params, "answer");

        // Both may be supplied, and both are forwarded. An empty "answer" string counts as
        // present, because only null is rejected.
        if (answers is null && singleAnswer is null)
        {
            throw new MeshErrorException(
                "INVALID_PARAMS",
                "chat.answerQuestion requires 'answer' (string) or 'answers' (question → answer map).",
                retryable: false);
        }

        session.AnswerQuestion(questionId, answers, singleAnswer);
        return Task.FromResult<object?>(new { accepted = true, questionId, sessionId = session.SessionId });
    }

    /// <remarks>
    /// Params: <c>requestId</c>, optional <c>sessionId</c> (same resolution rule as
    /// <c>chat.answerQuestion</c>), <c>behavior</c>: <c>"allow"</c> or <c>"deny"</c> — validated
    /// up front (<c>INVALID_PARAMS</c> otherwise), plus <c>toolUseId</c>,
    /// <c>updatedInputJson</c> (optional — a JSON *string* that must hold a JSON object) and
    /// <c>errorMessage</c>. The result's <c>accepted</c> reports whether the response was routed.
    /// </remarks>
    private Task<object?> HandleControlResponse(MeshCommandFrame command, MeshConnectionContext _)
    {
        var requestId = OptionalString(command.Params, "requestId")
            ?? throw new MeshErrorException("INVALID_PARAMS", "chat.controlResponse requires 'requestId'.", retryable: false);

        MeshChatSession? session = null;
        var sessionId = OptionalString(command.Params, "sessionId");
        if (sessionId is not null)
        {
            session = FindSession(sessionId); // could be null (unknown/ended) → rejected below
        }
        else
        {
            // Same fallback as chat.answerQuestion, but matching on OwnsControlRequest.
            lock (_lock) { session = _sessions.Values.FirstOrDefault(s => s.OwnsControlRequest(requestId)); }
        }

        if (session is null)
        {
            throw new MeshErrorException(
                "INVALID_PARAMS",
                $"No session owns control request '{requestId}'.",
                retryable: false);
        }

        // Checked only after the session resolves, so an unknown session is reported before a bad
        // behavior value.
        var behavior = OptionalString(command.Params, "behavior");
        if (behavior is not ("allow" or "deny"))
        {
            throw new MeshErrorException(
                "INVALID_PARAMS",
                "chat.controlResponse 'behavior' must be 'allow' or 'deny'.",
                retryable: false);
        }

        var toolUseId = OptionalString(command.Params, "toolUseId");
        var errorMessage = OptionalString(command.Params, "errorMessage");

        // Reserialized through JsonElement rather than passed through as a raw, unvalidated
        // string: a scalar or malformed value is a clean INVALID_PARAMS rejection.
        var updatedInputJson = OptionalString(command.Params, "updatedInputJson");
        if (updatedInputJson is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(updatedInputJson);
                // This MeshErrorException is not a JsonException, so the catch below lets it
                // through with its own "must be a JSON object" message. Only unparsable text
                // reaches the "not valid JSON" branch.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new MeshErrorException(
                        "INVALID_PARAMS",
                        "chat.controlResponse 'updatedInputJson' must be a JSON object.",
                        retryable: false);

                // The caller's string is replaced by its re-serialized form under
                // JsonDefaults.CompactOptions, so the session receives the re-encoded object
                // rather than the original text.
                updatedInputJson = JsonSerializer.Serialize(doc.RootElement, JsonDefaults.CompactOptions);
            }
            catch (JsonException)
            {
                throw new MeshErrorException(
                    "INVALID_PARAMS",
                    "chat.controlResponse 'updatedInputJson' is not valid JSON.",
                    retryable: false);
            }
        }

        // A request that is no longer routable is not an error here; it comes back as accepted =
        // false.
        var routed = session.RespondToControlRequest(
            requestId,
            behavior,
            updatedInputJson: updatedInputJson,
            toolUseId: toolUseId,
            errorMessage: errorMessage);

        return Task.FromResult<object?>(new { accepted = routed, requestId, sessionId = session.SessionId });
    }

    /// <remarks>
    /// Request/response — the asker gets the full result. Params: <c>text</c> (required),
    /// <c>sessionId</c>, optional <c>systemPrompt</c> and <c>model</c>. Bounded by a two-minute
    /// timeout whose cancellation-token source is disposed once the call returns.
    /// </remarks>
    private async Task<object?> HandleOneShot(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Text is validated before the session lookup, so a blank text is reported even when the
        // sessionId is unknown. chat.send does the reverse and checks the session first.
        var prompt = OptionalString(command.Params, "text");
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new MeshErrorException("INVALID_PARAMS", "chat.oneShot requires a non-empty 'text'.", retryable: false);
        }

        var session = RequireSession(command.Params);
        var systemPrompt = OptionalString(command.Params, "systemPrompt");
        var model = OptionalString(command.Params, "model");

        // The token source is disposed when the method leaves, which is after the await has
        // finished.
        using var oneShotCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var oneShotText = await session.OneShotAsync(prompt, systemPrompt, model, oneShotCts.Token);
        return new { text = oneShotText };
    }

    /// <remarks>
    /// Param: <c>model</c> (required, non-empty). Applies to the addressed session only.
    /// </remarks>
    private Task<object?> HandleSetModel(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        var model = OptionalString(command.Params, "model");
        if (string.IsNullOrWhiteSpace(model))
            throw new MeshErrorException("INVALID_PARAMS", "chat.setModel requires a non-empty 'model'.", retryable: false);
        session.SetModel(model);
        // The reply echoes the model only, without the sessionId.
        return Task.FromResult<object?>(new { model });
    }

    /// <remarks>
    /// <c>chat.rebuildContext</c>: asks the addressed session to rebuild its context.
    /// </remarks>
    private Task<object?> HandleRebuildContext(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.RebuildContext();
        return Task.FromResult<object?>(new { ok = true });
    }

    /// <remarks>
    /// <c>chat.resetSession</c>: resets the addressed session.
    /// </remarks>
    private Task<object?> HandleResetSession(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.ResetSession();
        return Task.FromResult<object?>(new { ok = true });
    }

    /// <remarks>
    /// <c>chat.getFileSnapshot</c>: the addressed session's captured snapshot for
    /// <paramref name="command"/>'s <c>filePath</c>, returned as <c>content</c>.
    /// </remarks>
    private Task<object?> HandleGetFileSnapshot(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        var filePath = OptionalString(command.Params, "filePath");
        if (string.IsNullOrWhiteSpace(filePath))
            throw new MeshErrorException("INVALID_PARAMS", "chat.getFileSnapshot requires a non-empty 'filePath'.", retryable: false);

        return Task.FromResult<object?>(new { content = session.GetFileSnapshot(filePath) });
    }

    /// <remarks>
    /// <c>chat.clearFileSnapshots</c>: forgets the addressed session's captured snapshots only
    /// (never touching any other session's).
    /// </remarks>
    private Task<object?> HandleClearFileSnapshots(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        session.ClearFileSnapshots();
        return Task.FromResult<object?>(new { ok = true });
    }

    /// <remarks>
    /// <c>session.list</c>: every live session in creation order, each with its CLI session id,
    /// working directory, creation time (ISO-8601) and whether a turn is in flight.
    /// </remarks>
    private Task<object?> HandleSessionList(MeshCommandFrame command, MeshConnectionContext _)
    {
        // The list is materialized inside the lock, so the reply never enumerates _sessions while
        // another thread mutates it.
        lock (_lock)
        {
            // Ordered by creation time so the listing is deterministic; every entry carries its
            // own live status so a client can tell a busy conversation from an idle one.
            var sessions = _sessions.Values
                .OrderBy(s => s.CreatedAt)
                .Select(s => new
                {
                    sessionId = s.SessionId,
                    cliSessionId = s.CliSessionId,
                    workingDirectory = s.WorkingDirectory,
                    createdAt = s.CreatedAt.ToString("O"),
                    inFlight = s.InFlight,
                })
                .ToList();

            return Task.FromResult<object?>(new { sessions });
        }
    }

    /// <remarks>
    /// <c>session.resume</c>: creates a new session whose fresh backend is restored to the
    /// CLI-side session id given as <c>cliSessionId</c>. Rejected when that CLI session is
    /// already attached to a live session. Returns the new <c>sessionId</c> together with the
    /// <c>cliSessionId</c>.
    /// </remarks>
    private Task<object?> HandleSessionResume(MeshCommandFrame command, MeshConnectionContext _)
    {
        var cliSessionId = OptionalString(command.Params, "cliSessionId")
            ?? throw new MeshErrorException(
                "INVALID_PARAMS",
                "session.resume requires 'cliSessionId' (the CLI --resume key).",
                retryable: false);

        var workingDirectory = OptionalString(command.Params, "workingDirectory");
        if (workingDirectory is not null && !Directory.Exists(workingDirectory))
        {
            // Same working-directory check as chat.newSession.
            throw new MeshErrorException(
                "INVALID_PARAMS",
                $"workingDirectory does not exist: {workingDirectory}",
                retryable: false);
        }

        // Same option parsing as chat.newSession; the resume key itself is not part of the
        // options.
        var options = BuildCliBackendOptions(command.Params, workingDirectory);
        var session = CreateSession(options, resumeCliSessionId: cliSessionId);
        session.AnnounceCreated(command.Id);

        return Task.FromResult<object?>(new { sessionId = session.SessionId, cliSessionId });
    }

    private Task<object?> HandleListSessions(MeshCommandFrame command, MeshConnectionContext _)
    {
        lock (_lock)
        {
            var sessions = _sessions.Values
                .OrderBy(s => s.CreatedAt)
                .Select(s => new
                {
                    sessionId = s.SessionId,
                    workingDirectory = s.WorkingDirectory,
                    createdAt = s.CreatedAt.ToString("O"),
                    inFlight = s.InFlight,
                    title = s.DeriveTitle(),
                    lastUserAt = s.LastUserAt,
                })
                .ToList();

            return Task.FromResult<object?>(new { sessions });
        }
    }

    private Task<object?> HandleGetSessionMessages(MeshCommandFrame command, MeshConnectionContext _)
    {
        var session = RequireSession(command.Params);
        // An absent, fractional or out-of-Int32-range limit means 30. Otherwise the value is
        // clamped to 1..100, so 0 becomes 1 and 500 becomes 100.
        var limit = OptionalInt(command.Params, "limit") is { } requested ? Math.Clamp(requested, 1, 100) : 30;
        // A negative beforeIndex becomes 0; an absent or non-integer one stays null.
        var beforeIndex = OptionalInt(command.Params, "beforeIndex") is { } raw ? Math.Max(0, raw) : (int?)null;
        var page = session.GetTranscriptPage(limit, beforeIndex);
        return Task.FromResult<object?>(new
        {
            sessionId = session.SessionId,
            messages = page.Messages,
            total = page.Total,
            hasMore = page.HasMore,
            startIndex = page.StartIndex,
        });
    }

    /// <summary>
    /// Creates and registers a new <see cref="MeshChatSession"/> over a backend from the
    /// factory, restored to <paramref name="resumeCliSessionId"/> when one is given.
    /// <paramref name="forwardControlRequests"/> is passed on to the session.
    /// </summary>
    private MeshChatSession CreateSession(CliBackendOptions options, string? resumeCliSessionId = null, bool forwardControlRequests = false)
    {
        // The factory call and any resume restore happen outside the lock, before the disposed and
        // collision checks, so both rejection paths below must dispose the wrapping session.
        var rawBackend = _richFactory(options);
        if (resumeCliSessionId is not null) rawBackend.RestoreSession(resumeCliSessionId);

        // The "N" format gives 32 hex digits with no hyphens. Keeping the first 12 yields a
        // 14-character id: "s-" followed by 12 hex digits.
        var sessionId = "s-" + Guid.NewGuid().ToString("N")[..12];
        var session = new MeshChatSession(sessionId, options.WorkingDirectory, rawBackend, _hub, _identity.MachineId, forwardControlRequests);

        // Single critical section covering BOTH the resume-id-collision scan AND the final add:
        // atomic w.r.t. a concurrent CreateSession on another connection — no check-then-act
        // window between "is this resume id already taken" and "have we added mine only".
        lock (_lock)
        {
            // Checked under the same lock that Dispose takes, so a session built while Dispose
            // runs either lands in the map Dispose snapshots or is disposed here. It is never
            // added after the map has been cleared.
            if (_disposed)
            {
                session.Dispose();
                throw new ObjectDisposedException(nameof(MeshChatService));
            }

            if (resumeCliSessionId is not null)
            {
                // Ordinal match, so CLI session ids that differ only in case count as different.
                var existingOwner = _sessions.Values.FirstOrDefault(
                    s => string.Equals(s.CliSessionId, resumeCliSessionId, StringComparison.Ordinal));
                if (existingOwner is not null)
                {
                    session.Dispose();
                    throw new MeshErrorException(
                        "INVALID_PARAMS",
                        $"CLI session '{resumeCliSessionId}' is already attached to live session " +
                        $"'{existingOwner.SessionId}'; end it first or use that session.",
                        retryable: false);
                }
            }

            _sessions[sessionId] = session;
        }

        return session;
    }

    /// <summary>Summaries of the live sessions in creation order.</summary>
    public IReadOnlyList<MeshSessionSummary> SnapshotSessions()
    {
        lock (_lock)
        {
            // Materialized under the lock, which means DeriveTitle runs for every session while
            // _lock is held.
            return _sessions.Values
                .OrderBy(s => s.CreatedAt)
                .Select(s => new MeshSessionSummary(
                    s.SessionId, s.DeriveTitle(), s.WorkingDirectory, s.InFlight, s.MessageCount, s.LastUserAt))
                .ToList();
        }
    }

    /// <remarks>
    /// "Requires" means the <c>sessionId</c> param itself must be present and the session it
    /// names must currently exist — <c>INVALID_PARAMS</c> otherwise.
    /// </remarks>
    private MeshChatSession RequireSession(JsonElement? @params)
    {
        var sessionId = OptionalString(@params, "sessionId")
            ?? throw new MeshErrorException(
                "INVALID_PARAMS",
                "Missing 'sessionId'.",
                retryable: false);

        // The absent and unknown cases get distinct messages; both are INVALID_PARAMS and not
        // retryable.
        return FindSession(sessionId)
            ?? throw new MeshErrorException(
                "INVALID_PARAMS",
                $"Unknown sessionId '{sessionId}' — it may have ended with the host; start a new session.",
                retryable: false);
    }

    /// <remarks>
    /// Thread-safe lookup by session id; null when no such live session exists.
    /// </remarks>
    private MeshChatSession? FindSession(string sessionId)
    {
        lock (_lock)
        {
            return _sessions.GetValueOrDefault(sessionId);
        }
    }

    public string TryGetWorkingDirectory(string sessionId)
    {
        lock (_lock)
        {
            // A live session without a working directory yields "", while an unknown id yields
            // null, so callers can tell the two cases apart.
            return _sessions.TryGetValue(sessionId, out var s)
                ? s.WorkingDirectory ?? ""
                : null;
        }
    }

    /// <summary>
    /// Non-string values, numbers included, read as absent, and an empty string comes back as ""
    /// rather than null. For example, "sessionId": 5 gets "Missing 'sessionId'".
    /// </summary>
    private static string? OptionalString(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String)
        {
            return v.GetString();
        }

        return null;
    }

    /// <summary>
    /// Parses every field of the caller-provided params subset this service actually
    /// forwards onto <see cref="CliBackendOptions"/> — model, system prompt,
    /// <c>appendSystemPrompt</c> (default true), <c>disallowedTools</c>, and
    /// <c>dangerouslySkipPermissions</c> — using the same forgiving
    /// OptionalBool/OptionalString/… style as the rest of this file.
    /// </summary>
    private static CliBackendOptions BuildCliBackendOptions(JsonElement? @params, string? workingDirectory)
    {
        var model = OptionalString(@params, "model");
        var systemPrompt = OptionalString(@params, "systemPrompt");
        // appendSystemPrompt defaults to true. dangerouslySkipPermissions stays null when absent
        // or non-boolean, so an unset flag stays distinguishable from an explicit false.
        var appendSystemPrompt = OptionalBool(@params, "appendSystemPrompt") ?? true;
        var disallowedTools = OptionalStringArray(@params, "disallowedTools");
        var dangerouslySkipPermissions = OptionalBool(@params, "dangerouslySkipPermissions");

        return new CliBackendOptions
        {
            WorkingDirectory = workingDirectory,
            Model = model,
            SystemPrompt = systemPrompt,
            AppendSystemPrompt = appendSystemPrompt,
            DisallowedTools = disallowedTools,
            DangerouslySkipPermissions = dangerouslySkipPermissions,
        };
    }

    /// <summary>
    /// Non-string items are dropped, so ["a", 1] yields ["a"]. An empty array yields an empty list,
    /// while an absent or non-array value yields null.
    /// </summary>
    private static IReadOnlyList<string>? OptionalStringArray(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var item in v.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    if (s is not null)
                    {
                        list.Add(s);
                    }
                }
            }

            return list;
        }

        return null;
    }

    /// <summary>
    /// Fractional or out-of-Int32-range numbers read as absent rather than being rejected.
    /// </summary>
    private static int? OptionalInt(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n))
        {
            return n;
        }

        return null;
    }

    /// <summary>
    /// Only JSON true/false count; the string "true" reads as absent.
    /// </summary>
    private static bool? OptionalBool(JsonElement? @params, string name)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(name, out var v))
        {
            if (v.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (v.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }

        return null;
    }

    public void Dispose()
    {
        List<MeshChatSession> toDispose;
        // Sessions are detached under the lock and disposed outside it, so slow teardown does not
        // hold _lock against other callers. A second Dispose returns at the flag check.
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            toDispose = _sessions.Values.ToList();
            _sessions.Clear();
        }

        foreach (var session in toDispose)
        {
            try
            {
                session.Dispose();
            }
            catch (Exception ex)
            {
                // One session's dispose failure must not strand every other live session —
                // log and keep going.
                CoreDiagnostics.Log("MESH", $"Session {session.SessionId} dispose failed: {ex.Message}");
            }
        }
    }
}
