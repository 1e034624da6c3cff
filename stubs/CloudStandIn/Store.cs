using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

/// <summary>The stand-in's whole state, guarded by <see cref="Gate"/>: accounts, the relay's machines and the
/// cloud's data (media bytes live in <see cref="Folder"/>).</summary>
sealed class Store(string folder)
{
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    public readonly object Gate = new();
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Folder { get; } = folder;
    public Dictionary<string, Account> Accounts { get; } = new();
    public Dictionary<string, Machine> Machines { get; } = new();
    public Dictionary<string, string> MachineTokens { get; } = new();
    public Dictionary<string, (string ProfileId, string MintedBy, DateTime ExpiresAt)> PairingCodes { get; } = new();
    public Dictionary<string, (Caller Caller, DateTime ExpiresAt)> Tickets { get; } = new();
    public List<Peer> Clients { get; } = new();
    public Dictionary<string, (Peer Client, string Id, string MachineId)> Pending { get; } = new();
    public Dictionary<Guid, MediaItem> Media { get; } = new();

    public static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    public string Sign(string text) => Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(text)));

    /// <summary>The account of <paramref name="email"/>; its profile id follows from the address, so each sign-in
    /// with the same address lands in the same profile.</summary>
    public Account SignIn(string email, string? displayName)
    {
        var profileId = "prof-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..16];
        if (!Accounts.TryGetValue(profileId, out var account))
        {
            var local = new string(email.Split('@')[0].ToLowerInvariant().Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-').ToArray());
            var address = $"{(local.Length > 0 ? local : "user")}@cognit.standin.local";
            if (Accounts.Values.Any(a => a.MailAddress == address))
                address = address.Replace("@", "-" + profileId[5..11] + "@");
            account = Accounts[profileId] = new Account { ProfileId = profileId, Email = email.Trim(), MailAddress = address };
        }
        if (!string.IsNullOrWhiteSpace(displayName)) account.DisplayName = displayName;
        return account;
    }

    /// <summary>A signed session JWT (HS256) whose nameid/sub is the profile id.</summary>
    public (string Token, DateTime ExpiresAt) IssueSession(Account account)
    {
        var now = DateTimeOffset.UtcNow;
        var expires = now + SessionLifetime;
        var header = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            nameid = account.ProfileId, sub = account.ProfileId, email = account.Email, name = account.DisplayName,
            iat = now.ToUnixTimeSeconds(), exp = expires.ToUnixTimeSeconds(),
        }));
        return ($"{header}.{payload}.{Sign(header + "." + payload)}", expires.UtcDateTime);
    }

    /// <summary>The account a session token was issued to, when its signature holds and it has not expired.</summary>
    public Account? ReadSession(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(Sign(parts[0] + "." + parts[1])), Encoding.UTF8.GetBytes(parts[2])))
            return null;
        var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
        if ((long)claims["exp"]! < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return Accounts.GetValueOrDefault((string)claims["sub"]!);
    }

    /// <summary>The caller a request's bearer names: a machine by its machine token, or an account by its session.
    /// Call under <see cref="Gate"/>.</summary>
    public Caller? Authenticate(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        if (token is null) return null;
        if (MachineTokens.TryGetValue(token, out var machineId))
            return new Caller(Accounts[Machines[machineId].ProfileId], Machines[machineId]);
        return ReadSession(token) is { } account ? new Caller(account, null) : null;
    }

    /// <summary>Runs <paramref name="action"/> under the gate for an authenticated caller; 401 otherwise.</summary>
    public IResult With(HttpContext ctx, Func<Caller, IResult> action)
    {
        lock (Gate)
            return Authenticate(ctx) is { } caller ? action(caller) : Error(401, "invalid_token");
    }

    public static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

    public static string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
}

sealed record Caller(Account Account, Machine? Machine);

sealed class Account
{
    public required string ProfileId { get; init; }
    public required string Email { get; init; }
    public required string MailAddress { get; init; }
    public string? DisplayName { get; set; }
    public List<MailMessage> Inbox { get; } = new();
    public int NextUid { get; set; } = 1;
    public Dictionary<string, SyncedChat> Chats { get; } = new();
}

sealed class Machine
{
    public required string Id { get; init; }
    public required string ProfileId { get; set; }
    public required string DisplayName { get; set; }
    public required string Token { get; set; }
    public required string EnrolledVia { get; set; }
    public string? PairingMintedBy { get; set; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public DateTime? LastSeenAt { get; set; }
    public string? LastSeenFrom { get; set; }
    public Peer? Peer { get; set; }
}

sealed record MailAttachment(string FileName, string ContentType, byte[] Bytes);

sealed class MailMessage
{
    public required int Uid { get; init; }
    public required string From { get; init; }
    public string? FromName { get; init; }
    public required string To { get; init; }
    public required string Subject { get; init; }
    public required string Body { get; init; }
    public DateTime DateUtc { get; } = DateTime.UtcNow;
    public bool Seen { get; set; }
    public List<MailAttachment> Attachments { get; init; } = new();
}

sealed class MediaItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string ProfileId { get; init; }
    public required string Name { get; init; }
    public required string ContentType { get; init; }
    public required long Size { get; init; }
    public string? ChatId { get; init; }
    public string Key => $"media/{ProfileId}/{Id:D}/{Name}";
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public bool Uploaded { get; set; }
    public string? ShareToken { get; set; }
    public DateTime? ShareExpiresAt { get; set; }
}

sealed record SyncedChat(string ChatId, long Version, string OwnerMachine, string LastWriterMachine, string ContentJson,
    string ContentHash, DateTime UpdatedAt, string? Title);

/// <summary>One WebSocket (a machine's or a client's) with the caller its ticket was minted for.</summary>
sealed class Peer(WebSocket socket, Caller caller)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public WebSocket Socket => socket;
    public Caller Caller => caller;

    public async Task SendAsync(string text)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>The next text message, or null once the socket has closed.</summary>
    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return null;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }
        catch (WebSocketException) { return null; }
    }
}
