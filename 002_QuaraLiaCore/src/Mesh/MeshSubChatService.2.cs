/*
 * Runs sub-chats on this machine for remote callers through five mesh commands. Each session lives
 * in one dictionary that both the command handlers and the session callbacks share under a single
 * lock. A delegate call validates its params, builds a backend and session, reserves a slot under
 * the running cap, and only then starts the session. Escalations and endings come back through
 * session events and are published as pokes on the hub. Ended sessions stay readable until more
 * than TerminalRetention have ended, then the oldest are evicted. Dispose stops the live sessions
 * and disposes all of them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Lets a coordinator machine delegate custom-task sub-chats to this machine. Each sub-chat is a
/// <see cref="MeshSubChatSession"/> running on its own <see cref="ICliChatBackend"/>; when the
/// session raises a question it is published as an <c>escalation.raised</c> poke, and when it
/// ends its transcript is saved through this machine's <see cref="SubChatHistoryService"/>.
///
/// Commands:
///  1. <c>subchat.delegate</c> — start a managed sub-chat with a self-contained brief in a
///     working directory; at most <see cref="MaxRunningSessions"/> live sub-chats.
///  2. <c>subchat.list</c> — this machine's live + recently-ended sub-chats.
///  3. <c>subchat.getMessages</c> — recent transcript slice (default 20, max 200 by `lastN`).
///  4. <c>subchat.sendMessage</c> — answer / redirect a sub-chat.
///  5. <c>subchat.stop</c> — end early.
/// </summary>
public sealed class MeshSubChatService : IDisposable
{
    /// <summary>Max ended sub-chat sessions kept for inspection before FIFO eviction.</summary>
    public const int TerminalRetention = 50;

    /// <summary>
    /// Global cap on concurrent running (non-ended) sub-chats per machine: callers over the cap
    /// get a retryable rate-limit error.
    /// </summary>
    public const int MaxRunningSessions = 16;

    /// <summary>Max delegation brief length.</summary>
    public const int MaxBriefLength = 200_000;

    /// <summary>
    /// Per-message text cap on outbound getMessages frames, so a page of up to 200 messages
    /// stays a few MB at most.
    /// </summary>
    public const int MessageTextCap = 16 * 1024;

    /// <summary>Max sendMessage length.</summary>
    public const int MaxMessageLength = 200_000;

    /// <summary>
    /// Supplies MachineId as the From field of every poke.
    /// </summary>
    private readonly MachineIdentity _identity;
    private readonly MeshEventHub _hub;
    /// Fresh backend per sub-chat session, built from the working directory and the
    /// allow-write-tools flag.
    private readonly Func<string?, bool, ICliChatBackend> _backendFactory;
    private readonly SubChatHistoryService _history;
    /// <summary>
    /// Stamps poke timestamps and the ClosedAt of saved transcripts; it defaults to UTC now.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Guards _sessions, _terminalOrder and _disposed together.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by subChatId. It holds both running sessions and retained ended ones, which is why the
    /// cap check filters on IsActive.
    /// </summary>
    private readonly Dictionary<string, MeshSubChatSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids in the order sessions ended. Only ended sessions are queued, so running sessions are
    /// never evicted.
    /// </summary>
    private readonly Queue<string> _terminalOrder = new();
    private bool _disposed;

    public MeshSubChatService(
        MachineIdentity identity,
        MeshEventHub hub,
        Func<string?, bool, ICliChatBackend> backendFactory,
        SubChatHistoryService history,
        Func<DateTime>? clock = null)
    {
        _identity = identity;
        _hub = hub;
        _backendFactory = backendFactory;
        _history = history;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public void Register(MeshRouter router)
    {
        router.Register("subchat.delegate", HandleDelegate);
        router.Register("subchat.list", HandleList);
        router.Register("subchat.getMessages", HandleGetMessages);
        router.Register("subchat.sendMessage", HandleSendMessage);
        router.Register("subchat.stop", HandleStop);
    }

    private Task<object?> HandleDelegate(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        // A brief that is absent, not a string, empty or whitespace is rejected. A brief of
        // exactly MaxBriefLength characters still passes.
        var brief = OptionalString(command.Params, "brief");
        if (string.IsNullOrWhiteSpace(brief))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "subchat.delegate requires a non-empty 'brief'.");
        if (brief.Length > MaxBriefLength)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"'brief' exceeds maximum length of {MaxBriefLength} characters.");
        // Absent or non-string input throws here. An empty string passes this line but then fails
        // the Directory.Exists check.
        var workingDirectory = OptionalString(command.Params, "workingDirectory")
            ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams, "subchat.delegate requires 'workingDirectory' (the project the sub-chat works in).");
        if (!Directory.Exists(workingDirectory)) // local directory check only
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "workingDirectory does not exist: " + workingDirectory);
        // A missing or non-boolean flag means no write tools.
        var allowWrite = OptionalBool(command.Params, "allowWriteTools") ?? false;
        var title = OptionalString(command.Params, "title");
        var resolvedTitle = title is { Length: > 0 } ? title : "Delegated task";
        var parentChatId = OptionalString(command.Params, "parentChatId");
        var role = OptionalString(command.Params, "role");
        // The id is "sc-" plus the first 12 hex digits of a hyphen-free GUID.
        var subChatId = "sc-" + Guid.NewGuid().ToString("N")[..12];
        // The backend and session are built, and their handlers attached, before the lock is
        // taken, so the factory never runs while _lock is held. Any session that is then refused
        // is disposed straight away.
        var backend = _backendFactory(workingDirectory, allowWrite);
        var session = new MeshSubChatSession(
            subChatId, resolvedTitle, workingDirectory, backend, allowWrite, parentChatId, role, _clock);
        session.OnEscalated += HandleSessionEscalated;
        session.OnTerminal += HandleSessionTerminal;

        lock (_lock)
        {
            if (_disposed)
            {
                session.Dispose();
                throw new ObjectDisposedException(nameof(MeshSubChatService));
            }
            // Counting and inserting under the same lock means two concurrent delegates cannot
            // both pass when 15 sessions are running.
            if (_sessions.Values.Count(s => s.IsActive) >= MaxRunningSessions)
            {
                session.Dispose();
                throw new MeshErrorException(MeshErrorCodes.RateLimited,
                    $"Too many running sub-chats (max {MaxRunningSessions}). Stop one via subchat.stop or retry after a session finishes.",
                    true);
            }
            _sessions[subChatId] = session;
        }

        try
        {
            // Start runs outside the lock. If it throws, the reserved slot is released and the
            // session disposed before the exception reaches the caller.
            session.Start(brief);
        }
        catch
        {
            lock (_lock) { _sessions.Remove(subChatId); }
            session.Dispose();
            throw;
        }

        // The poke carries command.Id as its correlation id, so it can be matched to this delegate
        // call.
        EmitPoke("subchat.updated", new { subChatId, title = resolvedTitle, status = "running", hasEscalated = false }, command.Id);
        return Task.FromResult<object?>(new { subChatId, title = resolvedTitle, status = "running" });
    }

    private Task<object?> HandleList(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        lock (_lock)
        {
            // The list includes retained ended sessions, oldest first. ToList runs inside the lock
            // because a deferred query would otherwise enumerate the dictionary after the lock is
            // released.
            var list = _sessions.Values
                .OrderBy(s => s.CreatedAt)
                .Select(s => new
                {
                    subChatId = s.SubChatId,
                    title = s.Title,
                    type = "UserTask",
                    role = s.Role,
                    parentChatId = s.ParentChatId,
                    status = s.StatusString(),
                    isActive = s.IsActive,
                    hasEscalated = s.HasEscalated,
                    escalationMessage = s.EscalationMessage,
                    messageCount = s.MessageCount,
                    workingDirectory = s.WorkingDirectory,
                    createdAt = s.CreatedAt.ToString("O"),
                })
                .ToList();
            return Task.FromResult<object?>(new { sessions = list });
        }
    }

    private Task<object?> HandleGetMessages(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var session = RequireSession(command.Params);
        // A missing or non-integer lastN gives 20, and the value is clamped to 1..200 (0 becomes
        // 1, 500 becomes 200). With 35 messages and the default, skip is 15, and indices 15
        // through 34 are returned.
        var lastN = Math.Clamp(OptionalInt(command.Params, "lastN") ?? 20, 1, 200);
        var messages = session.MessagesSnapshot();
        var skip = Math.Max(0, messages.Count - lastN);
        var page = messages
            .Skip(skip)
            .Select((m, i) => new
            {
                index = skip + i,
                role = m.Role.ToString().ToLowerInvariant(),
                text = m.Text.Length <= MessageTextCap ? m.Text : m.Text[..MessageTextCap] + "…(truncated)",
                timestamp = m.Timestamp.ToString("O"),
            })
            .ToList();
        return Task.FromResult<object?>(new { subChatId = session.SubChatId, total = messages.Count, messages = page });
    }

    private Task<object?> HandleSendMessage(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var session = RequireSession(command.Params);
        var message = OptionalString(command.Params, "message");
        if (string.IsNullOrWhiteSpace(message))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "subchat.sendMessage requires a non-empty 'message'.");
        if (message.Length > MaxMessageLength)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"'message' exceeds maximum length of {MaxMessageLength} characters.");
        // The poke afterwards reports the status and escalation flag as read back from the session
        // after the send.
        session.SendMessage(message);
        EmitPoke("subchat.updated", new { subChatId = session.SubChatId, title = session.Title, status = session.StatusString(), hasEscalated = session.HasEscalated }, command.Id);
        return Task.FromResult<object?>(new { ok = true, subChatId = session.SubChatId });
    }

    private Task<object?> HandleStop(MeshCommandFrame command, MeshConnectionContext ctx)
    {
        var session = RequireSession(command.Params);
        // Stop returning false means the session had already ended; that is reported as invalid
        // params rather than treated as success.
        if (!session.Stop())
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"Sub-chat '{session.SubChatId}' has already ended ({session.StatusString()}).");
        return Task.FromResult<object?>(new { ok = true, subChatId = session.SubChatId });
    }

    // ---------- session event pokes ----------

    /// <summary>The sub-chat raised a question: publish it as an <c>escalation.raised</c> poke.</summary>
    private void HandleSessionEscalated(MeshSubChatSession session, string message)
    {
        EmitPoke("escalation.raised", new
        {
            subChatId = session.SubChatId,
            title = session.Title,
            message,
        });
    }

    /// <summary>Session ended (success / failed / stopped): persist the transcript through the
    /// worker's own history service, poke subchat.updated with a 300-char tail, and retain
    /// ended sessions for inspection (FIFO cap of TerminalRetention).</summary>
    private void HandleSessionTerminal(MeshSubChatSession session)
    {
        // Persisting runs first and swallows its own failures, so the poke and retention steps
        // below still run when the save fails.
        PersistTranscript(session);
        EmitPoke("subchat.updated", new
        {
            subChatId = session.SubChatId,
            title = session.Title,
            status = session.StatusString(),
            hasEscalated = session.HasEscalated,
            tailPreview = session.Tail(300),
        });
        // Example: when the 51st ended session is queued, the count of 51 exceeds 50, so the
        // earliest-ended id is dequeued and dropped from _sessions. Later calls naming that id get
        // "Unknown subChatId".
        lock (_lock)
        {
            _terminalOrder.Enqueue(session.SubChatId);
            while (_terminalOrder.Count > TerminalRetention)
            {
                var oldest = _terminalOrder.Dequeue();
                _sessions.Remove(oldest);
            }
        }
    }

    private void PersistTranscript(MeshSubChatSession session)
    {
        try
        {
            // An escalated session is saved as "escalated" unless it failed, in which case its own
            // status string is kept.
            var effectiveStatus = session.HasEscalated && session.Status != SubChatItemStatus.Failed
                ? "escalated"
                : session.StatusString();
            _history.Save(new SubChatHistoryEntry
            {
                SessionId = session.SubChatId,
                ParentChatId = session.ParentChatId,
                Type = "UserTask",
                Title = session.Title,
                ProjectPath = session.WorkingDirectory,
                Status = effectiveStatus,
                CreatedAt = session.CreatedAt,
                ClosedAt = _clock(),
                EscalationMessage = session.EscalationMessage,
                Messages = session.MessagesSnapshot(),
            });
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH_SUBCHAT", $"Failed to persist transcript for {session.SubChatId}: {ex.Message}");
        }
    }

    /// <summary>Poke-envelope emit, optionally correlated to the command that caused it.</summary>
    private void EmitPoke(string method, object payload, string? correlationId = null)
    {
        // Seq is 0 and SessionId null on every poke. Corr is set only for pokes caused directly by
        // a command; session-event pokes carry none.
        _hub.Publish(new MeshEventFrame
        {
            EventId = Guid.NewGuid().ToString("N"),
            Corr = correlationId,
            Seq = 0,
            SessionId = null,
            Ts = _clock().ToString("O"),
            From = _identity.MachineId,
            Method = method,
            Payload = payload,
        });
    }

    /// <summary>
    /// The session is looked up under the lock but returned for use outside it, so later calls on
    /// it run unlocked.
    /// </summary>
    private MeshSubChatSession RequireSession(JsonElement? @params)
    {
        var subChatId = OptionalString(@params, "subChatId")
            ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Missing 'subChatId'.");
        lock (_lock)
        {
            return _sessions.GetValueOrDefault(subChatId)
                ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams,
                    "Unknown subChatId '" + subChatId + "' — it may have been evicted; see subchat.list.");
        }
    }

    private static string? OptionalString(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p &&
        p.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static bool? OptionalBool(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p &&
        p.TryGetProperty(name, out var v) &&
        v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// Fractional numbers and numbers outside Int32 yield null, exactly like a missing property.
    /// </summary>
    private static int? OptionalInt(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p &&
        p.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt32(out var value)
            ? value
            : null;

    public void Dispose()
    {
        List<MeshSubChatSession> active;
        lock (_lock)
        {
            if (_disposed) return;
            // Setting the flag first makes any later delegate call dispose its new session and
            // throw ObjectDisposedException.
            _disposed = true;
            active = _sessions.Values.Where(s => s.IsActive).ToList();
        }
        // Sessions are stopped outside the lock, so session code never runs while _lock is held.
        // Each failure is logged so the remaining sessions are still stopped.
        foreach (var session in active)
        {
            try { session.Stop(); }
            catch (Exception ex) { CoreDiagnostics.Log("MESH_SUBCHAT", $"Stop of {session.SubChatId} on dispose failed: {ex.Message}"); }
        }
        lock (_lock)
        {
            // Running and ended sessions alike are disposed here, and then both collections are
            // emptied.
            foreach (var session in _sessions.Values)
            {
                try { session.Dispose(); }
                catch (Exception ex) { CoreDiagnostics.Log("MESH_SUBCHAT", $"Dispose of {session.SubChatId} failed: {ex.Message}"); }
            }
            _sessions.Clear();
            _terminalOrder.Clear();
        }
    }
}
