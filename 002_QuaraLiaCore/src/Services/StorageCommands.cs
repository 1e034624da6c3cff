using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Core.Services;

/// <summary>
/// Headless `storage.*` command handlers for the local socket bridge,
/// backed by the StorageCloudClient facade (premium-gated object storage
/// plus metadata in the cloud backend).
///
/// A premium lock is surfaced as the typed
/// "Cognit storage requires premium" reason; any other failure is
/// surfaced with the backend's reason.
/// </summary>
public sealed class StorageCommands
{
    /// <summary>
    /// Typed, stable reason returned on the wire when the cloud entitlement is
    /// premium-locked.
    /// </summary>
    public const string PremiumGateMessage = "Cognit storage requires premium";

    /// Storage kind reported when the account has no storage.
    private const string NoStorageKind = "none";

    private readonly StorageCloudClient _storage;
    // Resolves a storage object id to a local file path for storage.get.
    private readonly System.Func<System.Guid, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> _materializeMedia;

    public StorageCommands(
        StorageCloudClient storage,
        System.Func<System.Guid, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> materializeMedia)
    {
        _storage = storage;
        _materializeMedia = materializeMedia;
        // Keys here must stay in step with CommandNames, which is kept as a separate array; a
        // command added to only one of them is either advertised but unhandled or handled but
        // unlisted.
        Handlers = new Dictionary<string, Func<JsonElement, CancellationToken, Task<object>>>
        {
            ["storage.usage"] = UsageAsync,
            ["storage.list"] = ListAsync,
            ["storage.search"] = SearchAsync,
            ["storage.put"] = PutAsync,
            ["storage.get"] = GetAsync,
            ["storage.share"] = ShareAsync,
            ["storage.unshare"] = UnshareAsync,
            ["storage.remove"] = RemoveAsync
        };
    }

    /// <summary>The eight storage commands.</summary>
    public static readonly string[] CommandNames = { "storage.usage", "storage.list", "storage.search", "storage.put", "storage.get", "storage.share", "storage.unshare", "storage.remove" };

    public IReadOnlyDictionary<string, Func<JsonElement, CancellationToken, Task<object>>> Handlers { get; }

    // storage.usage  { } → { usedBytes, limitBytes|null, storageKind, isAtStorageQuota, isStorageUnlimited }
    private async Task<object> UsageAsync(JsonElement p, CancellationToken ct)
    {
        var u = await _storage.UsageAsync(ct).ConfigureAwait(false);
        // Gate throws before any field is read, so a failed or premium-locked result never reaches
        // the wire as data.
        Gate(u.Ok, u.NotPremium, u.Reason);
        var kind = u.StorageKind;
        bool unlimited = !string.Equals(kind, NoStorageKind, System.StringComparison.OrdinalIgnoreCase) && !u.LimitBytes.HasValue;
        return new { usedBytes = u.UsedBytes, limitBytes = u.LimitBytes, storageKind = kind, isAtStorageQuota = u.LimitBytes.HasValue && u.UsedBytes >= u.LimitBytes, isStorageUnlimited = unlimited };
    }

    // storage.list  { prefix?, type?, from?, to?, sort?, cursor?, pageSize? } → { items: [StorageObject], nextCursor|null }
    private async Task<object> ListAsync(JsonElement p, CancellationToken ct)
    {
        var f = BuildFilter(p, null);
        // An absent pageSize, a fractional one, or one outside the int range is sent as 0.
        var res = await _storage.ListAsync(f, GetString(p, "cursor"), GetInt(p, "pageSize") ?? 0, ct).ConfigureAwait(false);
        Gate(res.Ok, res.NotPremium, res.Reason);
        return new { items = Project(res.Items), nextCursor = res.NextCursor };
    }

    // storage.search  { query, prefix?, type?, from?, to?, sort?, cursor?, pageSize? } → { items: [StorageObject], nextCursor|null }
    private async Task<object> SearchAsync(JsonElement p, CancellationToken ct)
    {
        // This differs from storage.list only in carrying the query into the filter; a missing or
        // non-string query leaves it null.
        var f = BuildFilter(p, GetString(p, "query"));
        var res = await _storage.ListAsync(f, GetString(p, "cursor"), GetInt(p, "pageSize") ?? 0, ct).ConfigureAwait(false);
        Gate(res.Ok, res.NotPremium, res.Reason);
        return new { items = Project(res.Items), nextCursor = res.NextCursor };
    }

