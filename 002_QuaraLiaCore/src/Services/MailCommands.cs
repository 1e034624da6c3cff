/*
 * Maps command names to handlers that take a raw JSON arguments element. Each handler reads typed
 * arguments with GetString and GetInt, throws ArgumentException when a required one is missing,
 * calls the matching client method, and passes the result flags through Gate, which throws on
 * non-premium or failure. On success it returns an anonymous object with camelCase members for the
 * caller to serialize. mail.attach adds a second step after a successful store: the injected
 * delegate turns the returned MediaId into a local path.
 */
using System.Text.Json;

namespace QuaraLia.Core.Services
{
    // Command handlers for the Cognit mail. Each delegates to MailCloudClient; failures throw with a clear
    // message. CommandNames lists the exposed command names.
    //
    // mail.attach returns only the MediaId + metadata plus a LOCAL filesystem path (the stored blob,
    // materialized by the injected delegate) -- never bytes/base64. The attachment is never run or opened.
    //
    // mail.send takes 'to', 'subject', 'body' and an optional 'replyToUid'. mail.read returns
    // fromName/deleteAfterUtc/retentionDaysLeft; mail.list adds preview + deleteAfterUtc/retentionDaysLeft per row
    // (null on an older cloud).
    public sealed class MailCommands
    {
        // Reserved authorization wording for a non-premium account.
        public const string PremiumGateMessage = "Cognit mail requires premium";

        /// <summary>
        /// Must list the same names that the constructor registers in Handlers; nothing here keeps
        /// the two in sync.
        /// </summary>
        public static readonly string[] CommandNames =
        {
            "mail.address",
            "mail.list",
            "mail.read",
            "mail.attach",
            "mail.markSeen",
            "mail.send",
        };

        private readonly MailCloudClient _mail;
        /// <summary>
        /// Turns a stored MediaId into a local file path; it is called only after the store has
        /// passed Gate.
        /// </summary>
        private readonly Func<Guid, CancellationToken, Task<string>> _materializeMedia;

        public MailCommands(MailCloudClient mail, Func<Guid, CancellationToken, Task<string>> materializeMedia)
        {
            _mail = mail;
            _materializeMedia = materializeMedia;
            // Handlers are method groups bound to this instance, and the default string comparer
            // matches names case-sensitively, so "mail.Read" finds no handler.
            Handlers = new Dictionary<string, Func<JsonElement, CancellationToken, Task<object?>>>
            {
                ["mail.address"] = AddressAsync,
                ["mail.list"] = ListAsync,
                ["mail.read"] = ReadAsync,
                ["mail.attach"] = AttachAsync,
                ["mail.markSeen"] = MarkSeenAsync,
                ["mail.send"] = SendAsync,
            };
        }

        // command name -> async handler over the raw args element.
        public IReadOnlyDictionary<string, Func<JsonElement, CancellationToken, Task<object?>>> Handlers { get; }

        private async Task<object?> AddressAsync(JsonElement p, CancellationToken ct)
        {
            var r = await _mail.GetAddressAsync(ct).ConfigureAwait(false);
            Gate(r.Ok, r.NotPremium, r.Reason);
            // available can be hard-coded true because Gate has already thrown for every other
            // outcome.
            return new { address = r.Address, status = r.Status, available = true };
        }

        private async Task<object?> ListAsync(JsonElement p, CancellationToken ct)
        {
            // Defaults apply when a field is missing, is not a number, or does not fit Int32, e.g.
            // 1.5 or the string "10" both give limit 25.
            var limit = GetInt(p, "limit") ?? 25;
            var offset = GetInt(p, "offset") ?? 0;
            var r = await _mail.ListAsync(limit, offset, ct).ConfigureAwait(false);
            Gate(r.Ok, r.NotPremium, r.Reason);
            return new { messages = r.Messages.Select(m => new { uid = m.Uid, from = m.From, subject = m.Subject, date = m.Date, seen = m.Seen, hasAttachments = m.HasAttachments, fromName = m.FromName, preview = m.Preview, deleteAfterUtc = m.DeleteAfterUtc, retentionDaysLeft = m.RetentionDaysLeft }).ToList() };
        }

