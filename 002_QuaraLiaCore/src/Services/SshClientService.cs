/*
 * Keeps a local, JSON-persisted list of SSH connections and keys, stores their secrets through the
 * vault, and prepares them for cloud sync. Load and most mutators follow one pattern: change and
 * serialize the lists while holding _lock, then write the JSON to disk after the lock is released.
 * Sync payloads are built from clones of locally owned connections, received shares are merged
 * back from the server, and favorites travel separately as a map keyed by server connection id. A
 * randomly generated sync password, created once in the vault under _syncPasswordLock, feeds the
 * PBKDF2 and AES-GCM helpers that produce "v2:"-prefixed base64 blobs, while unprefixed blobs
 * decrypt with the older iteration count. Sync counts as enabled only when a cloud auth is set, is
 * authenticated, and a sync password already exists.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    /// <summary>
    /// Matches any single ; &amp; | backtick $ NUL, LF or CR anywhere in the input, all characters
    /// with meaning on a shell command line; one occurrence is enough for a match.
    /// </summary>
    private static readonly Regex DangerousPathRegex = new(@"[;&|`$\x00\n\r]", RegexOptions.Compiled);
    private static readonly Regex ValidHostRegex = new(@"^[a-zA-Z0-9\.\-:\[\]]+$", RegexOptions.Compiled);
    /// <summary>
    /// Whole-string match over letters, digits, underscore, dot, hyphen and @; an empty string
    /// fails because of the +.
    /// </summary>
    private static readonly Regex ValidUsernameRegex = new(@"^[a-zA-Z0-9_\.\-@]+$", RegexOptions.Compiled);
    // Max length for sync entity Name fields.
    private const int MaxSyncNameLength = 256;

    /// <summary>
    /// Vault that holds the sync password and the protected private keys and passphrases; supplied
    /// once through the constructor.
    /// </summary>
    private readonly SecretVaultService _vault;
    /// <summary>
    /// Volatile because SetCloudAuth can assign it after construction while other threads read it;
    /// readers copy it into a local first so the null check and IsAuthenticated see the same
    /// instance.
    /// </summary>
    private volatile CloudAuthService? _cloudAuth;
    /// <summary>
    /// Static, so one client and its 15-second timeout are shared by every instance of this
    /// service.
    /// </summary>
    private static readonly HttpClient ShareHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Vault entry name of the generated sync password; EnsureSyncPassword and GetSyncPassword both
    /// look the entry up by this name.
    /// </summary>
    private const string SyncPasswordVaultName = "ssh-sync-password";
    /// <summary>
    /// Guards _connections, _keys and their serialization; the disk writes that follow happen after
    /// it is released.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Separate from _lock so creating or reading the sync password never waits on, or blocks,
    /// connection and key edits.
    /// </summary>
    private readonly object _syncPasswordLock = new();
    private volatile bool _disposed;
    // Per-hostname mutexes for the first-time (trust on first use) connect path.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _tofuLocks = new();
    /// <summary>
    /// Replaced wholesale by Load rather than cleared; the methods here read and change it only
    /// while holding _lock.
    /// </summary>
    private List<SshConnection> _connections = new();
    private List<SshKey> _keys = new();

    // Connection IDs whose push is currently in flight.
    private readonly HashSet<string> _pushingConnectionIds = new();
    // Connection IDs whose local data changed while a push was in flight.
    private readonly HashSet<string> _dirtyConnectionIds = new();
    // Key IDs whose sync is currently in flight.
    private readonly HashSet<string> _pushingKeyIds = new();
    // Key IDs that changed while their sync was in flight.
    private readonly HashSet<string> _dirtyKeyIds = new();
    // Server key IDs whose re-encryption failed.
    private readonly ConcurrentDictionary<int, byte> _reEncryptFailedServerKeyIds = new();
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Initial and maximum count of 1, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _syncSemaphore = new(1, 1);

    /// <summary>
    /// Not readonly, so code in the same assembly can point it elsewhere; every method here reads
    /// the field at call time.
    /// </summary>
    internal static string ConnectionsPath = PathHelper.NormalizePath(Path.Combine(AppPaths.StateRoot, "QuaraLia", "ssh-connections.json"));
    internal static string KeysPath = PathHelper.NormalizePath(Path.Combine(AppPaths.StateRoot, "QuaraLia", "ssh-keys.json"));
    private static readonly string SyncStatePath = PathHelper.NormalizePath(Path.Combine(AppPaths.StateRoot, "QuaraLia", "ssh-sync-state.json"));

    // Format version 2 uses PBKDF2 with 600k iterations. Format version 1 (legacy)
    // used 100k and is still decryptable for backward compatibility.
    private const int SaltLength = 16;
    /// <summary>
    /// 12 bytes is the standard AES-GCM nonce size; it sits right after the salt in each blob.
    /// </summary>
    private const int NonceLength = 12;
    /// <summary>
    /// Equals AesGcm.TagByteSizes.MaxSize, the size EncryptWithPassword uses, so both directions
    /// agree on the 16-byte tag at the end of the blob.
    /// </summary>
    private const int TagLength = 16;
    // Format prefix to discriminate between legacy (no marker, 100k) and
    // v2 (with marker, 600k) ciphertexts. New ciphertexts always carry the marker.
    private const string EncryptionVersionPrefix = "v2:";
    private const int LegacyPbkdf2Iterations = 100_000;
    private const int CurrentPbkdf2Iterations = 600_000;
    private const string PasswordSecretPrefix = "ssh-conn-password-"; // legacy per-UUID name
    private const string StablePasswordSecretPrefix = "ssh-conn-password-srv-"; // stable per-server-id name
    private static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromSeconds(30);
    private const int MaxRepushAttempts = 3;

    private const string SshApiBase = "https://cloud.example/api/ssh-client";

    public event Action<string>? OnSyncError;

    /// <summary>
    /// The cloud auth is not a constructor argument; until SetCloudAuth runs, every sync-related
    /// check treats the user as signed out.
    /// </summary>
    public SshClientService(SecretVaultService vault)
    {
        _vault = vault;
    }

    public void SetCloudAuth(CloudAuthService cloudAuth)
    {
        _cloudAuth = cloudAuth;
    }

    /// <summary>
    /// Reading this never creates a sync password, unlike GetOrCreateSyncPassword; a stored
    /// password that fails to decrypt also yields false.
    /// </summary>
    public bool IsSyncEnabled
    {
        get
        {
            var auth = _cloudAuth;
            if (auth is null || !auth.IsAuthenticated) return false;
            return GetSyncPassword() is not null;
        }
    }

    /// <summary>
    /// Derives a 32-byte key with PBKDF2-SHA256 at 600k iterations from the password and a fresh
    /// 16-byte salt, then encrypts with AES-256-GCM under a fresh nonce. Output is "v2:" plus
    /// base64 of salt, nonce, ciphertext and tag. A 10-byte UTF-8 plaintext gives 16+12+10+16 = 54
    /// bytes, which base64 renders as 72 characters, 75 with the prefix.
    /// </summary>
    private static string EncryptWithPassword(string plaintext, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLength);
        byte[]? key = null;
        byte[]? plaintextBytes = null;
        try
        {
            key = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                CurrentPbkdf2Iterations,
                HashAlgorithmName.SHA256,
                32);
            plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceLength);
            byte[] ciphertext = new byte[plaintextBytes.Length];
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

            using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // The salt is bound as associated data, so a changed salt fails the tag check on
            // decryption instead of silently deriving a different key.
            aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag, associatedData: salt);

            // Offsets are salt at 0, nonce at 16, ciphertext at 28, and tag at 28 plus the
            // ciphertext length.
            byte[] combined = new byte[SaltLength + NonceLength + ciphertext.Length + AesGcm.TagByteSizes.MaxSize];
            salt.CopyTo(combined, 0);
            nonce.CopyTo(combined, SaltLength);
            ciphertext.CopyTo(combined, SaltLength + NonceLength);
            tag.CopyTo(combined, SaltLength + NonceLength + ciphertext.Length);

            return EncryptionVersionPrefix + Convert.ToBase64String(combined);
        }
        finally
        {
            // Key and plaintext bytes are wiped even when encryption throws; salt, nonce and the
            // result are not secret.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (plaintextBytes is not null) CryptographicOperations.ZeroMemory(plaintextBytes);
        }
    }

    /// <summary>
    /// Reverses EncryptWithPassword: picks the iteration count from the prefix, splits the blob,
    /// derives the key and decrypts. isLegacy reports an unprefixed, 100k-iteration blob. Invalid
    /// base64 throws FormatException; a short blob, a wrong password or any altered byte throws
    /// CryptographicException.
    /// </summary>
    private static string DecryptWithPassword(string encryptedBlob, string password, out bool isLegacy)
    {
        // Format v2 (with EncryptionVersionPrefix = "v2:"): PBKDF2 600k iterations.
        // Format version 1 / legacy (no prefix): PBKDF2 100k iterations.
        int iterations;
        string raw;
        if (encryptedBlob.StartsWith(EncryptionVersionPrefix, StringComparison.Ordinal))
        {
            iterations = CurrentPbkdf2Iterations;
            raw = encryptedBlob.Substring(EncryptionVersionPrefix.Length);
            isLegacy = false;
        }
        else
        {
            iterations = LegacyPbkdf2Iterations;
            raw = encryptedBlob;
            isLegacy = true;
        }

        byte[] combined = Convert.FromBase64String(raw);

        // The minimum is 16+12+16+1 = 45 bytes, so at least one ciphertext byte is required; a
        // 44-byte blob is rejected before the costly key derivation.
        if (combined.Length < SaltLength + NonceLength + TagLength + 1)
            throw new CryptographicException("Encrypted blob is too short or corrupted.");

        // Range slices copy into new arrays. For a 54-byte blob: salt is 0..16, nonce 16..28,
        // cipherAndTag 28..54 (26 bytes), the ciphertext its first 10 bytes and the tag its last
        // 16.
        byte[] salt = combined[..SaltLength];
        byte[] nonce = combined[SaltLength..(SaltLength + NonceLength)];
        byte[] cipherAndTag = combined[(SaltLength + NonceLength)..];
        byte[] ciphertext = cipherAndTag[..^TagLength];
        byte[] tag = cipherAndTag[^TagLength..];

        byte[] plainBytes = new byte[ciphertext.Length];
        byte[]? key = null;
        try
        {
            key = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                32);

            // Constructed with TagLength, so only 16-byte tags are accepted.
            using var aesGcm = new AesGcm(key, TagLength);
            aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes, associatedData: salt);

            return Encoding.UTF8.GetString(plainBytes);
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            // The decrypted bytes are wiped whether or not decryption succeeded; the returned
            // string was already built from them.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// Overload for callers that don't need the legacy flag.
    /// </summary>
    private static string DecryptWithPassword(string encryptedBlob, string password)
        => DecryptWithPassword(encryptedBlob, password, out _);

    /// <summary>
    /// Returns the stored sync password or creates and stores a new one, all under
    /// _syncPasswordLock so two callers cannot each create a different password. Returns null
    /// rather than throwing when the stored entry fails to decrypt, when the vault has not yet
    /// received cloud data, or when protecting or storing the new value fails.
    /// </summary>
    private string? EnsureSyncPassword()
    {
        VaultEntry? entry = null;
        string? newPassword = null;

        lock (_syncPasswordLock)
        {
            var existing = _vault.GetByName(SyncPasswordVaultName);
            if (existing is not null)
            {
                try
                {
                    // Returning from inside the lock releases it; no new password is created while
                    // an entry exists, even one that fails to decrypt.
                    return _vault.GetDecryptedValue(existing.Id);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to decrypt ssh-sync-password: {ex.Message}");
                    return null;
                }
            }

            // Don't create a sync password before the vault has received its cloud
            // data, so an existing cloud copy is not overwritten.
            if (!_vault.HasReceivedCloudData)
            {
                System.Diagnostics.Trace.TraceInformation(
                    "[SshClient] EnsureSyncPassword: vault sync not yet received, deferring password creation");
                return null;
            }

            try
            {
                // 32 random bytes become a 44-character base64 password.
                var passwordBytes = RandomNumberGenerator.GetBytes(32);
                try
                {
                    newPassword = Convert.ToBase64String(passwordBytes);
                    // The throw is caught by the handler below, logged, and turned into a null
                    // result.
                    if (!SettingsService.TryProtect(newPassword, out var protectedPw))
                        throw new InvalidOperationException("Failed to encrypt ssh-sync-password; aborting credential store.");
                    entry = new VaultEntry
                    {
                        Name = SyncPasswordVaultName,
                        Category = VaultCategory.Ssh,
                        ValueProtected = protectedPw,
                        Tags = [SyncPasswordVaultName],
                    };
                }
                finally
                {
                    // Only the random byte array is wiped; the base64 string is what gets
                    // returned.
                    CryptographicOperations.ZeroMemory(passwordBytes);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to create ssh-sync-password: {ex.Message}");
                return null;
            }

            try
            {
                // If storing fails, null is returned, so a caller never receives a password that
                // is not in the vault.
                _vault.AddOrUpdate(entry);
                return newPassword;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to store ssh-sync-password: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Read-only counterpart of EnsureSyncPassword: null when the entry is missing or fails to
    /// decrypt, and it never creates one.
    /// </summary>
    private string? GetSyncPassword()
    {
        // Read under lock so we never observe a half-written ssh-sync-password
        // entry while EnsureSyncPassword is still storing it.
        lock (_syncPasswordLock)
        {
            var existing = _vault.GetByName(SyncPasswordVaultName);
            if (existing is null) return null;
            try
            {
                return _vault.GetDecryptedValue(existing.Id);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to decrypt ssh-sync-password: {ex.Message}");
                return null;
            }
        }
    }

    internal string? GetOrCreateSyncPassword()
    {
        var auth = _cloudAuth;
        // Checked before EnsureSyncPassword so no password is generated for a signed-out user.
        if (auth is null || !auth.IsAuthenticated) return null;
        return EnsureSyncPassword();
    }

    /// <summary>
    /// Replaces both lists with the file contents, backfills missing timestamps, and rewrites a
    /// file only when something in it changed. A connection whose UpdatedAt is default gets its
    /// CreatedAt, which marks the connections file for rewriting.
    /// </summary>
    public void Load()
    {
        // Collect JSON inside lock, write to disk outside.
        string? connectionsJson = null;
        string? keysJson = null;
        lock (_lock)
        {
            _connections = LoadConnections();
            _keys = LoadKeys();

            bool connectionsDirty = false;
            bool keysDirty = false;
            foreach (var conn in _connections)
            {
                if (conn.UpdatedAt == default)
                {
                    conn.UpdatedAt = conn.CreatedAt;
                    connectionsDirty = true;
                }
                // A true result means the connection was changed and the file needs rewriting.
                if (RekeyPasswordSecretToStable(conn))
                {
                    connectionsDirty = true;
                }
            }
            foreach (var key in _keys)
            {
                if (key.UpdatedAt == default)
                {
                    key.UpdatedAt = key.CreatedAt;
                    keysDirty = true;
                }
            }

            if (connectionsDirty)
            {
                SerializeConnections(out connectionsJson);
            }
            if (keysDirty)
            {
                SerializeKeys(out keysJson);
            }
        }

        // Writing after the lock is released keeps disk I/O from blocking other users of _lock;
        // another thread may see the new lists before they reach disk.
        if (connectionsJson is not null)
        {
            FlushJson(ConnectionsPath, connectionsJson);
        }
        if (keysJson is not null)
        {
            FlushJson(KeysPath, keysJson);
        }
    }

    private List<SshConnection> LoadConnections()
    {
        // A missing file yields an empty list, as does JSON that deserializes to null; unparseable
        // content is copied aside first, then an empty list is returned.
        if (!File.Exists(ConnectionsPath)) return new List<SshConnection>();
        try
        {
            return JsonSerializer.Deserialize<List<SshConnection>>(File.ReadAllText(ConnectionsPath), JsonDefaults.Options) ?? new();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to load SSH connections: {ex.Message}");
            PreserveUnreadableFile(ConnectionsPath);
            return new List<SshConnection>();
        }
    }

    private List<SshKey> LoadKeys()
    {
        if (!File.Exists(KeysPath)) return new List<SshKey>();
        try
        {
            return JsonSerializer.Deserialize<List<SshKey>>(File.ReadAllText(KeysPath), JsonDefaults.Options) ?? new();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to load SSH keys: {ex.Message}");
            PreserveUnreadableFile(KeysPath);
            return new List<SshKey>();
        }
    }

    // Keeps a copy of a file that could not be loaded, so a later save cannot erase its contents.
    private static void PreserveUnreadableFile(string path)
    {
        try
        {
            // The copy's name carries a UTC timestamp down to milliseconds; with overwrite false
            // an existing copy of that name is kept, and a failed copy is only logged.
            File.Copy(path, $"{path}.unreadable-{DateTime.UtcNow:yyyyMMddHHmmssfff}", overwrite: false);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to preserve unreadable file '{path}': {ex.Message}");
        }
    }

    private void SerializeConnections(out string json)
    {
        // Callers in this class invoke both serializers while holding _lock, so the list cannot
        // change during serialization.
        json = JsonSerializer.Serialize(_connections, JsonDefaults.Options);
    }

    private void SerializeKeys(out string json)
    {
        json = JsonSerializer.Serialize(_keys, JsonDefaults.Options);
    }

    private static void FlushJson(string path, string json)
    {
        FileHelper.AtomicWrite(path, json);
    }

    // Stamps the signed-in user as owner of unowned local connections and returns
    // clones of all locally-owned connections for pushing to the server.
    public List<SshConnection> CollectForSync()
    {
        // Owner id and email are read from the same auth instance, and both are null when signed
        // out.
        var auth = _cloudAuth;
        string? ownerId = auth is not null && auth.IsAuthenticated ? auth.UserId : null;
        string? ownerEmail = auth is not null && auth.IsAuthenticated ? auth.UserEmail : null;

        string? serializedForRestamp = null;
        List<SshConnection> push;
        lock (_lock)
        {
            // Stamping happens only when signed in, and never touches received shares; ??= keeps
            // an email the connection already has.
            if (!string.IsNullOrEmpty(ownerId))
            {
                bool selfStamped = false;
                foreach (var conn in _connections
                    .Where(c => !c.IsReceivedShare && string.IsNullOrEmpty(c.OwnerUserId)))
                {
                    conn.OwnerUserId = ownerId;
                    conn.OwnerEmail ??= ownerEmail;
                    selfStamped = true;
                }
                if (selfStamped)
                {
                    SerializeConnections(out serializedForRestamp);
                }
            }

            // Clone under lock so the caller works on a stable snapshot.
            push = new();
            // Received shares are skipped, so only locally owned connections are pushed; the clone
            // leaves out PasswordSecretName, IsReceivedShare and both favorites lists.
            foreach (var c in _connections)
            {
                if (c.IsReceivedShare)
                {
                    continue;
                }
                var clone = new SshConnection
                {
                    // Keep the connection's Id so the server updates the existing row.
                    Id = c.Id,
                    Name = c.Name,
                    Host = c.Host,
                    Port = c.Port,
                    Username = c.Username,
                    AuthMethod = c.AuthMethod,
                    OwnerUserId = c.OwnerUserId,
                    OwnerEmail = c.OwnerEmail,
                    LastConnectedAt = c.LastConnectedAt,
                    CreatedAt = c.CreatedAt,
                    UpdatedAt = c.UpdatedAt,
                    ServerSshConnectionId = c.ServerSshConnectionId,
                    ServerSshKeyId = c.ServerSshKeyId,
                };
                push.Add(clone);
            }
        }

        // The ownership stamp is written so it survives a restart even if the push never happens.
        if (serializedForRestamp is not null)
        {
            // Outside lock: write to disk.
            FlushJson(SshClientService.ConnectionsPath, serializedForRestamp);
        }
        return push;
    }

    /// <summary>
    /// Merge received shares into the local connection list.
    /// Received shares the server no longer knows about are removed; locally-owned
    /// entries with the same ID are never overwritten.
    /// </summary>
    public void MergeReceivedShares(List<SshConnection> incoming)
    {
        string json;
        lock (_lock)
        {
            // Build a set of IDs present on the server right now.
            var incomingIds = new HashSet<string>(incoming.Select(c => c.Id));

            // Honor server state: only keep received-share entries that the server still knows about.
            _connections.RemoveAll(c => c.IsReceivedShare && !incomingIds.Contains(c.Id));

            foreach (var conn in incoming)
            {
                // The incoming objects themselves are flagged and stored, so the caller's list
                // elements become part of the local state.
                conn.IsReceivedShare = true;

                // With duplicate incoming Ids, the first is added and the second finds that copy,
                // now a received share, and replaces it.
                var existingIndex = _connections.FindIndex(c => c.Id == conn.Id);
                if (existingIndex >= 0)
                {
                    var existing = _connections[existingIndex];
                    if (existing.IsReceivedShare)
                    {
                        // Overwrite received copies with the fresh server value, but
                        // carry forward the local PasswordSecretName when the server
                        // payload doesn't include one.
                        if (string.IsNullOrEmpty(conn.PasswordSecretName)
                            && !string.IsNullOrEmpty(existing.PasswordSecretName))
                        {
                            conn.PasswordSecretName = existing.PasswordSecretName;
                        }
                        _connections[existingIndex] = conn;
                    }
                    // else: locally-owned — do not let remote refresh clobber it.
                    continue;
                }
                _connections.Add(conn); // new shared connection
            }

            SerializeConnections(out json);
        }
        // The file is rewritten on every call, even when nothing changed.
        FlushJson(ConnectionsPath, json);
    }

    // ── Favorites sync ──────────────────────────────────────────────────────────

    public string CollectFavoritesForSync()
    {
        return System.Text.Json.JsonSerializer.Serialize(BuildFavoritesMap(), JsonDefaults.Options);
    }

    /// <summary>
    /// Only owned connections with a server id and at least one favorite are included. When two
    /// local connections share server id 7, the entry for 7 comes from whichever appears first in
    /// _connections. Values are copies, so later edits to the map do not reach the connections.
    /// </summary>
    private Dictionary<int, FavoritesSyncEntry> BuildFavoritesMap()
    {
        lock (_lock)
        {
            return _connections
                .Where(c => !c.IsReceivedShare && c.ServerSshConnectionId.HasValue
                    && (c.FavoriteFolders?.Count > 0 || c.SftpFavorites?.Count > 0))
                .GroupBy(c => c.ServerSshConnectionId!.Value)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        var first = g.First();
                        return new FavoritesSyncEntry
                        {
                            FavoriteFolders = (first.FavoriteFolders ?? new())
                                .Select(f => new SshFavoriteFolder { Path = f.Path, Label = f.Label, SortOrder = f.SortOrder })
                                .ToList(),
                            SftpFavorites = (first.SftpFavorites ?? new())
                                .Select(f => new SftpFavorite { Path = f.Path, Label = f.Label })
                                .ToList(),
                        };
                    });
        }
    }

    /// <summary>
    /// Blank input and unparseable JSON are ignored silently. For each server id, the first owned
    /// connection with that id has both lists replaced by copies (null becomes empty); ids without
    /// a local match are skipped, and connections missing from the map keep their favorites. The
    /// file is written only if at least one entry matched.
    /// </summary>
    public void ApplyFavoritesFromSync(string dataJson)
    {
        if (string.IsNullOrWhiteSpace(dataJson)) return;

        Dictionary<int, FavoritesSyncEntry>? map;
        try { map = JsonSerializer.Deserialize<Dictionary<int, FavoritesSyncEntry>>(dataJson, JsonDefaults.Options); }
        catch { return; }
        if (map is null || map.Count == 0) return;

        string? json = null;
        lock (_lock)
        {
            bool any = false;
            foreach (var (serverId, fav) in map)
            {
                var conn = _connections.FirstOrDefault(c => !c.IsReceivedShare && c.ServerSshConnectionId == serverId);
                if (conn is null) continue;
                conn.FavoriteFolders = (fav.FavoriteFolders ?? new())
                    .Select(f => new SshFavoriteFolder { Path = f.Path, Label = f.Label, SortOrder = f.SortOrder })
                    .ToList();
                conn.SftpFavorites = (fav.SftpFavorites ?? new())
                    .Select(f => new SftpFavorite { Path = f.Path, Label = f.Label })
                    .ToList();
                any = true;
            }
            if (any) SerializeConnections(out json);
        }
        if (json is not null) FlushJson(ConnectionsPath, json);
    }

    public DateTime GetFavoritesLastModifiedUtc()
    {
        // Favorites modification time is tracked through a sibling .favsync file
        // that is only rewritten when the favorites content changes.
        string favsyncPath = ConnectionsPath + ".favsync";
        try
        {
            var map = BuildFavoritesMap();
            if (map.Count == 0)
            {
                return DateTime.MinValue;
            }

            var json = JsonSerializer.Serialize(map, JsonDefaults.Options);
            string? existing = File.Exists(favsyncPath) ? File.ReadAllText(favsyncPath) : null;
            // Only rewrite when content changed.
            if (existing != json)
            {
                FlushJson(favsyncPath, json);
            }

            return File.GetLastWriteTimeUtc(favsyncPath);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Completes synchronously; the clones are taken under _lock, so callers cannot change the
    /// stored keys through the result.
    /// </summary>
    public Task<List<SshKey>> GetKeysAsync()
    {
        lock (_lock)
        {
            return Task.FromResult(_keys.Select(CloneKey).ToList());
        }
    }

    /// <summary>
    /// Runs on the thread pool. The PEM is parsed with SSH.NET's PrivateKeyFile, using the
    /// passphrase when given, and a parse failure faults the task before anything is stored. The
    /// secrets are then protected and stored, the key is appended and flushed, and a push is
    /// started.
    /// </summary>
    public Task<SshKey> CreateKeyAsync(string name, string privateKeyPem, string? publicKey = null, string? passphrase = null)
    {
        return Task.Run(() =>
        {
            var now = DateTime.UtcNow;
            var key = new SshKey
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                CreatedAt = now,
                UpdatedAt = now,
            };

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(privateKeyPem)))
            using (var pkFile = !string.IsNullOrEmpty(passphrase)
                ? new Renci.SshNet.PrivateKeyFile(stream, passphrase)
                : new Renci.SshNet.PrivateKeyFile(stream))
            {
                // Key type and fingerprint come from the first host key algorithm; with none, both
                // stay unset.
                var algo = pkFile.HostKeyAlgorithms.FirstOrDefault();
                if (algo is not null)
                {
                    key.KeyType = algo.Name;
                    using var md5 = System.Security.Cryptography.MD5.Create();
                    var hash = md5.ComputeHash(algo.Data);
                    // The 16-byte MD5 digest becomes 16 lowercase hex pairs joined by colons, 47
                    // characters in all.
                    key.Fingerprint = string.Join(":", hash.Select(b => b.ToString("x2")));
                    if (string.IsNullOrEmpty(publicKey))
                    {
                        // Derive OpenSSH public key line (public half): algo name + base64 blob
                        var b64 = Convert.ToBase64String(algo.Data);
                        key.PublicKey = $"{algo.Name} {b64}";
                    }
                }
            }

            // A caller-supplied public key wins over the derived line, which is built only when
            // none was given.
            if (!string.IsNullOrEmpty(publicKey)) key.PublicKey = publicKey;

            string keyJson;
            lock (_lock)
            {
                // The name derives from the new Id, so the upsert below writes to exactly this
                // key's entry.
                var privateKeySecretName = $"ssh-key-{key.Id}";
                // Protection failure throws before anything is stored, faulting the returned task.
                if (!SettingsService.TryProtect(privateKeyPem, out var protectedPk))
                    throw new InvalidOperationException(
                        $"Failed to encrypt SSH private key for '{key.Id}'; aborting credential store.");
                UpsertSecretByName(privateKeySecretName, protectedPk, "ssh-key");
                key.PrivateKeySecretName = privateKeySecretName;

                try
                {
                    if (!string.IsNullOrEmpty(passphrase))
                    {
                        key.HasPassphrase = true;
                        var passphraseSecretName = $"ssh-key-passphrase-{key.Id}";
                        if (!SettingsService.TryProtect(passphrase, out var protectedPass))
                            throw new InvalidOperationException(
                                $"Failed to encrypt SSH key passphrase for '{key.Id}'; aborting credential store.");
                        UpsertSecretByName(passphraseSecretName, protectedPass, "ssh-passphrase");
                        key.PassphraseSecretName = passphraseSecretName;
                    }
                }
                catch
                {
                    // Passphrase store failed — also drop the just-added
                    // private-key entry so the orphaned blob doesn't stay
                    // unreferenced in the vault.
                    var orphan = _vault.GetByName(privateKeySecretName);
                    if (orphan is not null) _vault.Remove(orphan.Id);
                    throw;
                }

                // The key record is added only after both secrets are stored, so a failure leaves
                // no key without its private key entry.
                _keys.Add(key);
                SerializeKeys(out keyJson);
            }
            FlushJson(KeysPath, keyJson);
            // Push the new key to the server.
            OptimisticPushKey(key.Id);
            // A clone is returned, so later edits by the caller do not change the stored key.
            return CloneKey(key);
        });
    }
}
