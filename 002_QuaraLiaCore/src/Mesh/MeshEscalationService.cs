/*
 * Serves three router methods for sub-chats that have escalated to the user: listing them, reading
 * their recent messages, and delivering a reply. Register must be called on a router before any of
 * them can be reached. Each handler looks up sessions in a fresh snapshot from MeshSubChatService
 * and reports bad input or an unusable session by throwing MeshErrorException with InvalidParams.
 * A reply is handed to the sub-chat service first, and only after that succeeds is the matching
 * item in the parent chat's inbox suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

public sealed class MeshEscalationService
{
    /// <summary>
    /// Caps each message's text in getContext results, while MessageLengthCap limits an incoming
    /// reply.
    /// </summary>
    private const int MessageTextCap = 2000;
    private const int MessageLengthCap = 10_000;

    private readonly MeshSubChatService _subChats;
    private readonly InboxCoordinator _inboxCoordinator;
    private readonly Func<DateTime> _clock;

    public MeshEscalationService(MeshSubChatService subChats, InboxCoordinator inboxCoordinator, Func<DateTime>? clock = null)
    {
        _subChats = subChats;
        _inboxCoordinator = inboxCoordinator;
        // Used only to compute the elapsed time shown by escalation.list; it can be replaced so
        // that value is predictable.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public void Register(MeshRouter router)
    {
        router.Register("escalation.list", HandleList);
        router.Register("escalation.getContext", HandleGetContext);
        router.Register("escalation.respond", HandleRespond);
    }

    private Task<object?> HandleRespond(MeshCommandFrame command, MeshConnectionContext _)
    {
        var sessionId = OptionalString(command.Params, "sessionId")
            ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams, "escalation.respond requires a 'sessionId'.");
        var text = OptionalString(command.Params, "message")
            ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams, "escalation.respond requires a 'message'.");
        if (text.Length > MessageLengthCap)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"'message' exceeds maximum length of {MessageLengthCap} characters.");

        // Ids are matched with ordinal string equality. A session must be both active and
        // escalated before a reply is accepted.
        var session = _subChats.SnapshotSessions().FirstOrDefault(s => s.SubChatId == sessionId);
        if (session == null || !session.IsActive)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, SessionDeadMessage(sessionId));
        if (!session.HasEscalated)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Sub-chat " + sessionId + " is not in escalation state");

        // Read before delivery, so the inbox correlation below is built from the values the
        // session held before the reply went in.
        var parentChatId = session.ParentChatId;
        var escalationMessage = session.EscalationMessage;
        try
        {
            _subChats.DeliverEscalationReply(session, text, command.Id);
        }
        catch (MeshErrorException ex) when (ex.Retryable)
        {
            // BrowserTimeout/MachineOffline: the subchat is still alive and the caller
            // should retry — so we generate NO second in-app response and must NOT map
            // this to the terminal "session is dead" text.
            throw;
        }
        catch (MeshErrorException)
        {
            // Any non-retryable delivery error loses its own code and is reported as the
            // dead-session text with InvalidParams.
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, SessionDeadMessage(sessionId));
        }

        var ic = _inboxCoordinator;
        if (ic is not null)
        {
            // The question id combines the session id with its escalation text, so
            // SuppressAnswered targets only the inbox item for this escalation.
            var correlation = new InboxCorrelation(InboxSourceKind.Escalation, null, sessionId,
                InboxCorrelation.MakeQuestionId(sessionId, escalationMessage));
            ic.SuppressAnswered(parentChatId, correlation);
        }

        return Task.FromResult<object?>(new { success = true, sessionId });
    }

    private static string SessionDeadMessage(string sessionId)
        => "Sub-chat " + sessionId + " session is dead — please re-delegate the task";

    private Task<object?> HandleList(MeshCommandFrame command, MeshConnectionContext _)
    {
        // Caches pending inbox items per parent chat, ignoring case, so sessions that share a
        // parent query the coordinator once per call. A failed lookup is cached as empty, so it is
        // not retried within the same call.
        var pendingByChat = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
        object[] pendingInboxFor(string chatId)
        {
            if ((object?)_inboxCoordinator is null || string.IsNullOrEmpty(chatId)) return Array.Empty<object>();
            if (pendingByChat.TryGetValue(chatId, out var cached)) return cached;
            object[] result;
            try
            {
                result = _inboxCoordinator.ListPending(chatId).Select(item => (object)new { id = item.Id, sourceKind = item.SourceKind, featureId = item.FeatureId, previewText = item.PreviewText, createdAt = item.CreatedAt }).ToArray();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("ESCALATION_LIST", $"pendingInbox resolve failed for chatId={chatId}: {ex.Message}");
                result = Array.Empty<object>();
            }
            pendingByChat[chatId] = result;
            return result;
        }

        // Read once, so every row's elapsed value shares the same reference time.
        var now = _clock();
        object? dto(MeshSubChatSession s) => new
        {
            subChatId = s.SubChatId,
            taskTitle = s.Title,
            sourceKind = "UserTask",
            escalationMessage = s.EscalationMessage,
            projectName = ProjectNameOf(s.WorkingDirectory),
            createdAt = s.CreatedAt,
            elapsed = FormatElapsed(now - s.CreatedAt),
            pendingInbox = pendingInboxFor(s.ParentChatId)
        };

        // Only active, escalated sessions are listed, oldest first.
        var rows = _subChats.SnapshotSessions()
            .Where(s => s.HasEscalated && s.IsActive)
            .OrderBy(s => s.CreatedAt)
            .Select(dto)
            .ToArray();
        return Task.FromResult<object?>(rows);
    }

    private Task<object?> HandleGetContext(MeshCommandFrame command, MeshConnectionContext _)
    {
        var sessionId = OptionalString(command.Params, "sessionId") ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams, "escalation.getContext requires a 'sessionId'.");
        // Defaults to 10 and is clamped to 1..100: 500 becomes 100 and 0 becomes 1. A fractional
        // or out-of-range number falls back to the default.
        var lastN = Math.Clamp(OptionalInt(command.Params, "lastN") ?? 10, 1, 100);
        var session = _subChats.SnapshotSessions().FirstOrDefault(s => s.SubChatId == sessionId);
        if (session == null)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Sub-chat not found: " + sessionId);

        var messages = session.MessagesSnapshot();
        // With 25 messages and lastN 10, startIndex is 15, so messages 15..24 are returned. Each
        // row's index is its position in the full history, not in this slice.
        var startIndex = Math.Max(0, messages.Count - lastN);
        var ctx = messages.Skip(startIndex).Select((ChatMessage m, int idx) => (object?)new { role = m.Role.ToString(), text = m.Text.Length > MessageTextCap ? m.Text.Substring(0, MessageTextCap) : m.Text, timestamp = m.Timestamp, hasToolUses = m.ToolUses.Count > 0, index = startIndex + idx }).ToList();
        return Task.FromResult<object?>(new { escalationMessage = session.EscalationMessage, messages = ctx });
    }

    private static string ProjectNameOf(string workingDirectory)
    {
        if (string.IsNullOrEmpty(workingDirectory)) return "";
        try
        {
            // Trailing separators are trimmed so "/work/proj/" yields "proj". A path that fails to
            // parse yields an empty name instead of an error.
            return System.IO.Path.GetFileName(workingDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        }
        catch
        {
            return "";
        }
    }

    private static string FormatElapsed(TimeSpan ts)
    {
        // A negative span, such as a CreatedAt later than the clock, shows as "0s". Hours are
        // never rolled into days: 1 h 30 m 5 s gives "1h 30m", 26 h gives "26h 0m", 90 s gives "1m
        // 30s" and 45.9 s gives "45s".
        if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
        return $"{(int)ts.TotalSeconds}s";
    }

    private static string? OptionalString(JsonElement? @params, string name)
    {
        // Returns null when params are absent or not an object, or when the property is missing or
        // not a string; an empty string is returned as is.
        if (@params is { } p && p.ValueKind == JsonValueKind.Object &&
            p.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString();
        return null;
    }

    private static int? OptionalInt(JsonElement? @params, string name)
    {
        // A number that does not fit a 32-bit integer or has a fraction returns null, just like a
        // missing property.
        if (@params is { } p && p.ValueKind == JsonValueKind.Object &&
            p.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i))
            return i;
        return null;
    }
}