        private async Task<object?> ReadAsync(JsonElement p, CancellationToken ct)
        {
            // Only a missing or non-string uid is rejected; an empty string passes through to the
            // request.
            var uid = GetString(p, "uid") ?? throw new ArgumentException("uid is required");
            var r = await _mail.ReadAsync(uid, ct).ConfigureAwait(false);
            Gate(r.Ok, r.NotPremium, r.Reason);
            return new
            {
                uid = r.Uid, from = r.From, fromName = r.FromName, to = r.To, subject = r.Subject, date = r.DateUtc, seen = r.Seen,
                deleteAfterUtc = r.DeleteAfterUtc, retentionDaysLeft = r.RetentionDaysLeft,
                body = r.Body, attachments = r.Attachments.Select(a => new { index = a.Index, fileName = a.FileName, contentType = a.ContentType, size = a.SizeBytes }).ToList(),
            };
        }

        private async Task<object?> AttachAsync(JsonElement p, CancellationToken ct)
        {
            var uid = GetString(p, "uid") ?? throw new ArgumentException("uid is required");
            var index = GetInt(p, "index") ?? throw new ArgumentException("index is required");
            // Rejected before any request is sent; index 0 is allowed.
            if (index < 0) throw new ArgumentException("index must be non-negative");
            var stored = await _mail.StoreAttachmentAsync(uid, index, ct).ConfigureAwait(false);
            Gate(stored.Ok, stored.NotPremium, stored.Reason);
            // Materialize the stored blob to a local file so the caller gets a filesystem path, never bytes in JSON.
            var path = await _materializeMedia(stored.MediaId, ct).ConfigureAwait(false);
            // path is the materialized local file, placed next to the metadata the server
            // returned.
            return new { mediaId = stored.MediaId, fileName = stored.FileName, path, contentType = stored.ContentType, size = stored.Size };
        }

        private async Task<object?> MarkSeenAsync(JsonElement p, CancellationToken ct)
        {
            var uid = GetString(p, "uid") ?? throw new ArgumentException("uid is required");
            var r = await _mail.MarkSeenAsync(uid, ct).ConfigureAwait(false);
            Gate(r.Ok, r.NotPremium, r.Reason);
            return new { ok = true };
        }

        private async Task<object?> SendAsync(JsonElement p, CancellationToken ct)
        {
            var to = GetString(p, "to");
            // 'to' must contain a non-space character, while subject and body only have to be
            // present, e.g. "subject":"" is accepted but "to":"  " is rejected.
            if (string.IsNullOrWhiteSpace(to)) throw new ArgumentException("to is required");
            var subject = GetString(p, "subject") ?? throw new ArgumentException("subject is required");
            var body = GetString(p, "body") ?? throw new ArgumentException("body is required");
            var replyToUid = GetString(p, "replyToUid");   // optional
            var r = await _mail.SendAsync(to, subject, body, replyToUid, ct).ConfigureAwait(false);
            Gate(r.Ok, r.NotPremium, r.Reason);
            return new { sent = true, messageId = r.MessageId };
        }

        // Throws InvalidOperationException on either a non-premium account or a failed request.
        private static void Gate(bool ok, bool notPremium, string? reason)
        {
            // NotPremium is checked first, so a 403 always yields the fixed premium wording
            // whatever reason the server sent.
            if (notPremium) throw new InvalidOperationException(PremiumGateMessage);
            // Without a reason the generic message is used, e.g. a 403 with an empty body hits the
            // line above, and a 500 whose reason is null lands here.
            if (!ok) throw new InvalidOperationException(reason ?? "Cognit mail request failed.");
        }

        private static string? GetString(JsonElement p, string name)
        {
            // A default (Undefined) or Null element means no arguments at all, so every field
            // reads as absent; the property lookup below needs an object root.
            if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
            return p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static int? GetInt(JsonElement p, string name)
        {
            if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
            // Rejects numbers that are fractional or outside Int32 range, so callers see null and
            // use their default or their required-argument error.
            return p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
        }
    }
}
