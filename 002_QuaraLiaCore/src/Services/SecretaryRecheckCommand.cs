using System.Text.Json;
using static QuaraLia.Core.Infrastructure.Validation;

namespace QuaraLia.Core.Services;

/// <summary>
/// Operational rewind for <c>secretary.recheck</c> — the only bounded path back into history the
/// cursor already advanced past. Extracted from the in-exe handler (2026-07-20, wq-topics2) so the
/// params contract is pinned by Core tests instead of living as an unreachable <c>internal</c> in
/// the exe; the handler is now a thin delivery wrapper around this.
/// </summary>
public static class SecretaryRecheckCommand
{
    /// <summary>
    /// Parses <paramref name="paramsJson"/> (JSON object <c>{"chatId":"…"}</c>, a JSON string, or
    /// bare id text) and rewinds the chat's examined watermark to <c>seq</c> (default 0 = whole
    /// history), or requeues every chat that has actual examined progress (<c>{"all":true}</c>).
    /// Rewind-only unless <c>"advance":true</c> is given. <paramref name="secretaryDir"/> must
    /// already be allowed by <see cref="SecretarySecurityPolicy.GetPrivateDataDirectory"/> (the
    /// handler computes it through the policy; the extraction must not widen that boundary by
    /// injecting the path) — exceptions propagate exactly as the stores throw them, same as before.
    /// </summary>
    public static RecheckResult Run(string secretaryDir, string? paramsJson)
    {
        // Fails for empty input, a JSON array, number or boolean, or a blank JSON string. Text
        // that is not valid JSON still passes as a bare id.
        if (!TryParseObject(paramsJson, out var obj, out var idOnly))
            return new RecheckResult(null, null, null, null,
                "secretary.recheck requires {\"chatId\":\"...\"} (optional {\"seq\":N}; or {\"all\":true} to "
                + "requeue every advanced chat).");
        var store = new SecretaryCursorStore(secretaryDir);
        // Only the JSON literal true selects this branch, and chatId, seq and advance are then
        // ignored. Only cursors above zero whose ids match ChatIdPattern are rewound to 0, in
        // ordinal order.
        if (GetBool(obj, "all"))
        {
            // Rewind EVERY chat that has actual examined progress (cursor>0). Sequential awaited
            // rewinds are already serialized by SecretaryCursorStore's process-wide gate and the
            // worker resumes under its per-chat instance lock (advance-only), so no revert race.
            var advanced = store.GetAllCursors()
                .Where(kv => kv.Value > 0)
                .Select(kv => kv.Key)
                .Where(id => ChatIdPattern.IsMatch(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
            // Count only the chats the rewind PROVABLY took (RewindCursor set cursor=0). The
            // store's lock gate returns short on exclusive contention — the tick's atomic
            // batch-claim holds it widely — and counting those "queued" while ids are never
            // scanned again is the observed 2026-07-28 perfect-no-op (judge 827682e7).
            var rewound = advanced.Where(id => store.RewindCursor(id, 0L)).ToList();
            // A partial rewind is still reported as success, listing only the ids that took. With
            // no advanced chats the result is Queued 0 with an empty list, not an error.
            if (rewound.Count == 0 && advanced.Count > 0)
                return new RecheckResult(null, null, null, null,
                    $"secretary.recheck could not rewind any of the {advanced.Count} advanced chat(s) — the "
                    + "cursor store was unavailable (a peer host may hold it). Nothing was requeued; try again.");
            return new RecheckResult(null, null, rewound.Count, rewound, null);
        }
        // A bare id takes precedence over the chatId property. A non-string chatId reads as
        // missing.
        var chatId = (idOnly ?? GetString(obj, "chatId"))?.Trim();
        if (string.IsNullOrWhiteSpace(chatId))
            return new RecheckResult(null, null, null, null, "secretary.recheck requires a \"chatId\".");
        chatId = chatId.Trim();
        if (!ChatIdPattern.IsMatch(chatId))
            return new RecheckResult(chatId, null, null, null, $"secretary.recheck rejected an invalid chatId '{chatId}'.");
        // Accepts a JSON integer or a numeric string. A fractional or unparsable value falls back
        // to 0, the whole history, and negatives are clamped to 0.
        var seq = GetLong(obj, "seq") ?? 0L;
        if (seq < 0) seq = 0;
        // Strict operational semantics (judge 827682e7, thread 008): an explicit seq above the
        // current cursor would REPLAY LESS than asked — rewind to the cursor and skip ahead,
        // while reporting success. Unless "advance":true is explicit, the handler refuses
        // instead of silently skipping ahead.
        var before = store.GetCursor(chatId);
        // A seq equal to the current cursor is allowed.
        if (seq > before && !GetBool(obj, "advance"))
            return new RecheckResult(chatId, null, null, null,
                $"secretary.recheck rewinds; seq {seq} is ABOVE the current cursor of '{chatId}' ({before}), "
                + $"which would move the secretary PAST history it never read rather than re-examine it — and "
                + $"that range would then report as examined. Use a seq <= {before} (omit it for 0 = the whole "
                + $"history), or pass \"advance\":true if you really do mean to skip ahead. Nothing changed.");
        // Only report the replay point if the rewind PERSISTED: a rewind that lost the
        // cross-process store gate or failed to write leaves the cursor where it was.
        if (!store.RewindCursor(chatId, seq))
            return new RecheckResult(chatId, null, null, null,
                $"secretary.recheck could not rewind '{chatId}' — the cursor store was unavailable (a peer "
                + "host may hold it) or the write failed. Nothing changed; try again.");
        // RewoundTo is the requested seq, which can exceed the earlier cursor only when advance
        // was given.
        return new RecheckResult(chatId, seq, null, null, null);
    }

    // Params that never spawn pollution: a structured {"chatId" | "all" | "advance"} object, or bare
    // id text.
    private static bool TryParseObject(string? paramsJson, out JsonElement root, out string? idOnly)
    {
        // For a bare id the root stays default (Undefined). This is why every Get* helper checks
        // ValueKind before reading properties.
        root = default;
        idOnly = null;
        if (string.IsNullOrWhiteSpace(paramsJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(paramsJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Cloned because the document and its buffer are disposed when the using scope
                // ends.
                root = doc.RootElement.Clone();
                return true;
            }
            if (doc.RootElement.ValueKind == JsonValueKind.String)
            {
                idOnly = doc.RootElement.GetString()?.Trim();
                return !string.IsNullOrWhiteSpace(idOnly);
            }
            return false;
        }
        catch (System.Text.Json.JsonException) { idOnly = paramsJson.Trim(); return true; }
    }

    private static string? GetString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static bool GetBool(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return false;
        // Only the JSON literal true counts. The string "true" or the number 1 reads as false.
        return v.ValueKind == JsonValueKind.True;
    }

    private static long? GetLong(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return null;
        // Numbers outside the long range, or with a fractional part, fail TryGetInt64 and yield
        // null.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s)) return s;
        return null;
    }

    /// <summary>Outcome of <see cref="Run"/> — exactly one of the result sets is populated.</summary>
    public sealed record RecheckResult(string? ChatId, long? RewoundTo, int? Queued, IReadOnlyList<string>? ChatIds, string? Error);
}
