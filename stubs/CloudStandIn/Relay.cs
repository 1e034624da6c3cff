using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

/// <summary>The relay: pairing codes and enrollment, tickets, token rotation, the machine roster, and the two
/// WebSockets over which it carries a client's command frames to the machine they name and the results back.</summary>
static class Relay
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void Map(WebApplication app, Store store)
    {
        // A signed-in account mints a single-use code that enrolls one machine into its profile.
        app.MapPost("/api/mesh/pairing-code", (HttpContext ctx) => store.With(ctx, caller =>
        {
            if (caller.Machine is not null) return Store.Error(403, "a pairing code is minted with a profile session.");
            var code = string.Concat(Enumerable.Range(0, 8).Select(i => (i == 4 ? "-" : "") + CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]));
            var expiresAt = DateTime.UtcNow.AddMinutes(15);
            store.PairingCodes[code] = (caller.Account.ProfileId, caller.Account.Email, expiresAt);
            return Results.Json(new { code, expiresAt });
        }));

        app.MapPost("/api/mesh/redeem", async (HttpContext ctx) =>
        {
            var body = await ReadJsonAsync(ctx);
            var code = ctx.Request.Headers["X-Pairing-Code"].ToString().Trim().ToUpperInvariant();
            lock (store.Gate)
            {
                if (string.IsNullOrWhiteSpace((string?)body?["machineId"])) return Store.Error(400, "machineId is required.");
                if (!store.PairingCodes.Remove(code, out var minted) || minted.ExpiresAt < DateTime.UtcNow)
                    return Results.Json(new { accepted = false, error = "pairing code not recognised: it was not minted here, or is used or expired." }, statusCode: 403);
                var already = store.Machines.TryGetValue((string)body!["machineId"]!, out var known) && known.ProfileId == minted.ProfileId;
                var machine = Enroll(store, store.Accounts[minted.ProfileId], body, "pairing-code", minted.MintedBy);
                Console.WriteLine($"relay: machine {machine.Id} ({machine.DisplayName}) enrolled by pairing code into {machine.ProfileId}");
                return Results.Json(new { accepted = true, alreadyEnrolled = already, token = machine.Token, profileId = machine.ProfileId });
            }
        });

        app.MapPost("/api/mesh/enroll", async (HttpContext ctx) =>
        {
            var body = await ReadJsonAsync(ctx);
            return store.With(ctx, caller =>
            {
                if (caller.Machine is not null) return Store.Error(403, "enrollment takes a profile session, not a machine token.");
                if (string.IsNullOrWhiteSpace((string?)body?["machineId"])) return Store.Error(400, "machineId is required.");
                var machine = Enroll(store, caller.Account, body!, "profile-token", null);
                Console.WriteLine($"relay: machine {machine.Id} ({machine.DisplayName}) enrolled by profile token into {machine.ProfileId}");
                return Results.Json(new { token = machine.Token, machineId = machine.Id, profileId = machine.ProfileId });
            });
        });

        app.MapPost("/api/mesh/machine-ticket", (HttpContext ctx) => store.With(ctx, caller => caller.Machine is null
            ? Store.Error(401, "a machine ticket takes a machine token.")
            : Results.Json(new { ticket = IssueTicket(store, caller) })));

        app.MapPost("/api/mesh/client-ticket", (HttpContext ctx) => store.With(ctx, caller =>
            Results.Json(new { ticket = IssueTicket(store, caller) })));

        // The old token stops working at once: presenting it again is answered 401.
        app.MapPost("/api/mesh/rotate-token", (HttpContext ctx) => store.With(ctx, caller =>
        {
            if (caller.Machine is not { } machine) return Store.Error(401, "rotation takes a machine token.");
            store.MachineTokens.Remove(machine.Token);
            machine.Token = Store.NewToken();
            store.MachineTokens[machine.Token] = machine.Id;
            return Results.Json(new { token = machine.Token });
        }));

        app.MapGet("/api/mesh/machines", (HttpContext ctx) => store.With(ctx, caller => Results.Json(
            store.Machines.Values.Where(m => m.ProfileId == caller.Account.ProfileId).Select(m => new
            {
                machineId = m.Id, descriptor = m.DisplayName, online = m.Peer is not null, createdAt = m.CreatedAt.ToString("O"),
                lastSeenAt = m.LastSeenAt?.ToString("O"), lastSeenFrom = m.LastSeenFrom, revokedAt = (string?)null,
                approvalStatus = "Approved", enrolledVia = m.EnrolledVia, pairingMintedBy = m.PairingMintedBy,
            }))));

        app.Map("/api/mesh/machine", async (HttpContext ctx) =>
        {
            if (await AcceptAsync(ctx, store, machineOnly: true) is not { } peer) return;
            var machine = peer.Caller.Machine!;
            lock (store.Gate)
            {
                machine.Peer?.Socket.Abort();
                machine.Peer = peer;
                machine.LastSeenAt = DateTime.UtcNow;
                machine.LastSeenFrom = ctx.Connection.RemoteIpAddress?.ToString();
            }
            Console.WriteLine($"relay: machine {machine.Id} connected");
            await BroadcastAsync(store, machine, "machine.online");
            while (await peer.ReceiveAsync() is { } text)
                await OnMachineFrameAsync(store, machine, text);
            List<(Peer Client, string Id, string MachineId)> orphaned;
            lock (store.Gate)
            {
                if (machine.Peer != peer) return;
                machine.Peer = null;
                orphaned = store.Pending.Values.Where(p => p.MachineId == machine.Id).ToList();
                foreach (var key in store.Pending.Where(p => p.Value.MachineId == machine.Id).Select(p => p.Key).ToList())
                    store.Pending.Remove(key);
            }
            Console.WriteLine($"relay: machine {machine.Id} disconnected");
            foreach (var (client, id, _) in orphaned)
                await client.SendAsync(Failure(id, "MACHINE_OFFLINE", $"machine '{machine.Id}' disconnected before it answered."));
            await BroadcastAsync(store, machine, "machine.offline");
        });

        app.Map("/api/mesh/client", async (HttpContext ctx) =>
        {
            if (await AcceptAsync(ctx, store, machineOnly: false) is not { } peer) return;
            lock (store.Gate) store.Clients.Add(peer);
            Console.WriteLine($"relay: client of {peer.Caller.Account.ProfileId} connected");
            while (await peer.ReceiveAsync() is { } text)
                await OnClientFrameAsync(store, peer, text);
            lock (store.Gate)
            {
                store.Clients.Remove(peer);
                foreach (var key in store.Pending.Where(p => p.Value.Client == peer).Select(p => p.Key).ToList())
                    store.Pending.Remove(key);
            }
        });
    }

    /// <summary>Enrolls (or re-enrolls) the machine the request body describes into <paramref name="account"/>'s
    /// profile with a fresh machine token. Call under the gate.</summary>
    private static Machine Enroll(Store store, Account account, JsonNode body, string via, string? mintedBy)
    {
        var id = (string)body["machineId"]!;
        var name = (string?)body["displayName"] ?? id;
        if (store.Machines.TryGetValue(id, out var machine))
        {
            store.MachineTokens.Remove(machine.Token);
            if (machine.ProfileId != account.ProfileId) machine.Peer?.Socket.Abort();
            (machine.ProfileId, machine.DisplayName, machine.EnrolledVia, machine.PairingMintedBy, machine.Token) =
                (account.ProfileId, name, via, mintedBy, Store.NewToken());
        }
        else
        {
            machine = store.Machines[id] = new Machine
            {
                Id = id, ProfileId = account.ProfileId, DisplayName = name, Token = Store.NewToken(), EnrolledVia = via,
                PairingMintedBy = mintedBy,
            };
        }
        store.MachineTokens[machine.Token] = id;
        return machine;
    }

    /// <summary>A single-use ticket, good for one minute, that opens a WebSocket as <paramref name="caller"/>.</summary>
    private static string IssueTicket(Store store, Caller caller)
    {
        var ticket = Store.NewToken();
        store.Tickets[ticket] = (caller, DateTime.UtcNow.AddMinutes(1));
        return ticket;
    }

    private static async Task<Peer?> AcceptAsync(HttpContext ctx, Store store, bool machineOnly)
    {
        Caller? caller = null;
        lock (store.Gate)
            if (store.Tickets.Remove(ctx.Request.Query["ticket"].ToString(), out var ticket) && ticket.ExpiresAt > DateTime.UtcNow)
                caller = ticket.Caller;
        if (!ctx.WebSockets.IsWebSocketRequest || caller is null || (machineOnly && caller.Machine is null))
        {
            ctx.Response.StatusCode = caller is null ? 401 : 400;
            return null;
        }
        return new Peer(await ctx.WebSockets.AcceptWebSocketAsync(), caller);
    }

    /// <summary>A machine's result goes back to the client whose command it answers, under that command's own id;
    /// its events (all but heartbeats) go to every client of its profile.</summary>
    private static async Task OnMachineFrameAsync(Store store, Machine machine, string text)
    {
        if (TryParse(text) is not JsonObject frame) return;
        var kind = (string?)frame["kind"];
        var method = (string?)frame["method"];
        Peer? client = null;
        List<Peer> clients = [];
        lock (store.Gate)
        {
            machine.LastSeenAt = DateTime.UtcNow;
            var relayId = (string?)frame["id"] ?? "";
            if (kind == "result" && store.Pending.TryGetValue(relayId, out var pending) && pending.MachineId == machine.Id)
            {
                store.Pending.Remove(relayId);
                client = pending.Client;
                frame["id"] = pending.Id;
            }
            else if (kind == "event" && method != "machine.heartbeat")
            {
                if (method == "machine.describe" && (string?)frame["payload"]?["displayName"] is { Length: > 0 } name)
                    machine.DisplayName = name;
                clients = store.Clients.Where(c => c.Caller.Account.ProfileId == machine.ProfileId).ToList();
            }
        }
        if (client is not null) await client.SendAsync(frame.ToJsonString());
        foreach (var c in clients) await c.SendAsync(text);
    }

    /// <summary>A client's command goes to the machine its <c>to</c> names, when that machine is in the client's
    /// profile and connected; it travels under a relay id and the client's profile.</summary>
    private static async Task OnClientFrameAsync(Store store, Peer client, string text)
    {
        if (TryParse(text) is not JsonObject frame || (string?)frame["kind"] != "command") return;
        var id = (string?)frame["id"] ?? "";
        var to = (string?)frame["to"] ?? "";
        var relayId = Guid.NewGuid().ToString("N");
        Peer? target;
        lock (store.Gate)
        {
            target = store.Machines.TryGetValue(to, out var machine) && machine.ProfileId == client.Caller.Account.ProfileId
                ? machine.Peer : null;
            if (target is not null) store.Pending[relayId] = (client, id, to);
        }
        if (target is null)
        {
            await client.SendAsync(Failure(id, "MACHINE_OFFLINE", $"machine '{to}' is not connected to this relay in your profile."));
            return;
        }
        frame["id"] = relayId;
        frame["profileId"] = client.Caller.Account.ProfileId;
        frame["from"] = client.Caller.Machine?.Id ?? "client";
        await target.SendAsync(frame.ToJsonString());
    }

    private static async Task BroadcastAsync(Store store, Machine machine, string method)
    {
        List<Peer> clients;
        lock (store.Gate) clients = store.Clients.Where(c => c.Caller.Account.ProfileId == machine.ProfileId).ToList();
        var frame = new JsonObject
        {
            ["v"] = 1, ["kind"] = "event", ["eventId"] = Guid.NewGuid().ToString(), ["ts"] = DateTime.UtcNow.ToString("O"),
            ["method"] = method, ["from"] = "relay", ["profileId"] = machine.ProfileId,
            ["payload"] = new JsonObject { ["machineId"] = machine.Id, ["descriptor"] = machine.DisplayName },
        }.ToJsonString();
        foreach (var client in clients) await client.SendAsync(frame);
    }

    private static string Failure(string id, string code, string message) => new JsonObject
    {
        ["v"] = 1, ["kind"] = "result", ["id"] = id, ["ok"] = false,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["retryable"] = false },
    }.ToJsonString();

    private static JsonNode? TryParse(string text)
    {
        try { return JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static async Task<JsonNode?> ReadJsonAsync(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
