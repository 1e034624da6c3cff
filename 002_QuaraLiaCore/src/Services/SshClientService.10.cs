using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace QuaraLia.Core.Services;

/// <summary>
/// SSH Client: multi-connection SSH terminal with sync support.
/// </summary>
public partial class SshClientService : IDisposable
{
    private static readonly string ConnectionsPath =
        System.IO.Path.Combine(Paths.AppData, "ssh-connections.json");
    private static readonly string KeysPath =
        System.IO.Path.Combine(Paths.AppData, "ssh-keys.json");

    // --- Path validation ---
    private static readonly Regex DangerousPathRegex =
        new(@"[;|&`$(){}\\<>""'!*?#%\x00-\x1f]", RegexOptions.Compiled);

    /// <summary>
    /// Only letters, digits, '.', '_' and '-' match, so a colon, and with it an IPv6 literal or
    /// host:port form, is rejected.
    /// </summary>
    private static readonly Regex ValidHostRegex =
        new(@"^[a-zA-Z0-9._-]+$", RegexOptions.Compiled);

    private static readonly Regex ValidUsernameRegex =
        new(@"^[a-zA-Z0-9._-]+$", RegexOptions.Compiled);

    private const int MaxSyncNameLength = 256;

    private readonly SecretVaultService _vault;
    private volatile CloudAuthService? _cloudAuth;

    // Dedicated HttpClient without user credentials.
    private static readonly HttpClient ShareHttp = CreateAnonymousHttpClient();

    private const string SyncPasswordVaultName = "ssh-sync-password";
    private readonly object _syncPasswordLock = new();
    private volatile bool _disposed;

    // Encryption constants.
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const string EncryptionVersionPrefix = "v2:";

    // Blobs without the v2: prefix are decrypted with the legacy
    // iteration count; the write path always uses the current count.
    private const int LegacyPbkdf2Iterations = 100000;
    private const int CurrentPbkdf2Iterations = 600000;

    private static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromSeconds(30);
    private const int MaxRepushAttempts = 3;
    private const string SshApiBase = "https://sync.example/api/ssh-client";
    private static readonly string SyncStatePath =
        System.IO.Path.Combine(Paths.AppData, "ssh-sync-state.json");

    private readonly ConcurrentDictionary<string, SemaphoreSlim> _tofuLocks = new();
    private readonly object _lock = new();

    private readonly HashSet<string> _pushingConnectionIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirtyConnectionIds = new(StringComparer.Ordinal);

    private readonly HashSet<string> _pushingKeyIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirtyKeyIds = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<int, byte> _reEncryptFailedServerKeyIds = new();

    private readonly CancellationTokenSource _disposeCts = new();

    private List<SshConnection> _connections = new();
    private List<SshKey> _keys = new();
    private readonly SemaphoreSlim _syncSemaphore = new(1, 1);

    public SshClientService(SecretVaultService vault)
    {
        _vault = vault;
    }

    /// <summary>
    /// Wires the CloudAuthService after construction.
    /// </summary>
    public void SetCloudAuth(CloudAuthService cloudAuth) => _cloudAuth = cloudAuth;

    /// <summary>
    /// Sync is only usable when the user is logged in AND has a sync password.
    /// </summary>
    public bool IsSyncEnabled
    {
        get
        {
            // The volatile field is read once, so the null check and IsAuthenticated test the same
            // instance.
            var auth = _cloudAuth;
            if (auth is null || !auth.IsAuthenticated) return false;
            // This uses the read-only lookup, so checking the property never creates a password.
            return GetSyncPassword() is not null;
        }
    }

    /// <summary>
    /// Fires when a background SSH sync operation fails.
    /// Parameter is a short human-readable error message.
    /// Subscribers should marshal to UI thread if needed.
    /// </summary>
    public event Action<string>? OnSyncError;

    // --- AES-256-GCM encryption (versioned) ---
    // v2 format: [salt(16)][nonce(12)][ciphertext(n)][tag(16)]
    // encoded as Base64 with a `v2:` prefix to distinguish it from the v1
    // blobs. Decryption picks the right iteration count from the prefix.

    /// <summary>
    /// Encrypt plaintext with a key derived from the password via PBKDF2-SHA256.
    /// Prefixed with `v2:` and Base64-encoded.
    /// </summary>
    private static string EncryptWithPassword(string plaintext, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        byte[]? key = null;
        byte[]? plainBytes = null;
        try
        {
            // 32 derived bytes give an AES-256 key. Encrypt and decrypt must agree on the hash,
            // the length and the iteration count for the blob's version.
            key = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password), salt, CurrentPbkdf2Iterations,
                HashAlgorithmName.SHA256, 32);

