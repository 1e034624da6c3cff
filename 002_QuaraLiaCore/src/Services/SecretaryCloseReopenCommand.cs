using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure (file-IO-only, WebView-free) parse/dispatch logic for the two OPER-facing
/// secretary commands secretary.close + secretary.reopen.
/// Extracted from HubServer.HandleSecretaryCommand (the
/// wake/prepare/authorize/claim/lease pattern) so the params-parse + outcome/reason
/// guards are testable without an HttpListener. HubServer.HandleSecretaryCommand
/// delegates every secretary.close/secretary.reopen command here.
/// </summary>
public static class SecretaryCloseReopenCommand
{
    /// <summary>
    /// Error is set only when the params are rejected before the journal is touched; Closed=false
    /// with a null Error means the journal itself declined the close.
    /// </summary>
    public sealed record CloseResult(string? Id, bool Closed, string? Outcome, string? Reason, string? Error);

    public sealed record ReopenResult(string? Id, bool Reopened, string? Reason, string? Error);

    /// <summary>
    /// secretary.close {"id","outcome","reason","evidenceChatId"?,"evidenceFromSeq"?,
    /// "evidenceToSeq"?,"evidenceQuote"?}. outcome ∈ {"done","false-positive",
    /// "not-achievable"}. FAIL-CLOSED: missing/unknown outcome, missing/empty reason, or a
    /// params shape that carries {id} but no outcome are all REJECTED — a close must carry a
    /// reason (it is the recorded, auditable justification for the closure).
    /// </summary>
    public static CloseResult Close(string secretaryDir, string? paramsJson)
    {
        // A bare JSON string or non-JSON text is accepted as the id only. p then stays default, so
        // outcome is null and such a close is always rejected.
        if (!TryParseObject(paramsJson, out var p, out var idOnly))
            return new CloseResult(null, false, null, null,
                "secretary.close requires {\"id\":\"...\",\"outcome\":\"done|false-positive|not-achievable\",\"reason\":\"...\"}.");

        // idOnly is set only when the params are not an object, so it never competes with an "id"
        // property.
        var id = idOnly ?? GetString(p, "id");
        if (string.IsNullOrWhiteSpace(id))
            return new CloseResult(null, false, null, null, "secretary.close requires an \"id\".");

        var outcomeStr = GetString(p, "outcome");
        // The raw token is echoed back so the caller sees exactly what was refused.
        if (!TryParseOutcome(outcomeStr, out var outcome))
            return new CloseResult(id, false, outcomeStr, null,
                "secretary.close requires \"outcome\" = done | false-positive | not-achievable.");

        var reason = GetString(p, "reason");
        if (string.IsNullOrWhiteSpace(reason))
            return new CloseResult(id, false, outcome.ToString(), null,
                "secretary.close requires a non-empty \"reason\" (fail-closed — a close must carry a justification).");

        var evidence = ParseEvidence(p);
        var store = new SecretaryJournalService(secretaryDir);
        // Whitespace was checked on the untrimmed values, but the journal and the result always
        // get trimmed ones.
        var closed = store.Close(id.Trim(), outcome, reason.Trim(), evidence);
        return new CloseResult(id.Trim(), closed, outcome.ToString(), reason.Trim(), null);
    }

    /// <summary>
    /// secretary.reopen {"id","reason"}. FAIL-CLOSED: a missing/empty reason is rejected.
    /// The reason is passed to the journal together with the reopened id.
    /// </summary>
    public static ReopenResult Reopen(string secretaryDir, string? paramsJson)
    {
        // As in Close, the bare-id form carries no reason, so it always fails the reason check
        // below.
        if (!TryParseObject(paramsJson, out var p, out var idOnly))
            return new ReopenResult(null, false, null,
                "secretary.reopen requires {\"id\":\"...\",\"reason\":\"...\"}.");

        var id = idOnly ?? GetString(p, "id");
        if (string.IsNullOrWhiteSpace(id))
            return new ReopenResult(null, false, null, "secretary.reopen requires an \"id\".");

        var reason = GetString(p, "reason");
        if (string.IsNullOrWhiteSpace(reason))
            return new ReopenResult(id, false, null,
                "secretary.reopen requires a non-empty \"reason\" (fail-closed — a reopen erases the closure record).");

        var store = new SecretaryJournalService(secretaryDir);
        var reopened = store.Reopen(id.Trim(), reason.Trim());
        return new ReopenResult(id.Trim(), reopened, reason.Trim(), null);
    }

    /// <summary>
    /// Parses the outcome wire token into the enum. Returns false for null/empty or an
    /// unknown token — the caller MUST fail closed (reject the close): secretary.close
    /// requires outcome ∈ {done, false-positive, not-achievable}. Comparison is
    /// case-insensitive.
    /// </summary>
    public static bool TryParseOutcome(string? s, out SecretaryClosureOutcome outcome)
    {
        // Trimmed and lowercased with the invariant culture, so " Done " and "FALSE-POSITIVE"
        // match. Hyphenated and unhyphenated spellings both parse, but "false_positive" does not.
        switch (s?.Trim().ToLowerInvariant())
        {
            case "done": outcome = SecretaryClosureOutcome.Done; return true;
            case "false-positive":
            case "falsepositive": outcome = SecretaryClosureOutcome.FalsePositive; return true;
            case "not-achievable":
            case "notachievable": outcome = SecretaryClosureOutcome.NotAchievable; return true;
            default: outcome = SecretaryClosureOutcome.None; return false;
        }
    }

    private static bool TryParseObject(string? paramsJson, out JsonElement root, out string? idOnly)
    {
        root = default;
        idOnly = null;
        if (string.IsNullOrWhiteSpace(paramsJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(paramsJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Clone is required: the document is disposed when this block exits, and an
                // uncloned RootElement would point into freed memory.
                root = doc.RootElement.Clone();
                return true;
            }
            if (doc.RootElement.ValueKind == JsonValueKind.String)
            {
                // A whitespace-only string id counts as a parse failure, not an empty id.
                idOnly = doc.RootElement.GetString()?.Trim();
                return !string.IsNullOrWhiteSpace(idOnly);
            }
            return false;
        }
        catch (JsonException)
        {
            // Not JSON at all — treat the raw token as a bare id (CLI tolerance).
            idOnly = paramsJson.Trim();
            return !string.IsNullOrWhiteSpace(idOnly);
        }
    }

    private static SecretaryClosureEvidence? ParseEvidence(JsonElement root)
    {
        // In the bare-id form the root is default (Undefined), so there is never evidence.
        if (root.ValueKind != JsonValueKind.Object) return null;
        var chatId = GetString(root, "evidenceChatId");
        var quote = GetString(root, "evidenceQuote");
        var from = GetLong(root, "evidenceFromSeq");
        var to = GetLong(root, "evidenceToSeq");
        // Empty strings count as absent, but a sequence of 0 counts as present because only null
        // is tested.
        if (string.IsNullOrEmpty(chatId) && string.IsNullOrEmpty(quote) && from == null && to == null) return null;
        return new SecretaryClosureEvidence(string.IsNullOrEmpty(chatId) ? null : chatId, from, to,
            string.IsNullOrEmpty(quote) ? null : quote);
    }

    private static string? GetString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    private static long? GetLong(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v)) return null;
        // Fractional numbers or numbers outside Int64 yield null rather than failing. For example,
        // 3.5 is dropped.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) return l;
        // A quoted number such as "42" is accepted as 42.
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var l2)) return l2;
        return null;
    }
}
