using System.Security.Cryptography;
using System.Text;

namespace CloudStandIn;

/// <summary>The cloud under <c>/api</c>: sign-in and session renewal, mail, media (with the S3-like upload and
/// download it points to) and chat sync.</summary>
static class Cloud
{
    private const long LimitBytes = 1L << 30;
    private const long MaxObjectBytes = 100L << 20;
    private const int MailRetentionDays = 30;

    public static void Map(WebApplication app, Store store)
    {
        MapAuth(app, store);
        MapMail(app, store);
        MapMedia(app, store);
        MapSync(app, store);
    }

    private static void MapAuth(WebApplication app, Store store)
    {
        // The plain sign-in stand-in: whoever names an address gets a session for it.
        app.MapPost("/api/auth/signin", (SignInBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@')) return Store.Error(400, "an email address is required.");
            lock (store.Gate)
            {
                var account = store.SignIn(body.Email, body.DisplayName);
                var (token, expiresAt) = store.IssueSession(account);
                Console.WriteLine($"auth: {account.Email} signed in ({account.ProfileId})");
                return Results.Json(new
                {
                    success = true, token, expiresAt, userEmail = account.Email, userId = account.ProfileId,
                    displayName = account.DisplayName ?? account.Email,
                });
            }
        });

        app.MapPost("/api/auth/session/renew", (RenewBody body) =>
        {
            lock (store.Gate)
            {
                if (store.ReadSession(body.Token) is not { } account) return Store.Error(401, "invalid_token");
                var (token, expiresAt) = store.IssueSession(account);
                return Results.Json(new { token, expiresInSeconds = (long)(expiresAt - DateTime.UtcNow).TotalSeconds });
            }
        });
    }