    // storage.put  { path, chatId? } → { id, key }
    private async Task<object> PutAsync(JsonElement p, CancellationToken ct)
    {
        var path = GetString(p, "path");
        // Whitespace-only paths are rejected here. File.Exists is false for directories, so a
        // directory path also fails before any upload starts.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("path is required");
        if (!File.Exists(path)) throw new ArgumentException("File not found: " + path);
        var chatId = GetString(p, "chatId");
        var res = await _storage.PutAsync(path, chatId, ct).ConfigureAwait(false);
        Gate(res.Ok, res.NotPremium, res.Reason);
        return new { id = res.Id, key = res.Key };
    }

    // storage.get  { id, key? } → { id, key, path } where path is a local materialized file.
    private async Task<object> GetAsync(JsonElement p, CancellationToken ct)
    {
        // A non-string id, such as a number, reads as missing and gets this message.
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        // Only storage.get parses the id as a GUID; share, unshare and remove pass the string
        // through unchecked.
        if (!Guid.TryParse(id, out var gid)) throw new ArgumentException("id must be a GUID");
        var key = GetString(p, "key");
        // This path never goes through Gate, so failures surface from the delegate itself. The key
        // is echoed back unchanged and plays no part in the lookup.
        var localPath = await _materializeMedia(gid, ct).ConfigureAwait(false);
        return new { id = gid, key, path = localPath };
    }

    // storage.share  { id } → { shareUrl, expiresAt|null }
    private async Task<object> ShareAsync(JsonElement p, CancellationToken ct)
    {
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var res = await _storage.ShareAsync(id, ct).ConfigureAwait(false);
        Gate(res.Ok, res.NotPremium, res.Reason);
        return new { shareUrl = res.ShareUrl, expiresAt = res.ExpiresAt };
    }

    // storage.unshare  { id } → { ok }
    private async Task<object> UnshareAsync(JsonElement p, CancellationToken ct)
    {
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var res = await _storage.UnshareAsync(id, ct).ConfigureAwait(false);
        Gate(res.Ok, res.NotPremium, res.Reason);
        // Reaching this line means Gate passed, so ok is always true.
        return new { ok = true };
    }

    // storage.remove  { id } → { ok }
    private async Task<object> RemoveAsync(JsonElement p, CancellationToken ct)
    {
        var id = GetString(p, "id") ?? throw new ArgumentException("id is required");
        var res = await _storage.RemoveAsync(id, ct).ConfigureAwait(false);
        Gate(res.Ok, res.NotPremium, res.Reason);
        return new { ok = true };
    }

    // ── helpers ──

    private static StorageListFilter BuildFilter(JsonElement p, string query)
        => new(GetString(p, "prefix"), GetString(p, "type"), GetString(p, "from"), GetString(p, "to"), GetString(p, "sort"), query);

    // Projects each storage object as an anonymous camelCase object.
    private static IReadOnlyList<object> Project(IReadOnlyList<StorageObject> items)
        => items.Select(o => (object)new { storageId = o.Id, storageKey = o.Key, label = o.Name, contentType = o.ContentType, sizeBytes = o.SizeBytes, createdAt = o.CreatedAt, origin = o.Origin, isShared = o.IsShared }).ToList();

    private static void Gate(bool ok, bool notPremium, string reason)
    {
        // The premium check runs first, so a locked account always gets the fixed message even
        // when the backend also sends a reason.
        if (notPremium) throw new InvalidOperationException(PremiumGateMessage);
        // A failure without a reason still throws, using the generic text.
        if (!ok) throw new InvalidOperationException(reason ?? "Cognit storage request failed.");
    }

    /// <summary>
    /// Only Undefined and Null params are screened. Any other non-object params, such as an array,
    /// reach TryGetProperty, which throws for non-objects.
    /// </summary>
    private static string GetString(JsonElement p, string name)
        => p.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails for 2.5 or 3000000000, so both yield null.
    /// </summary>
    private static int? GetInt(JsonElement p, string name)
        => p.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : (int?)null;

}