            plainBytes = Encoding.UTF8.GetBytes(plaintext);
            var nonce = RandomNumberGenerator.GetBytes(NonceLength);
            var cipher = new byte[plainBytes.Length];
            var tag = new byte[TagLength];

            using var aesGcm = new AesGcm(key, TagLength);
            // The salt is passed as associated data, so changing the stored salt also fails the
            // tag check. DecryptWithPassword must pass the same salt in the same position.
            aesGcm.Encrypt(nonce, plainBytes, cipher, tag, salt);

            // Combine: salt + nonce + ciphertext + tag
            var result = new byte[SaltLength + NonceLength + cipher.Length + TagLength];
            Buffer.BlockCopy(salt, 0, result, 0, SaltLength);
            Buffer.BlockCopy(nonce, 0, result, SaltLength, NonceLength);
            Buffer.BlockCopy(cipher, 0, result, SaltLength + NonceLength, cipher.Length);
            Buffer.BlockCopy(tag, 0, result, SaltLength + NonceLength + cipher.Length, TagLength);
            return EncryptionVersionPrefix + Convert.ToBase64String(result);
        }
        finally
        {
            // Zero out key and plaintext bytes to reduce heap-dump exposure.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (plainBytes is not null) CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// Decrypt a blob and report whether it was in the legacy format
    /// (no prefix, legacy PBKDF2 iteration count) via <paramref name="isLegacy"/>.
    /// </summary>
    private static string DecryptWithPassword(string encryptedBlob, string password, out bool isLegacy)
    {
        var iterations = CurrentPbkdf2Iterations;
        string blobToParse;
        // Base64 never contains ':', so an unprefixed v1 blob can never be mistaken for a v2 one.
        // The comparison is ordinal, so the prefix is case-sensitive.
        if (encryptedBlob.StartsWith(EncryptionVersionPrefix, StringComparison.Ordinal))
        {
            blobToParse = encryptedBlob[EncryptionVersionPrefix.Length..];
            isLegacy = false;
        }
        else
        {
            // Legacy v1 — no prefix.
            blobToParse = encryptedBlob;
            // An unprefixed blob must use the legacy count. Deriving it with the current count
            // fails the tag check.
            iterations = LegacyPbkdf2Iterations;
            isLegacy = true;
        }

        // Malformed Base64 throws FormatException, not CryptographicException.
        var data = Convert.FromBase64String(blobToParse);
        // The minimum is 16 + 12 + 16 + 1 = 45 bytes, so a blob must carry at least one ciphertext
        // byte.
        if (data.Length < SaltLength + NonceLength + TagLength + 1)
            throw new CryptographicException("Encrypted blob is too short or corrupted.");

        var salt = data[..SaltLength];
        var nonce = data[SaltLength..(SaltLength + NonceLength)];
        // For a 54-byte blob, cipher is bytes 28..38 (10 bytes) and tag is bytes 38..54.
        var cipher = data[(SaltLength + NonceLength)..^TagLength];
        var tag = data[^TagLength..];
        var plainBytes = new byte[cipher.Length];

        // Use inner try/finally so the key is always zeroed even on exception.
        byte[]? key = null;
        try
        {
            key = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password), salt, iterations,
                HashAlgorithmName.SHA256, 32);

            using var aesGcm = new AesGcm(key, TagLength);
            // A wrong password, the wrong iteration count or any altered byte throws
            // AuthenticationTagMismatchException, which derives from CryptographicException.
            aesGcm.Decrypt(nonce, cipher, tag, plainBytes, salt);
            return Encoding.UTF8.GetString(plainBytes);
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            // This clears only the byte buffer. The string returned above is a separate copy and
            // stays in memory.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// Convenience overload — reports only the plaintext. Use the
    /// <c>out bool isLegacy</c> overload when the caller wants to know
    /// whether the blob was in the legacy format.
    /// </summary>
    private static string DecryptWithPassword(string encryptedBlob, string password)
        => DecryptWithPassword(encryptedBlob, password, out _);

    /// <summary>
    /// Atomically ensure the ssh-sync-password exists in the vault, generating it
    /// on first call. Holds _syncPasswordLock for the entire check-then-create
    /// to prevent concurrent callers from generating two different passwords.
    /// </summary>
    private string? EnsureSyncPassword()
    {
        // The vault lookup and the AddOrUpdate below sit under one lock, so two callers can't both
        // see no entry and store two different passwords.
        lock (_syncPasswordLock)
        {
            var entry = _vault.GetByName(SyncPasswordVaultName);
            if (entry is not null)
            {
                try { return _vault.GetDecryptedValue(entry.Id); }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to decrypt {SyncPasswordVaultName}: {ex.Message}");
                    return null;
                }
            }

            // Guard: only generate the password if the vault has actually
            // completed its first cloud sync.
            if (!_vault.HasReceivedCloudData)
            {
                System.Diagnostics.Trace.TraceInformation("[SshClient] EnsureSyncPassword: vault sync not yet received, deferring password creation");
                return null;
            }

            string plainPassword;
            VaultEntry newEntry;
            try
            {
                // 32 random bytes become a 44-character Base64 password. Zeroing rawPassword does
                // not clear that string.
                var rawPassword = RandomNumberGenerator.GetBytes(32);
                try
                {
                    plainPassword = Convert.ToBase64String(rawPassword);
                    newEntry = new VaultEntry
                    {
                        Name = SyncPasswordVaultName,
                        Category = VaultCategory.Ssh,
                        ValueProtected = SettingsService.Protect(plainPassword),
                        Tags = [SyncPasswordVaultName]
                    };
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(rawPassword);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to create {SyncPasswordVaultName}: {ex.Message}");
                return null;
            }

            try
            {
                _vault.AddOrUpdate(newEntry);
                return plainPassword;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to store {SyncPasswordVaultName}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Read-only retrieval of the sync password from the vault.
    /// Never creates one. Returns null when no entry exists yet
    /// or when it cannot be decrypted.
    /// </summary>
    private string? GetSyncPassword()
    {
        // This takes the same lock as EnsureSyncPassword, so a read never interleaves with
        // creation.
        lock (_syncPasswordLock)
        {
            var entry = _vault.GetByName(SyncPasswordVaultName);
            if (entry is null)
                return null;
            try { return _vault.GetDecryptedValue(entry.Id); }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[SshClient] Failed to decrypt {SyncPasswordVaultName}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Returns the per-user SSH sync password, creating it if needed.
    /// Returns null when not authenticated or when the password cannot be
    /// obtained yet.
    /// </summary>
    internal string? GetOrCreateSyncPassword()
    {
        var auth = _cloudAuth;
        if (auth is null || !auth.IsAuthenticated)
            return null;
        // Unlike IsSyncEnabled, this path may create and store the password.
        return EnsureSyncPassword();
    }

    /// <summary>
    /// Local-only load of connections and keys from the SSH storage directory.
    /// Does NOT contact the cloud.
    /// </summary>
    public void Load()
    {
        string? connectionsJsonToFlush = null;
        string? keysJsonToFlush = null;

        // Both lists are replaced wholesale. Any in-memory changes not yet written to disk are
        // lost.
        lock (_lock)
        {
            _connections = LoadConnections();
            _keys = LoadKeys();

            // Backfill UpdatedAt for legacy records that predate the field.
            bool connectionsBackfilled = false;
            foreach (var c in _connections)
            {
                // default is DateTime.MinValue, which marks records written before UpdatedAt
                // existed.
                if (c.UpdatedAt == default)
                {
                    c.UpdatedAt = c.CreatedAt;
                    connectionsBackfilled = true;
                }
            }
            bool keysBackfilled = false;
            foreach (var k in _keys)
            {
                if (k.UpdatedAt == default)
                {
                    k.UpdatedAt = k.CreatedAt;
                    keysBackfilled = true;
                }
            }

            // Capture the serialized content under the lock,
            // then write the file AFTER releasing.
            if (connectionsBackfilled) SerializeConnections(out connectionsJsonToFlush);
            if (keysBackfilled)        SerializeKeys(out keysJsonToFlush);
        }

        // The write happens outside the lock so file I/O doesn't block other callers of _lock.
        if (connectionsJsonToFlush is not null) FlushJson(ConnectionsPath, connectionsJsonToFlush);
        if (keysJsonToFlush is not null)        FlushJson(KeysPath, keysJsonToFlush);
    }

    private List<SshConnection> LoadConnections()
    {
        if (!File.Exists(ConnectionsPath)) return [];
        try
        {
            var json = File.ReadAllText(ConnectionsPath);
            // A file containing the JSON literal null also yields an empty list.
            return JsonSerializer.Deserialize<List<SshConnection>>(json, JsonDefaults.Options) ?? [];
        }
        catch (Exception)
        {
            // A missing, unreadable or malformed file yields an empty list rather than an
            // exception.
            return [];
        }
    }

    private List<SshKey> LoadKeys()
    {
        if (!File.Exists(KeysPath)) return [];
        try
        {
            var json = File.ReadAllText(KeysPath);
            return JsonSerializer.Deserialize<List<SshKey>>(json, JsonDefaults.Options) ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    private void SerializeConnections(out string json)
        => json = JsonSerializer.Serialize(_connections, JsonDefaults.Options);

    private void SerializeKeys(out string json)
        => json = JsonSerializer.Serialize(_keys, JsonDefaults.Options);

    /// <summary>Atomic file write.</summary>
    private static void FlushJson(string path, string json)
    {
        QuaraLia.Core.Infrastructure.FileHelper.AtomicWrite(path, json);
    }

    /// <summary>
    /// Returns value copies of all non-received connections, safe to serialize.
    ///
    /// Stamps OwnerUserId (and a missing OwnerEmail) on legacy records that
    /// haven't been owner-stamped yet, and persists that change.
    /// </summary>
    public List<SshConnection> CollectForSync()
    {
        var cloudAuthForStamp = _cloudAuth;
        // Without an authenticated user, nothing is stamped, and connections are still returned
        // unstamped.
        string? stampUserId = cloudAuthForStamp is { IsAuthenticated: true }
            ? cloudAuthForStamp.UserId
            : null;
        string? stampEmail = cloudAuthForStamp is { IsAuthenticated: true }
            ? cloudAuthForStamp.UserEmail
            : null;
        string? legacyOwnerJsonToFlush = null;
        List<SshConnection> connections;

        lock (_lock)
        {
            if (!string.IsNullOrEmpty(stampUserId))
            {
                var legacyOwnerStampChanged = false;
                // Only own connections with an empty OwnerUserId are stamped. ??= keeps any email
                // already present.
                foreach (var c in _connections.Where(c => !c.IsReceivedShare && string.IsNullOrEmpty(c.OwnerUserId)))
                {
                    c.OwnerUserId = stampUserId;
                    c.OwnerEmail ??= stampEmail;
                    legacyOwnerStampChanged = true;
                }

                // Capture the JSON under the lock; the file flush
                // runs AFTER the lock releases.
                if (legacyOwnerStampChanged) SerializeConnections(out legacyOwnerJsonToFlush);
            }

            // The copies carry only the fields listed. PasswordSecretName, SshKeyId and
            // IsReceivedShare are not copied.
            connections = _connections
                .Where(c => !c.IsReceivedShare)
                .Select(c => new SshConnection
                {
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
                })
                .ToList();
        }

        if (legacyOwnerJsonToFlush != null)
            FlushJson(ConnectionsPath, legacyOwnerJsonToFlush);
        return connections;
    }

    /// <summary>
    /// Merge/upsert received shares from <c>GetReceivedConnectionsAsync</c>
    /// Remove local received shares that no longer exist in the incoming set
    /// (revoked or expired).
    /// Persists to disk after releasing the lock.
    /// </summary>
    public void MergeReceivedShares(List<SshConnection> incoming)
    {
        // Single-write pattern.
        string jsonSnapshot;
        lock (_lock)
        {
            var incomingIds = new HashSet<string>(incoming.Select(c => c.Id));

            // Remove revoked/expired shares
            _connections.RemoveAll(c => c.IsReceivedShare && !incomingIds.Contains(c.Id));

            foreach (var conn in incoming)
            {
                // Force the IsReceivedShare flag so a relayed row can never
                // be treated as an own, synceable connection.
                conn.IsReceivedShare = true;
                // The search covers own connections too. An incoming id that matches an own
                // connection is skipped rather than added as a duplicate.
                var existingIndex = _connections.FindIndex(c => c.Id == conn.Id);
                if (existingIndex >= 0)
                {
                    // Only replace if existing is also a received share (don't overwrite own)
                    if (_connections[existingIndex].IsReceivedShare)
                    {
                        // This keeps the locally stored password secret name when the incoming row
                        // carries none.
                        if (string.IsNullOrEmpty(conn.PasswordSecretName) &&
                            !string.IsNullOrEmpty(_connections[existingIndex].PasswordSecretName))
                        {
                            conn.PasswordSecretName = _connections[existingIndex].PasswordSecretName;
                        }
                        _connections[existingIndex] = conn;
                    }
                }
                else
                {
                    _connections.Add(conn);
                }
            }

            // capture-while-locked-write-after-exit.
            SerializeConnections(out jsonSnapshot);
        }
        // The file is rewritten on every call, even when nothing changed.
        FlushJson(ConnectionsPath, jsonSnapshot);
    }

    public Task<List<SshKey>> GetKeysAsync()
    {
        lock (_lock)
        {
            // The task is already completed; the work runs synchronously under the lock and
            // returns clones.
            return Task.FromResult(_keys.Select(CloneKey).ToList());
        }
    }

    public Task<SshKey> CreateKeyAsync(string name, string privateKeyPem, string? publicKey = null, string? passphrase = null)
    {
        return Task.Run(() =>
        {
            var now = DateTime.UtcNow;
            var sshKey = new SshKey
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                CreatedAt = now,
                UpdatedAt = now,
            };

            // Validate the PEM by trying to parse it with SSH.NET
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(privateKeyPem)))
            using (var pkf = string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(stream)
                : new PrivateKeyFile(stream, passphrase))
            {
                // Auto-detect key type from the key
                var keyAlgo = pkf.HostKeyAlgorithms.FirstOrDefault();
                if (keyAlgo is not null)
                {
                    sshKey.KeyType = keyAlgo.Name;
                    // Compute fingerprint
                    using var md5 = MD5.Create();
                    // MD5 gives 16 bytes, shown as 16 hex pairs joined by colons (47 characters).
                    var hash = md5.ComputeHash(keyAlgo.Data);
                    sshKey.Fingerprint = string.Join(":", hash.Select(b => b.ToString("x2")));
                    // Store public key
                    if (string.IsNullOrEmpty(publicKey))
                        sshKey.PublicKey = keyAlgo.Name + " " + Convert.ToBase64String(keyAlgo.Data);
                }
            }

            // A caller-supplied public key always wins over the one derived from the private key.
            if (!string.IsNullOrEmpty(publicKey))
                sshKey.PublicKey = publicKey;

            string keysJsonToFlush;

            // Store private key in vault
            lock (_lock)
            {
                // The id is a 32-character hex GUID, so each key gets its own vault name.
                var entryName = $"ssh-key-{sshKey.Id}";
                _vault.AddOrUpdate(new VaultEntry
                {
                    Name = entryName,
                    Category = VaultCategory.Ssh,
                    ValueProtected = SettingsService.Protect(privateKeyPem),
                    Tags = ["ssh-key"],
                });
                sshKey.PrivateKeySecretName = entryName;

                // If we throw between AddOrUpdate and the _keys.Add below, the
                // orphaned vault entry would be left behind with no owning key
                // record. Clean it up so the next create can reuse the name
                // without colliding on a stale secret.
                try
                {
                    if (!string.IsNullOrEmpty(passphrase))
                    {
                        sshKey.HasPassphrase = true;
                        var pwName = $"ssh-key-passphrase-{sshKey.Id}";
                        _vault.AddOrUpdate(new VaultEntry
                        {
                            Name = pwName,
                            Category = VaultCategory.Ssh,
                            ValueProtected = SettingsService.Protect(passphrase),
                            Tags = ["ssh-passphrase"],
                        });
                        sshKey.PassphraseSecretName = pwName;
                    }
                }
                catch
                {
                    var orphan = _vault.GetByName(entryName);
                    if (orphan is not null) _vault.Remove(orphan.Id);
                    throw;
                }

                // The key is added only after every vault write has succeeded.
                _keys.Add(sshKey);
                // capture JSON under lock; flush outside.
                SerializeKeys(out keysJsonToFlush);
            }

            // Release the lock, flush, then push.
            FlushJson(KeysPath, keysJsonToFlush);
            // The push runs after the file write, so the local file already holds the key when the
            // push starts.
            OptimisticPushKey(sshKey.Id);
            return CloneKey(sshKey);
        });
    }

    public Task UpdateKeyAsync(string id, string name, string? passphrase = null)
    {
        return Task.Run(() =>
        {
            string keysJsonToFlush;
            lock (_lock)
            {
                var key = _keys.FirstOrDefault(k => k.Id == id)
                    ?? throw new InvalidOperationException($"SSH key '{id}' not found");
                key.Name = name;
                key.UpdatedAt = DateTime.UtcNow;

                // Update passphrase
                if (passphrase != null)
                {
                    if (string.IsNullOrEmpty(passphrase))
                    {
                        // Remove passphrase
                        if (key.PassphraseSecretName is not null)
                        {
                            var pwEntry = _vault.GetByName(key.PassphraseSecretName);
                            if (pwEntry is not null) _vault.Remove(pwEntry.Id);
                        }
                        key.HasPassphrase = false;
                        key.PassphraseSecretName = null;
                    }
                    else
                    {
                        // This reuses the existing secret name, so the vault entry is overwritten
                        // rather than duplicated.
                        var pwName = key.PassphraseSecretName ?? $"ssh-key-passphrase-{id}";
                        _vault.AddOrUpdate(new VaultEntry
                        {
                            Name = pwName,
                            Category = VaultCategory.Ssh,
                            ValueProtected = SettingsService.Protect(passphrase),
                            Tags = ["ssh-passphrase"],
                        });
                        key.PassphraseSecretName = pwName;
                        key.HasPassphrase = true;
                    }
                }

                // capture under lock; flush outside.
                SerializeKeys(out keysJsonToFlush);
            }

            // Release the lock, flush, then push.
            FlushJson(KeysPath, keysJsonToFlush);
            OptimisticPushKey(id);
        });
    }

    public Task DeleteKeyAsync(string id)
    {
        return Task.Run(() =>
        {
            SshKey removedKey;
            int? serverSshKeyId;
            string keysJsonToFlush;

            // ── Brief critical section: check references, remove from memory ──
            lock (_lock)
            {
                removedKey = _keys.FirstOrDefault(k => k.Id == id)
                    ?? throw new InvalidOperationException($"SSH key '{id}' not found");
                // Every connection is checked, received shares included. If any reference the key,
                // nothing is removed.
                var refs = _connections.Where(c => c.SshKeyId == id).Select(c => c.Name).ToList();
                if (refs.Count > 0)
                    throw new InvalidOperationException($"Cannot delete key '{removedKey.Name}': used by connections: {string.Join(", ", refs)}");

                // Capture cloud ID BEFORE removal so the network call runs outside the lock.
                serverSshKeyId = removedKey.ServerSshKeyId;

                _keys.Remove(removedKey);
                // capture under lock; flush outside.
                SerializeKeys(out keysJsonToFlush);
            } // lock released — no network I/O inside

            // Flush to disk outside the lock.
            FlushJson(KeysPath, keysJsonToFlush);

            // ── Cloud delete (no lock — network call) ──
            if (serverSshKeyId.HasValue)
                OptimisticDeleteKey(serverSshKeyId.Value);

            // ── Best-effort vault cleanup (also outside the lock — vault I/O shouldn't block file consumers) ──
            if (removedKey.PrivateKeySecretName is not null)
            {
                // Vault failures are swallowed. The key record is already gone from memory and
                // disk at this point.
                try
                {
                    var privateEntry = _vault.GetByName(removedKey.PrivateKeySecretName);
                    if (privateEntry is not null) _vault.Remove(privateEntry.Id);
                }
                catch (Exception)
                {
                }
            }

            if (removedKey.PassphraseSecretName is not null)
            {
                try
                {
                    var passEntry = _vault.GetByName(removedKey.PassphraseSecretName);
                    if (passEntry is not null) _vault.Remove(passEntry.Id);
                }
                catch (Exception)
                {
                }
            }
        });
    }

    public Task<string> ExportPrivateKeyAsync(string id)
    {
        return Task.Run(() =>
        {
            string? pkSecretName;

            // Brief lock: read the private key secret name under the lock.
            // The vault decrypt runs OUTSIDE the lock so other readers
            // don't block on it.
            lock (_lock)
            {
                var key = _keys.FirstOrDefault(k => k.Id == id)
                    ?? throw new InvalidOperationException($"SSH key '{id}' not found");
                pkSecretName = key.PrivateKeySecretName;
            }

            // A null or empty secret name reports the same error as a missing vault entry.
            if (string.IsNullOrEmpty(pkSecretName))
                throw new InvalidOperationException("Private key vault entry not found");

            // Outside the lock: vault decrypt is the slow part.
            var entry = _vault.GetByName(pkSecretName);
            if (entry is null)
                throw new InvalidOperationException("Private key vault entry not found");

            // This returns the decrypted private key as plain text.
            return _vault.GetDecryptedValue(entry.Id);
        });
    }

    public Task<List<SshConnection>> GetConnectionsAsync()
    {
        lock (_lock)
        {
            // skipSecret is false here, so clones keep their secret fields.
            return Task.FromResult(_connections.Select(c => CloneConnection(c, skipSecret: false)).ToList());
        }
    }
}