    private static void MapMail(WebApplication app, Store store)
    {
        app.MapGet("/api/mail/address", (HttpContext ctx) => store.With(ctx, c =>
            Results.Json(new { address = c.Account.MailAddress, status = "active" })));

        app.MapGet("/api/mail/messages", (HttpContext ctx, int? limit, int? offset) => store.With(ctx, c =>
        {
            c.Account.Inbox.RemoveAll(m => m.DateUtc.AddDays(MailRetentionDays) < DateTime.UtcNow);
            return Results.Json(c.Account.Inbox.OrderByDescending(m => m.Uid).Skip(offset ?? 0).Take(limit ?? 25).Select(m => new
            {
                uid = m.Uid.ToString(), from = m.From, fromName = m.FromName, subject = m.Subject,
                preview = m.Body.Length > 120 ? m.Body[..120] : m.Body, dateUtc = m.DateUtc, seen = m.Seen,
                hasAttachments = m.Attachments.Count > 0, deleteAfterUtc = m.DateUtc.AddDays(MailRetentionDays),
                retentionDaysLeft = (int)(m.DateUtc.AddDays(MailRetentionDays) - DateTime.UtcNow).TotalDays,
            }));
        }));

        app.MapGet("/api/mail/messages/{uid}", (HttpContext ctx, string uid) => store.With(ctx, c =>
            Find(c, uid) is not { } m ? Store.Error(404, "no such message.") : Results.Json(new
            {
                uid = m.Uid.ToString(), from = m.From, fromName = m.FromName, to = m.To, subject = m.Subject, dateUtc = m.DateUtc,
                seen = m.Seen, deleteAfterUtc = m.DateUtc.AddDays(MailRetentionDays),
                retentionDaysLeft = (int)(m.DateUtc.AddDays(MailRetentionDays) - DateTime.UtcNow).TotalDays, body = m.Body,
                attachments = m.Attachments.Select((a, index) => new { index, fileName = a.FileName, contentType = a.ContentType, size = a.Bytes.Length }),
            })));

        app.MapPost("/api/mail/messages/{uid}/seen", (HttpContext ctx, string uid) => store.With(ctx, c =>
        {
            if (Find(c, uid) is not { } m) return Store.Error(404, "no such message.");
            m.Seen = true;
            return Results.Json(new { ok = true });
        }));

        // The attachment's bytes become a media item of the account; only its id goes back.
        app.MapPost("/api/mail/messages/{uid}/attachments/{index:int}/store", (HttpContext ctx, string uid, int index) => store.With(ctx, c =>
        {
            if (Find(c, uid) is not { } m || index < 0 || index >= m.Attachments.Count) return Store.Error(404, "no such attachment.");
            var a = m.Attachments[index];
            var item = new MediaItem { ProfileId = c.Account.ProfileId, Name = a.FileName, ContentType = a.ContentType, Size = a.Bytes.Length, Uploaded = true };
            File.WriteAllBytes(PathOf(store, item), a.Bytes);
            store.Media[item.Id] = item;
            return Results.Json(new { mediaId = item.Id, fileName = a.FileName, contentType = a.ContentType, size = a.Bytes.Length });
        }));

        // Delivery reaches the mailboxes the stand-in holds, its own address included.
        app.MapPost("/api/mail/send", (HttpContext ctx, MailSendBody body) => store.With(ctx, c =>
        {
            if (string.IsNullOrWhiteSpace(body.To)) return Store.Error(400, "to is required.");
            if (Deliver(store, body.To, c.Account.MailAddress, c.Account.DisplayName, body.Subject ?? "", body.Body ?? "", []) is not { } uid)
                return Store.Error(422, $"the stand-in delivers only to the mailboxes it holds; there is none at '{body.To}'.");
            return Results.Json(new { messageId = $"<{uid}.{Guid.NewGuid():N}@cognit.standin.local>" });
        }));

        // Mail from outside (multipart: to, from, fromName, subject, body and any files), as an inbound mail host
        // would hand it over.
        app.MapPost("/api/mail/inbound", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var attachments = new List<MailAttachment>();
            foreach (var file in form.Files)
            {
                using var bytes = new MemoryStream();
                await file.CopyToAsync(bytes);
                attachments.Add(new MailAttachment(file.FileName, file.ContentType ?? "application/octet-stream", bytes.ToArray()));
            }
            lock (store.Gate)
                return Deliver(store, form["to"].ToString(), form["from"].ToString(), form["fromName"].ToString(),
                        form["subject"].ToString(), form["body"].ToString(), attachments) is { } uid
                    ? Results.Json(new { uid = uid.ToString() })
                    : Store.Error(422, $"no mailbox at '{form["to"]}'.");
        });
    }

    private static MailMessage? Find(Caller c, string uid) => c.Account.Inbox.FirstOrDefault(m => m.Uid.ToString() == uid);

    /// <summary>Puts the message in the inbox of the account holding <paramref name="to"/>; null when none does.
    /// Call under the gate.</summary>
    private static int? Deliver(Store store, string to, string from, string? fromName, string subject, string body, List<MailAttachment> attachments)
    {
        var account = store.Accounts.Values.FirstOrDefault(a => string.Equals(a.MailAddress, to.Trim(), StringComparison.OrdinalIgnoreCase));
        if (account is null) return null;
        var uid = account.NextUid++;
        account.Inbox.Add(new MailMessage
        {
            Uid = uid, From = from, FromName = string.IsNullOrEmpty(fromName) ? null : fromName, To = account.MailAddress,
            Subject = subject, Body = body, Attachments = attachments,
        });
        Console.WriteLine($"mail: {from} -> {account.MailAddress} \"{subject}\" (uid {uid})");
        return uid;
    }

    private static void MapMedia(WebApplication app, Store store)
    {
        app.MapPost("/api/media/upload-init", (HttpContext ctx, UploadInitBody body) => store.With(ctx, c =>
        {
            if (string.IsNullOrWhiteSpace(body.FileName) || body.Size <= 0) return Store.Error(400, "fileName and a positive size are required.");
            if (body.Size > MaxObjectBytes) return Store.Error(413, $"an object may hold at most {MaxObjectBytes} bytes.");
            var used = UsedBytes(store, c.Account);
            if (used + body.Size > LimitBytes)
                return Results.Json(new { error = "quota-exceeded", usedBytes = used, limitBytes = LimitBytes, reserveBytes = body.Size }, statusCode: 402);
            var item = new MediaItem
            {
                ProfileId = c.Account.ProfileId, Name = Path.GetFileName(body.FileName), ContentType = body.ContentType ?? "application/octet-stream",
                Size = body.Size, ChatId = body.ChatId,
            };
            store.Media[item.Id] = item;
            var expiresAt = DateTime.UtcNow.AddMinutes(15);
            var fields = new Dictionary<string, string>
            {
                ["key"] = item.Key, ["x-standin-signature"] = store.Sign("upload:" + item.Key), ["success_action_status"] = "204",
            };
            return Results.Json(new { mediaId = item.Id, expiresAt, presignedPost = new { url = Store.Origin(ctx) + "/s3/upload", fields, expiresAt } });
        }));

        // The presigned POST upload-init points to: the signed key names the item, the file must be the declared size.
        app.MapPost("/s3/upload", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var key = form["key"].ToString();
            MediaItem? item;
            lock (store.Gate) item = store.Media.Values.FirstOrDefault(m => m.Key == key && !m.Uploaded);
            if (item is null || form.Files["file"] is not { } file || form["x-standin-signature"] != store.Sign("upload:" + key))
                return Store.Error(403, "the upload does not match a pending upload-init.");
            if (file.Length != item.Size) return Store.Error(400, $"the file holds {file.Length} bytes, not the {item.Size} declared.");
            await using (var target = File.Create(PathOf(store, item)))
                await file.CopyToAsync(target);
            lock (store.Gate) item.Uploaded = true;
            Console.WriteLine($"media: stored {item.Name} ({item.Size} bytes) as {item.Id}");
            return Results.StatusCode(204);
        });

        app.MapGet("/api/media/usage", (HttpContext ctx) => store.With(ctx, c =>
            Results.Json(new { usedBytes = UsedBytes(store, c.Account), limitBytes = LimitBytes, tier = "house" })));

        app.MapGet("/api/media", (HttpContext ctx) => store.With(ctx, c =>
        {
            var q = ctx.Request.Query;
            var items = store.Media.Values.Where(m => m.ProfileId == c.Account.ProfileId && m.Uploaded);
            if (q["prefix"].ToString() is { Length: > 0 } prefix) items = items.Where(m => m.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (q["contentType"].ToString() is { Length: > 0 } type) items = items.Where(m => m.ContentType.StartsWith(type, StringComparison.OrdinalIgnoreCase));
            if (q["query"].ToString() is { Length: > 0 } text) items = items.Where(m => m.Name.Contains(text, StringComparison.OrdinalIgnoreCase));
            if (DateTime.TryParse(q["createdFrom"], out var from)) items = items.Where(m => m.CreatedAt >= from.ToUniversalTime());
            if (DateTime.TryParse(q["createdTo"], out var to)) items = items.Where(m => m.CreatedAt <= to.ToUniversalTime());
            Func<MediaItem, object> order = q["sort"].ToString() switch { "name" => m => m.Name, "size" => m => m.Size, _ => m => m.CreatedAt };
            var list = (q["dir"] == "asc" ? items.OrderBy(order) : items.OrderByDescending(order)).ToList();
            var offset = int.TryParse(q["pageToken"], out var o) ? o : 0;
            var pageSize = int.TryParse(q["pageSize"], out var p) && p > 0 ? p : 50;
            return Results.Json(new
            {
                items = list.Skip(offset).Take(pageSize).Select(m => new
                {
                    mediaId = m.Id, key = m.Key, name = m.Name, contentType = m.ContentType, sizeBytes = m.Size, createdAt = m.CreatedAt,
                    originChatId = m.ChatId, originMachine = (string?)null, hasActiveShare = Shared(m),
                }),
                nextPageToken = offset + pageSize < list.Count ? (offset + pageSize).ToString() : null,
            });
        }));

        // The render GET answers with a redirect to a signed download address, as the S3-backed cloud does.
        app.MapGet("/api/media/{id:guid}", (HttpContext ctx, Guid id) => store.With(ctx, c => Own(store, c, id) is not { } m
            ? Store.Error(404, "no such media.")
            : Results.Redirect($"{Store.Origin(ctx)}/s3/object/{m.Id:D}?signature={store.Sign("get:" + m.Id)}")));

        app.MapGet("/s3/object/{id:guid}", (Guid id, string? signature) =>
        {
            lock (store.Gate)
                return store.Media.TryGetValue(id, out var m) && m.Uploaded && signature == store.Sign("get:" + id)
                    ? Results.File(PathOf(store, m), m.ContentType, m.Name)
                    : Results.StatusCode(403);
        });

        app.MapPost("/api/media/{id:guid}/share", (HttpContext ctx, Guid id) => store.With(ctx, c =>
        {
            if (Own(store, c, id) is not { } m) return Store.Error(404, "no such media.");
            m.ShareToken = Store.NewToken();
            m.ShareExpiresAt = DateTime.UtcNow.AddDays(7);
            return Results.Json(new { shareUrl = $"{Store.Origin(ctx)}/s/{m.ShareToken}", expiresAt = m.ShareExpiresAt });
        }));

        app.MapDelete("/api/media/{id:guid}/share", (HttpContext ctx, Guid id) => store.With(ctx, c =>
        {
            if (Own(store, c, id) is not { } m) return Store.Error(404, "no such media.");
            (m.ShareToken, m.ShareExpiresAt) = (null, null);
            return Results.NoContent();
        }));

        app.MapDelete("/api/media/{id:guid}", (HttpContext ctx, Guid id) => store.With(ctx, c =>
        {
            if (Own(store, c, id) is not { } m) return Store.Error(404, "no such media.");
            store.Media.Remove(id);
            File.Delete(PathOf(store, m));
            return Results.NoContent();
        }));

        app.MapGet("/s/{token}", (string token) =>
        {
            lock (store.Gate)
                return store.Media.Values.FirstOrDefault(m => m.ShareToken == token && Shared(m)) is { } m
                    ? Results.File(PathOf(store, m), m.ContentType, m.Name)
                    : Results.NotFound();
        });
    }

    private static string PathOf(Store store, MediaItem item) => Path.Combine(store.Folder, item.Id.ToString("D"));

    private static long UsedBytes(Store store, Account account) =>
        store.Media.Values.Where(m => m.ProfileId == account.ProfileId && m.Uploaded).Sum(m => m.Size);

    private static bool Shared(MediaItem m) => m.ShareToken is not null && m.ShareExpiresAt > DateTime.UtcNow;

    private static MediaItem? Own(Store store, Caller c, Guid id) =>
        store.Media.TryGetValue(id, out var m) && m.ProfileId == c.Account.ProfileId && m.Uploaded ? m : null;

    private static void MapSync(WebApplication app, Store store)
    {
        app.MapGet("/api/sync/chats", (HttpContext ctx) => store.With(ctx, c => Results.Json(c.Account.Chats.Values.Select(chat => new
        {
            chatId = chat.ChatId, version = chat.Version, ownerMachine = chat.OwnerMachine, contentHash = chat.ContentHash,
            updatedAt = chat.UpdatedAt, title = chat.Title,
        }))));

        // Each push of a chat gets the next version; the hash must be the SHA-256 of the content as sent.
        app.MapPost("/api/sync/chats", (HttpContext ctx, ChatPushBody body) => store.With(ctx, c =>
        {
            if (string.IsNullOrWhiteSpace(body.ChatId) || body.ContentJson is null) return Store.Error(400, "chatId and contentJson are required.");
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body.ContentJson)));
            if (!string.Equals(hash, body.ContentHash, StringComparison.OrdinalIgnoreCase)) return Store.Error(400, "contentHash is not the SHA-256 of contentJson.");
            var version = (c.Account.Chats.GetValueOrDefault(body.ChatId)?.Version ?? 0) + 1;
            var now = DateTime.UtcNow;
            c.Account.Chats[body.ChatId] = new SyncedChat(body.ChatId, version, body.OwnerMachine ?? "", body.LastWriterMachine ?? "",
                body.ContentJson, hash, now, body.Title);
            Console.WriteLine($"sync: chat {body.ChatId} \"{body.Title}\" from {body.LastWriterMachine} is version {version}");
            return Results.Json(new { version, serverTimestamp = now });
        }));

        app.MapGet("/api/sync/chats/{chatId}", (HttpContext ctx, string chatId) => store.With(ctx, c =>
            c.Account.Chats.GetValueOrDefault(chatId) is not { } chat ? Store.Error(404, "no such chat.") : Results.Json(new
            {
                chatId = chat.ChatId, contentJson = chat.ContentJson, version = chat.Version, ownerMachine = chat.OwnerMachine,
                lastWriterMachine = chat.LastWriterMachine, contentHash = chat.ContentHash, updatedAt = chat.UpdatedAt, title = chat.Title,
            })));
    }

    private sealed record SignInBody(string? Email, string? DisplayName);
    private sealed record RenewBody(string? Token);
    private sealed record MailSendBody(string? To, string? Subject, string? Body);
    private sealed record UploadInitBody(string? ChatId, long Size, string? FileName, string? ContentType);
    private sealed record ChatPushBody(string? ChatId, string? OwnerMachine, string? LastWriterMachine, string? ContentJson,
        string? ContentHash, string? Title);
}
