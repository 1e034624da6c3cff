/*
 * Keeps SSH keys and connections in in-memory lists guarded by _lock, and keeps their secrets
 * (connection passwords, private keys, key passphrases) in a vault that the records point to by
 * name only. Each mutating method does the same three steps: it changes state and serializes a
 * JSON snapshot while holding the lock, writes that snapshot to disk after releasing the lock, and
 * then pushes the change to the server as an optimistic push or delete. Connections pulled from
 * the server are given a password name derived from the server id, so every device resolves the
 * same vault entry. The test and connect paths copy the stored row, read its credentials from the
 * vault, build an SSH.NET client, and pin the host key fingerprint on first use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using QuaraLia.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace QuaraLia.Core.Services;

/// <summary>
/// Manages SSH connections and SFTP operations using SSH.NET library.
/// Supports both password and SSH key authentication.
/// </summary>
public partial class SshClientService : IDisposable
{
    /// <summary>
    /// Renames a key and handles the passphrase in three ways: null leaves it as it is, an empty
    /// string clears it, and any other value is encrypted and stored in the vault. An unknown id
    /// throws inside the Task.Run, so the caller sees the failure when it awaits.
    /// </summary>
    public Task UpdateKeyAsync(string id, string name, string? passphrase = null)
    {
        return Task.Run(() =>
        {
            string keysJson;

            // The lookup, the vault write and the serialization all run under one lock, so the
            // JSON snapshot always matches the in-memory state that was just changed.
            lock (_lock)
            {
                var key = _keys.FirstOrDefault(k => k.Id == id)
                    ?? throw new InvalidOperationException($"SSH key '{id}' not found");

                key.Name = name;
                key.UpdatedAt = DateTime.UtcNow;

                if (passphrase != null)
                {
                    if (string.IsNullOrEmpty(passphrase))
                    {
                        // Empty string means "clear the passphrase", as distinct from null which
                        // means "leave it untouched". Remove the vault entry and clear the pointer.
                        if (key.PassphraseSecretName != null)
                        {
                            var secret = _vault.GetByName(key.PassphraseSecretName);
                            if (secret != null) _vault.Remove(secret.Id);
                        }
                        key.HasPassphrase = false;
                        key.PassphraseSecretName = null;
                    }
                    else
                    {
                        // An existing vault name is reused so a new passphrase overwrites the same
                        // entry. A key with no passphrase yet gets a name from its id, for example
                        // id "k1" becomes "ssh-key-passphrase-k1".
                        var vaultName = key.PassphraseSecretName ?? $"ssh-key-passphrase-{id}";
                        // Never fall back to storing the passphrase unprotected — throw instead so
                        // the operator sees the failure rather than a silent insecure write.
                        if (!SettingsService.TryProtect(passphrase, out var protectedValue))
                        {
                            throw new InvalidOperationException(
                                $"Failed to encrypt SSH key passphrase for '{id}'; aborting credential store.");
                        }
                        UpsertSecretByName(vaultName, protectedValue, "ssh-passphrase");
                        key.PassphraseSecretName = vaultName;
                        key.HasPassphrase = true;
                    }
                }

                // Serializing inside the lock captures a consistent copy. The disk write below
                // then runs without holding the lock.
                SerializeKeys(out keysJson);
            }

            FlushJson(KeysPath, keysJson);
            // The server push runs only after the local file has been written, and only when
            // nothing above threw.
            OptimisticPushKey(id);
        });
    }

    /// <summary>
    /// Removes a key unless any connection still points to it through SshKeyId. Its server copy is
    /// deleted only when the key has a server id, and its vault entries are removed last, on a
    /// best-effort basis.
    /// </summary>
    public Task DeleteKeyAsync(string id)
    {
        return Task.Run(() =>
        {
            SshKey key;
            string keysJson;
            int? serverId;

            lock (_lock)
            {
                key = _keys.FirstOrDefault(k => k.Id == id)
                    ?? throw new InvalidOperationException($"SSH key '{id}' not found");

                // For example, two connections named "web" and "db" that use the key give the
                // message "used by connections: web, db", and nothing is removed.
                var usedBy = _connections.Where(c => c.SshKeyId == id).Select(c => c.Name).ToList();
                if (usedBy.Count > 0)
                    throw new InvalidOperationException($"Cannot delete key '{key.Name}': used by connections: {string.Join(", ", usedBy)}");

                serverId = key.ServerSshKeyId;
                _keys.Remove(key);
                SerializeKeys(out keysJson);
            }

            FlushJson(KeysPath, keysJson);
            if (serverId.HasValue) OptimisticDeleteKey(serverId.Value);

            // Also remove the vault entries (private key + passphrase) the key referenced.
            // Best-effort: the vault may be unavailable and the in-memory key is already gone,
            // so a remove failure here is swallowed so the user-facing operation still succeeds.
            if (key.PrivateKeySecretName != null)
            {
                try
                {
                    var pk = _vault.GetByName(key.PrivateKeySecretName);
                    if (pk != null) _vault.Remove(pk.Id);
                }
                catch (Exception) { }
            }
            if (key.PassphraseSecretName != null)
            {
                try
                {
                    var pp = _vault.GetByName(key.PassphraseSecretName);
                    if (pp != null) _vault.Remove(pp.Id);
                }
                catch (Exception) { }
            }
        });
    }

    /// <summary>
    /// Returns the decrypted private key text. Only the secret name is read under the lock, and the
    /// vault is accessed after the lock is released. A missing pointer and a missing vault entry
    /// raise the same message.
    /// </summary>
    public Task<string> ExportPrivateKeyAsync(string id)
    {
        return Task.Run(() =>
        {
            string? secretName;
            lock (_lock)
            {
                var key = _keys.FirstOrDefault(k => k.Id == id)
                    ?? throw new InvalidOperationException($"SSH key '{id}' not found");
                secretName = key.PrivateKeySecretName;
            }

            if (string.IsNullOrEmpty(secretName))
                throw new InvalidOperationException("Private key vault entry not found");

            var entry = _vault.GetByName(secretName) ?? throw new InvalidOperationException("Private key vault entry not found");
            return _vault.GetDecryptedValue(entry.Id);
        });
    }

    /// <summary>
    /// Runs synchronously under the lock and returns an already-completed task holding copies, so
    /// callers that change the returned rows don't touch the stored ones.
    /// </summary>
    public Task<List<SshConnection>> GetConnectionsAsync()
    {
        lock (_lock)
        {
            return Task.FromResult(_connections.Select(c => CloneConnection(c, false)).ToList());
        }
    }

    /// <summary>
    /// The name depends only on the server connection id, so every device that pulls the same
    /// connection uses the same vault entry; for example, id 42 gives the stable prefix followed by
    /// "42".
    /// </summary>
    private static string StablePasswordSecretName(int serverConnectionId)
        => $"{StablePasswordSecretPrefix}{serverConnectionId}";

    /// <summary>
    /// A null name is never legacy. A name that starts with the stable prefix is never legacy
    /// either, even if it also starts with PasswordSecretPrefix. Both comparisons are ordinal.
    /// </summary>
    private static bool IsLegacyPasswordSecretName(string? name)
        => name != null
            && name.StartsWith(PasswordSecretPrefix, StringComparison.Ordinal)
            && !name.StartsWith(StablePasswordSecretPrefix, StringComparison.Ordinal);

    /// <summary>Name is canonical for SSH password secrets (no Id in the Name).</summary>
    private void UpsertSecretByName(string name, string protectedValue, string tag)
    {
        // If an entry with this name exists, its Id is reused so AddOrUpdate replaces that entry
        // instead of adding a second one with the same name. The tags are reset to the single tag
        // given.
        var entry = new VaultEntry { Name = name, Category = VaultCategory.Ssh, ValueProtected = protectedValue, Tags = [tag] };
        var existing = _vault.GetByName(name);
        if (existing != null) entry.Id = existing.Id;
        _vault.AddOrUpdate(entry);
    }

    /// <summary>
    /// Moves a password connection's secret from a legacy name to the stable name based on the
    /// server id. It returns true only when PasswordSecretName now holds the stable name. It
    /// returns false and changes nothing when the row is not password auth, has no server id, is
    /// not legacy, shares its server id with another row, or its value can't be decrypted or
    /// protected again.
    /// </summary>
    private bool RekeyPasswordSecretToStable(SshConnection conn)
    {
        if (conn.AuthMethod != SshAuthMethod.Password) return false;
        if (conn.ServerSshConnectionId is not int serverId) return false;
        if (!IsLegacyPasswordSecretName(conn.PasswordSecretName)) return false;

        // Guard: multiple local rows must not point at the same server id (data corruption).
        if (_connections.Count(c => c.ServerSshConnectionId == serverId) > 1)
            return false;

        var stableName = StablePasswordSecretName(serverId);
        var legacy = _vault.GetByName(conn.PasswordSecretName!);
        if (legacy == null)
        {
            // Already migrated or orphaned pointer — advance Name and stop.
            if (_vault.GetByName(stableName) != null)
            {
                conn.PasswordSecretName = stableName;
                return true;
            }
            return false;
        }

        // The plaintext is protected again before being written under the new name. An empty
        // decrypt or a failed protect stops here, so the legacy entry stays where it is.
        var plain = _vault.GetDecryptedValue(legacy.Id);
        if (string.IsNullOrEmpty(plain)) return false;
        if (!SettingsService.TryProtect(plain, out var protectedValue)) return false;

        UpsertSecretByName(stableName, protectedValue, "ssh-password");
        // The legacy entry is removed only after the stable entry has been written, so the
        // password still exists somewhere if the upsert throws.
        _vault.Remove(legacy.Id);
        conn.PasswordSecretName = stableName;
        return true;
    }

    /// <summary>Resolves PasswordSecretName from the stable server-id name and flags rows whose credentials are unavailable.</summary>
    internal bool ApplyPulledConnectionCredentials(SshConnection request, SshAuthMethod authMethod, int serverConnectionId, string? localKeyId)
    {
        // Returns true when the pulled row can't authenticate. Password auth needs a vault entry
        // under the stable name. Key auth needs a non-blank local key id, but whether that key
        // exists in _keys is not checked. Any other auth method is never flagged. A row that is
        // not flagged keeps whatever SyncWarning and NeedsCredentialSetup it already had.
        var credGap = false;
        if (authMethod == SshAuthMethod.Password)
        {
            var stableName = StablePasswordSecretName(serverConnectionId);
            if (_vault.GetByName(stableName) != null)
            {
                request.PasswordSecretName = stableName;
                credGap = false;
            }
            else
            {
                credGap = true;
            }
        }

        var keyMissing = authMethod == SshAuthMethod.Key
            && string.IsNullOrWhiteSpace(localKeyId);
        var credentialUnavailable = credGap || keyMissing;

        if (credentialUnavailable)
        {
            // The message is chosen by auth method. Password rows are told to set the password by
            // hand, while key rows may resolve on a later sync.
            request.SyncWarning = authMethod == SshAuthMethod.Password
                ? "Password not synced — please set the password via Edit."
                : "SSH key not yet synced — will resolve on next sync, or set key via Edit.";
            request.NeedsCredentialSetup = true;
        }

        return credentialUnavailable;
    }

    /// <summary>
    /// Validates the request, copies it, gives it a fresh unique id, stores an encrypted password
    /// when one is needed, and returns another copy. A password is required only for password auth.
    /// </summary>
    public Task<SshConnection> CreateConnectionAsync(SshConnection request, string? password = null)
    {
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Host))
                throw new ArgumentException("Host is required", nameof(request));
            ValidateHost(request.Host);
            if (string.IsNullOrWhiteSpace(request.Username))
                throw new ArgumentException("Username is required", nameof(request));
            ValidateUsername(request.Username);
            // The port range is inclusive, so 22 and 65535 pass while 0 and 70000 throw.
            if (request.Port < 1 || request.Port > 65535)
                throw new ArgumentOutOfRangeException(nameof(request), "Port must be 1-65535");
            if (request.AuthMethod == SshAuthMethod.Password && string.IsNullOrEmpty(password))
                throw new ArgumentException("Password is required for password-based authentication", nameof(password));

            // CloneConnection deep-copies so post-Create caller mutation can't double-add to _connections.
            var conn = CloneConnection(request, false);
            var now = DateTime.UtcNow;
            conn.CreatedAt = now;
            conn.UpdatedAt = now;

            // Stamp the calling user as owner.
            var cloudAuth = _cloudAuth;
            // The ??= operator keeps any owner values the request already carries and fills only
            // the missing ones from the signed-in user.
            if (cloudAuth != null && cloudAuth.IsAuthenticated)
            {
                conn.OwnerUserId ??= cloudAuth.UserId;
                conn.OwnerEmail ??= cloudAuth.UserEmail;
            }

            string connectionsJson;
            lock (_lock)
            {
                // Re-roll inside the lock so a concurrent caller cannot land on the same id between generation and List.Add.
                string id;
                // The "N" format gives 32 hex digits with no hyphens. The loop draws again only if
                // that id is already in the list.
                do id = Guid.NewGuid().ToString("N");
                while (_connections.Any(c => c.Id == id));
                conn.Id = id;

                // The key check runs under the same lock that DeleteKeyAsync uses for its usage
                // check, so a key can't be deleted between this check and the Add below.
                if (conn.AuthMethod == SshAuthMethod.Key &&
                    (string.IsNullOrEmpty(conn.SshKeyId) || !_keys.Any(k => k.Id == conn.SshKeyId)))
                    throw new ArgumentException($"SSH key '{conn.SshKeyId}' not found");

                if (conn.AuthMethod == SshAuthMethod.Password && !string.IsNullOrEmpty(password))
                {
                    // The vault name is built from PasswordSecretPrefix and the local id. Once the
                    // row has a server id, RekeyPasswordSecretToStable can move it to a stable
                    // name.
                    var passwordVaultName = PasswordSecretPrefix + conn.Id;
                    // Fail-closed on Protect failure instead of silently storing plaintext.
                    if (!SettingsService.TryProtect(password, out var protectedValue))
                    {
                        throw new InvalidOperationException(
                            $"Failed to encrypt SSH connection password for '{conn.Id}'; aborting credential store.");
                    }

                    UpsertSecretByName(passwordVaultName, protectedValue, "ssh-password");
                    conn.PasswordSecretName = passwordVaultName;
                }

                // The vault entry is written before the row is added. If protecting the password
                // throws, no row is added.
                _connections.Add(conn);
                SerializeConnections(out connectionsJson);
            }
            FlushJson(ConnectionsPath, connectionsJson);
            OptimisticPushConnection(conn.Id);
            // A fresh copy is returned, so callers that change the result can't reach the stored
            // row.
            return CloneConnection(conn, false);
        });
    }

    /// <summary>
    /// Replaces every editable field of an existing connection with the values from the request. A
    /// password is stored only for password auth when one is given, and switching to another auth
    /// method deletes the stored password.
    /// </summary>
    public Task UpdateConnectionAsync(string id, SshConnection request, string? password = null)
    {
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Host))
                throw new ArgumentException("Host is required", nameof(request));
            ValidateHost(request.Host);
            if (string.IsNullOrWhiteSpace(request.Username))
                throw new ArgumentException("Username is required", nameof(request));
            ValidateUsername(request.Username);
            if (request.Port < 1 || request.Port > 65535)
                throw new ArgumentOutOfRangeException(nameof(request), "Port must be 1-65535");

            string connectionsJson;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == id)
                    ?? throw new InvalidOperationException($"SSH connection '{id}' not found");

                if (request.AuthMethod == SshAuthMethod.Key &&
                    (string.IsNullOrEmpty(request.SshKeyId) || !_keys.Any(k => k.Id == request.SshKeyId)))
                    throw new ArgumentException($"SSH key '{request.SshKeyId}' not found");

                var existingPasswordSecretName = conn.PasswordSecretName;
                // A password is required only when the row has no stored secret. Keeping password
                // auth with a null or empty password leaves the existing secret in place.
                if (request.AuthMethod == SshAuthMethod.Password && string.IsNullOrEmpty(password) && existingPasswordSecretName == null)
                    throw new ArgumentException("Password is required when switching to password-based authentication", nameof(password));
                if (request.AuthMethod == SshAuthMethod.Password && !string.IsNullOrEmpty(password))
                {
                    // The existing name is reused, whether it is legacy or stable, so the new
                    // password overwrites the same vault entry.
                    var passwordVaultName = existingPasswordSecretName ?? PasswordSecretPrefix + id;
                    // Fail-closed on Protect failure instead of silently storing plaintext.
                    if (!SettingsService.TryProtect(password, out var protectedValue))
                    {
                        throw new InvalidOperationException(
                            $"Failed to encrypt SSH connection password for '{id}'; aborting credential store.");
                    }

                    UpsertSecretByName(passwordVaultName, protectedValue, "ssh-password");
                    conn.PasswordSecretName = passwordVaultName;
                }
                else if (request.AuthMethod != SshAuthMethod.Password && existingPasswordSecretName != null)
                {
                    // When the row moves away from password auth, both the vault entry and the
                    // pointer are cleared, so no stale password stays linked to the row.
                    var oldSecret = _vault.GetByName(existingPasswordSecretName);
                    if (oldSecret != null)
                        _vault.Remove(oldSecret.Id);
                    conn.PasswordSecretName = null;
                }

                conn.Name = request.Name;
                // Rotating Host or Port invalidates the previously-pinned fingerprint
                // (it belongs to a different host). Clear it so the next handshake captures the new
                // host's fingerprint.
                if (!string.Equals(conn.Host, request.Host, StringComparison.OrdinalIgnoreCase) ||
                    conn.Port != request.Port)
                {
                    conn.KnownHostFingerprint = null;
                }
                conn.Host = request.Host;
                conn.Port = request.Port;
                conn.Username = request.Username;
                conn.AuthMethod = request.AuthMethod;
                conn.SshKeyId = request.SshKeyId;
                // The lists are copied so the stored row doesn't share them with the caller's
                // request. A null list becomes an empty one.
                conn.FavoriteFolders = request.FavoriteFolders?.ToList() ?? new();
                conn.SftpFavorites = request.SftpFavorites?.ToList() ?? new();
                conn.SharedWithUserIds = request.SharedWithUserIds?.ToList() ?? new();
                // Allow updating ownership when reassigning to a different server user.
                conn.OwnerUserId = request.OwnerUserId;
                conn.OwnerEmail = request.OwnerEmail;
                // Manual credential healing — the user just entered a fresh password or key
                // choice via the Edit modal, so clear the redacted-pull markers so the row
                // can resume normal use.
                conn.SyncWarning = null;
                conn.NeedsCredentialSetup = false;
                conn.UpdatedAt = DateTime.UtcNow;
                SerializeConnections(out connectionsJson);
            }
            FlushJson(ConnectionsPath, connectionsJson);
            OptimisticPushConnection(id);
        });
    }

    /// <summary>
    /// Changes only the name, host, port and username. Auth method, key, favorites, sharing,
    /// ownership and sync markers stay as they are. Argument errors name the specific parameter
    /// that failed.
    /// </summary>
    public Task UpdateConnectionMetadataAsync(string id, string name, string host, int port, string username)
    {
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("Host is required", nameof(host));
            ValidateHost(host);
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username is required", nameof(username));
            ValidateUsername(username);
            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be 1-65535");

            string connectionsJson;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == id)
                    ?? throw new InvalidOperationException($"SSH connection '{id}' not found");

                // Unlike UpdateConnectionAsync, this method leaves SyncWarning and
                // NeedsCredentialSetup untouched, because it doesn't change credentials.
                conn.Name = name;
                // See UpdateConnectionAsync — invalidate the pin on host/port change.
                if (!string.Equals(conn.Host, host, StringComparison.OrdinalIgnoreCase) ||
                    conn.Port != port)
                {
                    conn.KnownHostFingerprint = null;
                }
                conn.Host = host;
                conn.Port = port;
                conn.Username = username;
                conn.UpdatedAt = DateTime.UtcNow;
                SerializeConnections(out connectionsJson);
            }
            FlushJson(ConnectionsPath, connectionsJson);
            OptimisticPushConnection(id);
        });
    }

    /// <summary>
    /// Removes the row and saves the list. It then deletes the server copy when the row has a
    /// server id, removes the password secret on a best-effort basis, and drops the row's TOFU
    /// lock.
    /// </summary>
    public Task DeleteConnectionAsync(string id)
    {
        return Task.Run(() =>
        {
            string? passwordSecretName;
            string connectionsJson;
            int? serverId;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == id)
                    ?? throw new InvalidOperationException($"SSH connection '{id}' not found");

                passwordSecretName = conn.PasswordSecretName;
                serverId = conn.ServerSshConnectionId;
                _connections.Remove(conn);
                SerializeConnections(out connectionsJson);
            }
            FlushJson(ConnectionsPath, connectionsJson);
            if (serverId.HasValue) OptimisticDeleteConnection(serverId.Value);

            // The row is already gone from memory and disk at this point, so a vault failure is
            // swallowed rather than failing the deletion.
            if (passwordSecretName != null)
            {
                try
                {
                    var secret = _vault.GetByName(passwordSecretName);
                    if (secret != null)
                        _vault.Remove(secret.Id);
                }
                catch (Exception) { }
            }

            // Drop the per-connection TOFU lock so the dictionary doesn't grow unboundedly
            // across connection churn.
            if (_tofuLocks.TryRemove(id, out var tofuLock))
            {
                tofuLock.Dispose();
            }
        });
    }

    /// <summary>
    /// Tries a real handshake using a copy of the row taken under the lock. A row flagged
    /// NeedsCredentialSetup returns a failure without touching the network. Cancellation is
    /// rethrown, while every other error becomes a failed result that carries the exception
    /// message.
    /// </summary>
    public async Task<SshTestResult> TestConnectionAsync(string id, CancellationToken ct = default)
    {
        SshConnection conn;
        lock (_lock)
        {
            conn = _connections.FirstOrDefault(c => c.Id == id)
                ?? throw new InvalidOperationException($"SSH connection '{id}' not found");
            conn = CloneConnection(conn, true);
        }

        if (conn.NeedsCredentialSetup)
            return new SshTestResult(false, "Connection requires password — configure it in Infrastructure before connecting.");

        try
        {
            var (client, keyFile) = CreateSshClient(conn);
            try
            {
                // This 10-second timeout replaces the DefaultConnectionTimeout set in
                // CreateSshClient, for tests only.
                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
                // The token passed to Task.Run can only stop Connect from starting. Once Connect
                // is running, it ends only through its own timeout or result.
                await Task.Run(() => client.Connect(), ct);
                var serverVersion = client.ConnectionInfo.ServerVersion ?? "unknown";
                client.Disconnect();

                // conns stays empty when the row was deleted during the handshake, and in that
                // case nothing is written to disk.
                string conns = "";
                lock (_lock)
                {
                    var stored = _connections.FirstOrDefault(c => c.Id == id);
                    if (stored != null)
                    {
                        stored.LastConnectedAt = DateTime.UtcNow;
                        stored.UpdatedAt = DateTime.UtcNow;
                        SerializeConnections(out conns);
                    }
                }
                if (!string.IsNullOrEmpty(conns))
                    FlushJson(ConnectionsPath, conns);

                return new SshTestResult(true, $"Connected successfully to {conn.Host}:{conn.Port} (server: {serverVersion})");
            }
            finally
            {
                // The client and key file are disposed on every path once they have been created,
                // including when Connect throws.
                client.Dispose();
                keyFile?.Dispose();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new SshTestResult(false, $"Connection failed: {ex.Message}"); }
    }

    /// <summary>
    /// Returns exactly one credential: a password for password auth, or a parsed key file for any
    /// other method. Key metadata is copied under the lock, and the vault is read after the lock is
    /// released.
    /// </summary>
    private (string? password, PrivateKeyFile? keyFile) ResolveAuth(SshConnection conn)
    {
        if (conn.AuthMethod == SshAuthMethod.Password)
        {
            // A null pointer is what ApplyPulledConnectionCredentials leaves on rows whose
            // password was not found in the vault, so this message tells the user to enter it by
            // hand.
            if (conn.PasswordSecretName == null)
                throw new InvalidOperationException("No password configured \u2014 this connection was synced from another device. Please set the password via Edit connection.");
            var secret = _vault.GetByName(conn.PasswordSecretName)
                ?? throw new InvalidOperationException("Password vault entry not found");
            var pw = _vault.GetDecryptedValue(secret.Id);
            if (string.IsNullOrEmpty(pw))
                throw new InvalidOperationException("Failed to decrypt SSH password \u2014 the vault entry may be corrupted. Try re-entering the password.");
            return (pw, null);
        }
        else
        {
            if (string.IsNullOrEmpty(conn.SshKeyId))
                throw new InvalidOperationException("No SSH key specified for key-based authentication");

            string privateKeySecretName;
            bool hasPassphrase;
            string? passphraseSecretName;
            lock (_lock)
            {
                var key = _keys.FirstOrDefault(k => k.Id == conn.SshKeyId);
                if (key == null)
                    throw new InvalidOperationException($"SSH key '{conn.SshKeyId}' not found");
                // Snapshot under the same lock so a concurrent passphrase update
                // can't leave us with a stale secret name.
                privateKeySecretName = key.PrivateKeySecretName!;
                hasPassphrase = key.HasPassphrase;
                passphraseSecretName = key.PassphraseSecretName;
            }

            if (string.IsNullOrEmpty(privateKeySecretName))
                throw new InvalidOperationException("Private key vault entry not found");
            var secret = _vault.GetByName(privateKeySecretName)
                ?? throw new InvalidOperationException("Private key vault entry not found");
            var keyPem = _vault.GetDecryptedValue(secret.Id);
            if (string.IsNullOrEmpty(keyPem))
                throw new InvalidOperationException("Failed to decrypt SSH private key — the vault entry may be corrupted. Try re-importing the key.");

            string? passphrase = null;
            // The passphrase is used only when the key says it has one and the vault entry exists.
            // If the entry is missing, the key is parsed without a passphrase.
            if (hasPassphrase && passphraseSecretName != null)
            {
                var ppSecret = _vault.GetByName(passphraseSecretName);
                if (ppSecret != null)
                    passphrase = _vault.GetDecryptedValue(ppSecret.Id);
            }

            // The PEM text is turned into UTF-8 bytes and placed in a memory stream, because
            // PrivateKeyFile parses from a stream.
            var keyBytes = Encoding.UTF8.GetBytes(keyPem);
            var keyStream = new MemoryStream(keyBytes);
            var keyFile = !string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(keyStream, passphrase)
                : new PrivateKeyFile(keyStream);
            return (null, keyFile);
        }
    }

    private (SshClient client, PrivateKeyFile? keyFile) CreateSshClient(SshConnection conn)
    {
        // The key file is returned only for key auth, so the caller can dispose it together with
        // the client.
        var (password, keyFile) = ResolveAuth(conn);
        var client = password != null
            ? new SshClient(conn.Host, conn.Port, conn.Username, password)
            : new SshClient(conn.Host, conn.Port, conn.Username, keyFile!);
        client.ConnectionInfo.Timeout = DefaultConnectionTimeout;
        // The host key check is attached before the client is returned, so it takes part in every
        // Connect made by the caller.
        RegisterHostKeyVerification(client, conn);
        return (client, password != null ? null : keyFile);
    }

    private (SftpClient client, PrivateKeyFile? keyFile) CreateSftpClient(SshConnection conn)
    {
        var (password, keyFile) = ResolveAuth(conn);
        var client = password != null
            ? new SftpClient(conn.Host, conn.Port, conn.Username, password)
            : new SftpClient(conn.Host, conn.Port, conn.Username, keyFile!);
        client.ConnectionInfo.Timeout = DefaultConnectionTimeout;
        // Each SFTP operation can run for up to five minutes before timing out, independently of
        // the connection timeout.
        client.OperationTimeout = TimeSpan.FromMinutes(5);
        RegisterHostKeyVerification(client, conn);
        return (client, password != null ? null : keyFile);
    }

    /// <summary>
    /// Pins host keys on first use. The fingerprint is the uppercase hex SHA-256 of the raw host
    /// key bytes. If no pin is stored, the key is saved and trusted. If a pin exists, the key must
    /// match it, ignoring case, or the handshake is rejected.
    /// </summary>
    private void RegisterHostKeyVerification(BaseClient client, SshConnection conn)
    {
        client.HostKeyReceived += (_, e) =>
        {
            var fingerprint = Convert.ToHexString(SHA256.HashData(e.HostKey));
            string? exp;
            // The stored row's current pin comes first, so a pin saved after this copy was taken
            // is enforced. The copy's pin is used only when the stored row is gone or has no pin.
            lock (_lock)
                exp = _connections.FirstOrDefault(c => c.Id == conn.Id)?.KnownHostFingerprint
                    ?? conn.KnownHostFingerprint;
            if (string.IsNullOrEmpty(exp))
            {
                SaveKnownHostFingerprint(conn.Id, fingerprint);
                e.CanTrust = true;
                return;
            }
            if (string.Equals(exp, fingerprint, StringComparison.OrdinalIgnoreCase)) { e.CanTrust = true; return; }
            e.CanTrust = false;
        };
    }
}
