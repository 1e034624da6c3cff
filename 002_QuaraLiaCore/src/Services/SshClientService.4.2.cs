using System.IO;
using System.Net.Http.Headers;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    /// <summary>
    /// Adds a favorite folder to a connection and persists the change.
    /// </summary>
    public Task AddFavoriteFolderAsync(string connectionId, string path, string? label = null)
    {
        ValidatePath(path);

        return Task.Run(() =>
        {
            string json;
            // The JSON snapshot is built under the lock and written to disk after it is released,
            // so file I/O never holds up other callers of _lock.
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId)
                    ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");

                // Older records may carry a null list, so it is created before the duplicate check
                // and Add.
                conn.FavoriteFolders ??= [];

                // Skip duplicates.
                if (conn.FavoriteFolders.Any(f => f.Path == path))
                    return;

                // The next order is max + 1, not Count, so gaps left by removals cannot cause a
                // clash. For example, orders 0, 2 and 5 give 6, and an empty list gives 0.
                var nextOrder = conn.FavoriteFolders.Count > 0
                    ? conn.FavoriteFolders.Max(f => f.SortOrder) + 1
                    : 0;

                conn.FavoriteFolders.Add(new SshFavoriteFolder
                {
                    Path = path,
                    Label = label,
                    SortOrder = nextOrder,
                });
                conn.UpdatedAt = DateTime.UtcNow;

                SerializeConnections(out json);
            }

            // This runs outside the lock on the JSON captured inside it, so the file matches the
            // state at that moment, even if another thread changes _connections before the write.
            FlushJson(ConnectionsPath, json);
        });
    }

    public Task RemoveFavoriteFolderAsync(string connectionId, string path)
    {
        return Task.Run(() =>
        {
            string json;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId)
                    ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");

                // A null list counts as zero removed. Nothing is touched or saved when no folder
                // matched the path.
                var removed = conn.FavoriteFolders?.RemoveAll(f => f.Path == path) ?? 0;
                if (removed == 0)
                    return;

                conn.UpdatedAt = DateTime.UtcNow;
                SerializeConnections(out json);
            }

            FlushJson(ConnectionsPath, json);
        });
    }

    /// <summary>
    /// Create a file on the remote via SFTP and restrict its permissions (rw-------).
    /// </summary>
    private void CreateSecureTmpFile(SftpClient sftpClient, string tmpPath)
    {
        // Create empty file via SFTP and close the stream right away
        sftpClient.Create(tmpPath).Dispose();

        // Set secure permissions: owner rw-, group ---, others ---
        // This prevents other users on the server from reading the file
        var attrs = sftpClient.GetAttributes(tmpPath);
        attrs.OwnerCanRead = true;
        attrs.OwnerCanWrite = true;
        attrs.OwnerCanExecute = false;
        attrs.GroupCanRead = false;
        attrs.GroupCanWrite = false;
        attrs.GroupCanExecute = false;
        attrs.OthersCanRead = false;
        attrs.OthersCanWrite = false;
        attrs.OthersCanExecute = false;
        sftpClient.SetAttributes(tmpPath, attrs);
    }

    /// <summary>Best-effort cleanup of a remote temp file. Uses its own connection.</summary>
    private void TryRemoveRemoteTmpFile(SshConnection conn, string tmpPath)
    {
        // Any failure here, from connecting, running the command or disposing, is swallowed. A
        // leftover temp file never surfaces as an error.
        try
        {
            var (sshClient, keyFile) = CreateSshClient(conn);
            try
            {
                // A short timeout keeps a best-effort cleanup from stalling the caller on an
                // unreachable host.
                sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
                sshClient.Connect();
                // The path is escaped and then wrapped in single quotes, so spaces or shell
                // metacharacters in it do not split the command.
                sshClient.RunCommand($"rm -f '{ShellEscape(tmpPath)}'");
            }
            finally
            {
                sshClient.Dispose();
                keyFile?.Dispose();
            }
        }
        catch { }
    }

    private void UpdateLastConnected(string connectionId)
    {
        string json;
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
            if (conn == null) return;
            // One timestamp is used for both fields, so LastConnectedAt and UpdatedAt are always
            // equal after this update.
            var now = DateTime.UtcNow;
            conn.LastConnectedAt = now;
            conn.UpdatedAt = now;
            SerializeConnections(out json);
        }
        FlushJson(ConnectionsPath, json);
    }

    private async Task<SftpFileInfo?> GetSftpFileInfoAsync(SshConnection conn, string path, CancellationToken ct = default)
    {
        var (client, keyFile) = CreateSftpClient(conn);
        try
        {
            // Connect and GetAttributes block, so they run on the thread pool. The token is
            // checked only after Connect returns and cannot interrupt the calls themselves.
            return await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                var attrs = client.GetAttributes(path);
                return new SftpFileInfo
                {
                    Name = Path.GetFileName(path),
                    FullPath = path,
                    IsDirectory = attrs.IsDirectory,
                    IsSymbolicLink = attrs.IsSymbolicLink,
                    Size = attrs.Size,
                    LastModified = attrs.LastWriteTime,
                    Permissions = attrs.GetPermissionsString(),
                };
            }, ct);
        }
        finally
        {
            // Disposal waits until the awaited work has finished, so the client is never torn down
            // while it is in use. keyFile is null when the connection does not use a key file.
            client.Dispose();
            keyFile?.Dispose();
        }
    }

    // --- Clone helpers ---

    private static SshKey CloneKey(SshKey k) => new()
    {
        Id = k.Id, Name = k.Name, PublicKey = k.PublicKey, HasPassphrase = k.HasPassphrase,
        KeyType = k.KeyType, Fingerprint = k.Fingerprint, CreatedAt = k.CreatedAt,
        UpdatedAt = k.UpdatedAt, ServerSshKeyId = k.ServerSshKeyId,
        // NOTE: PrivateKeySecretName / PassphraseSecretName / EncryptedPrivateKey are
        // EXCLUDED so private key data is not exposed to callers.
    };

    /// <summary>
    /// Unlike CloneKey, this copy keeps the secret names for use inside the service.
    /// EncryptedPrivateKey is still left out.
    /// </summary>
    private static SshKey CloneKeyInternal(SshKey k) => new()
    {
        Id = k.Id, Name = k.Name, PublicKey = k.PublicKey, HasPassphrase = k.HasPassphrase,
        KeyType = k.KeyType, Fingerprint = k.Fingerprint, CreatedAt = k.CreatedAt,
        UpdatedAt = k.UpdatedAt, ServerSshKeyId = k.ServerSshKeyId,
        PrivateKeySecretName = k.PrivateKeySecretName,
        PassphraseSecretName = k.PassphraseSecretName,
    };

    /// <summary>
    /// PasswordSecretName is copied only when includeSecrets is true. The favorites and the share
    /// list are rebuilt as new lists, so changing the clone never changes the stored connection.
    /// </summary>
    private static SshConnection CloneConnection(SshConnection c, bool includeSecrets = false) => new()
    {
        Id = c.Id, Name = c.Name, Host = c.Host, Port = c.Port, Username = c.Username,
        AuthMethod = c.AuthMethod, SshKeyId = c.SshKeyId,
        PasswordSecretName = includeSecrets ? c.PasswordSecretName : null,
        LastConnectedAt = c.LastConnectedAt, CreatedAt = c.CreatedAt,
        FavoriteFolders = (c.FavoriteFolders ?? []).Select(f => new SshFavoriteFolder
        {
            Path = f.Path, Label = f.Label, SortOrder = f.SortOrder,
        }).ToList(),
        SftpFavorites = (c.SftpFavorites ?? []).Select(f => new SftpFavorite
        {
            Path = f.Path, Label = f.Label,
        }).ToList(),
        SharedWithUserIds = [.. (c.SharedWithUserIds ?? [])],
        OwnerUserId = c.OwnerUserId, OwnerEmail = c.OwnerEmail,
        IsReceivedShare = c.IsReceivedShare,
        KnownHostFingerprint = c.KnownHostFingerprint,
        UpdatedAt = c.UpdatedAt,
        SyncWarning = c.SyncWarning,
        NeedsCredentialSetup = c.NeedsCredentialSetup,
        ServerSshConnectionId = c.ServerSshConnectionId,
        ServerSshKeyId = c.ServerSshKeyId,
    };

    // --- Helpers: resolve connection record by client-side ID ---

    /// <summary>
    /// ShareConnection/RevokeShare take the client-side (local) connection Id but the
    /// share API needs the cloud-side ServerSshConnectionId (a DB int).
    /// Returns the cloud id, or throws if the connection hasn't synced to the cloud yet.
    /// </summary>
    private int ResolveServerConnectionId(string connectionId)
    {
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId)
                ?? throw new InvalidOperationException($"Connection '{connectionId}' not found");
            // ServerSshConnectionId stays null until a successful push assigns it, so sharing is
            // refused until then.
            return conn.ServerSshConnectionId
                ?? throw new InvalidOperationException("This connection has not been synced to the cloud yet. Wait for cloud sync to finish, then try sharing again.");
        }
    }

    public async Task ShareConnectionAsync(string connectionId, string targetUserEmail, CancellationToken ct = default)
    {
        // _cloudAuth is read once into a local, so one call uses the same auth object throughout
        // even if the field is replaced.
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated)
            throw new InvalidOperationException("Cloud authentication required to share connections");

        var serverId = ResolveServerConnectionId(connectionId);

        var body = new { target_email = targetUserEmail };
        var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Post, $"{SshApiBase}/connections/{serverId}/share");
        req.Content = JsonContent.Create(body);

        var response = await ShareHttp.SendAsync(req, ct);
        await EnsureShareApiSuccessAsync(response, ct);
    }

    public async Task RevokeShareAsync(string connectionId, string targetUserId, CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated)
            throw new InvalidOperationException("Cloud authentication required to revoke shares");

        var serverId = ResolveServerConnectionId(connectionId);

        // Revoke is keyed by the *share row id* (DELETE /shares/{shareId}), not the target
        // user id — so look up the share for this connection whose UserId matches.
        var listReq = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections/{serverId}/shares");
        var listResp = await ShareHttp.SendAsync(listReq, ct);
        SshConnectionShareEntry? share = null;
        // A 404 from the share list is treated as "no shares" rather than an error. The local list
        // is still cleaned below.
        if (listResp.StatusCode != System.Net.HttpStatusCode.NotFound)
        {
            await EnsureShareApiSuccessAsync(listResp, ct);
            var shares = JsonSerializer.Deserialize<List<SshConnectionShareEntry>>(await listResp.Content.ReadAsStringAsync(ct), JsonDefaults.Options) ?? [];
            share = shares.FirstOrDefault(s => s.UserId == targetUserId);
        }

        // When no share row matches targetUserId, no DELETE is sent, but the user is still removed
        // locally.
        if (share != null)
        {
            var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Delete, $"{SshApiBase}/connections/{serverId}/shares/{share.ShareId}");
            var response = await ShareHttp.SendAsync(req, ct);
            await EnsureShareApiSuccessAsync(response, ct);
        }

        // Update local list
        string? json = null;
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
            if (conn != null)
            {
                conn.SharedWithUserIds ??= [];
                // Remove is harmless if the id is absent, but the connections are re-serialized
                // and written either way.
                conn.SharedWithUserIds.Remove(targetUserId);
                SerializeConnections(out var newJson);
                json = newJson;
            }
        }
        if (json != null)
            FlushJson(ConnectionsPath, json);
    }

    public async Task<List<SharedSshConnectionInfo>> GetSharedWithMeAsync(CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return [];

        // GET /connections returns all the user's connections (owned + shared) as a flat
        // array with IsOwner — filter to just the ones shared with us.
        var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections");
        var response = await ShareHttp.SendAsync(req, ct);
        await EnsureShareApiSuccessAsync(response, ct);

        var allConns = JsonSerializer.Deserialize<List<SshConnectionDto>>(await response.Content.ReadAsStringAsync(ct), JsonDefaults.Options) ?? [];
        // IsOwner false marks a connection someone else shared with this user.
        return allConns.Where(c => !c.IsOwner).Select(c => new SharedSshConnectionInfo
        {
            Id = c.Id.ToString(),
            Name = c.Name,
            Host = c.Host ?? "",
            Port = c.Port,
            Username = c.Username ?? "",
            AuthMethod = c.AuthMethod,
            OwnerEmail = c.OwnerEmail ?? "",
            // OwnerUserId is not exposed on the per-connection DTO
            OwnerUserId = "",
        }).ToList();
    }

    /// <summary>Get the list of users this connection has been shared with. Owner only.</summary>
    public async Task<List<ShareRecipient>> GetShareRecipientsAsync(string connectionId, CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return [];

        int serverId;
        // A connection that has not synced yet cannot have server-side shares, so this returns an
        // empty list instead of throwing.
        try { serverId = ResolveServerConnectionId(connectionId); }
        catch (InvalidOperationException) { return []; } // not synced yet = no shares

        var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections/{serverId}/shares");
        var response = await ShareHttp.SendAsync(req, ct);
        await EnsureShareApiSuccessAsync(response, ct);

        var entries = JsonSerializer.Deserialize<List<SshConnectionShareEntry>>(await response.Content.ReadAsStringAsync(ct), JsonDefaults.Options) ?? [];
        return entries.Select(e => new ShareRecipient { UserId = e.UserId, Email = e.Email }).ToList();
    }

    private static async Task EnsureShareApiSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read only to enrich the exception message. If reading fails, a fixed
        // placeholder takes its place so the status still surfaces.
        if (!response.IsSuccessStatusCode)
        {
            string body;
            try { body = await response.Content.ReadAsStringAsync(ct); }
            catch { body = "(unable to read response body)"; }
            throw new InvalidOperationException($"Share API error ({(int)response.StatusCode} {response.StatusCode}): {body}");
        }
    }

    // --- Server Sync Private Methods ---

    private async Task<DateTime?> PushConnectionToServerAsync(SshConnection conn, CancellationToken ct = default, int repushAttempt = 0)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return null;

        SshKey? key;
        lock (_lock)
        {
            key = _keys.FirstOrDefault(k => k.Id == conn.SshKeyId);
        }

        int? serverKeyId = null;
        // A key-auth connection whose local key is missing takes the else branch and reuses the
        // last known server key id.
        if (conn.AuthMethod == SshAuthMethod.PrivateKey && key != null)
        {
            // Push (or re-confirm) the key. The per-key push dedups against the
            // server copy by content, so this is safe to call every run —
            // including reconnect resyncs. Relying on key.ServerSshKeyId alone
            // silently dropped new keys created while a pull-skip was active
            // (re-entrant sync), so the match happens server-side now.
            var keyPushTime = await PushKeyToServerAsync(key, ct);
            var id = key.ServerSshKeyId;
            serverKeyId = id;
            if (keyPushTime != null && id != null)
            {
                // While this time is set, pulls are expected to skip the connection, so the
                // just-pushed key is not pulled back before the update lands.
                conn.ServerSkipPullUntil = keyPushTime; // prevent key from being re-pulled before update completes
            }
        }
        else
        {
            serverKeyId = conn.ServerSshKeyId;
        }

        object? payload;
        if (conn.AuthMethod == SshAuthMethod.PrivateKey)
        {
            // For key auth, host and username are sent as null, so they are never stored on the
            // server for these connections.
            payload = new {
                name = conn.Name,
                host = (string?)null,
                port = conn.Port,
                username = (string?)null,
                ssh_key_id = serverKeyId,
                auth_method = conn.AuthMethod.ToString().ToLowerInvariant(),
            };
        }
        else
        {
            payload = new {
                name = conn.Name,
                host = conn.Host,
                port = conn.Port,
                username = conn.Username,
                ssh_key_id = serverKeyId,
                auth_method = conn.AuthMethod.ToString().ToLowerInvariant(),
            };
        }

        int? existingServerId = conn.ServerSshConnectionId;
        HttpRequestMessage req;
        // A known server id means update in place with PUT. Otherwise POST creates a row, and its
        // id is recorded below.
        if (existingServerId != null)
        {
            req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Put, $"{SshApiBase}/connections/{conn.ServerSshConnectionId}");
        }
        else
        {
            req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Post, $"{SshApiBase}/connections");
        }
        req.Content = JsonContent.Create(payload);

        var response = await ShareHttp.SendAsync(req, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // Only the first 200 characters of the body go into the error. A 500-character body is
            // cut to 200, and a shorter one is kept whole.
            var msg = $"PushConnection failed: {(int)response.StatusCode} body: {body[..Math.Min(200, body.Length)]}";
            OnSyncError?.Invoke(msg);
            return null;
        }

        // Parse response to get the server ID (if created new) and updated_at
        try
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            var serverConn = JsonSerializer.Deserialize<SshConnectionDto>(json, JsonDefaults.Options);

            var now = DateTime.UtcNow;

            // A null ServerSshKeyId on a key-auth connection means the server
            // stripped the link because the referenced key no longer exists
            // (FK ON DELETE SET NULL). Re-push the key and retry once so the
            // FavoriteFolders / connection metadata can still be saved. Without
            // this retry every PUT keeps returning 200 while silently throwing
            // the favorites away — exactly what made the edits "not sync".
            if (conn.AuthMethod == SshAuthMethod.PrivateKey
                && key != null
                && serverConn?.ServerSshKeyId == null
                && repushAttempt == 0)
            {
                OnSyncError?.Invoke("PushConnection: ServerSshKeyId is null after create/update — re-pushing key and retrying once.");
                // The stale server key id is cleared so that PushKeyToServerAsync takes its
                // lookup-or-create path instead of PUTting to a missing row.
                lock (_lock) { key.ServerSshKeyId = null; }
                await PushKeyToServerAsync(key, ct);
                return await PushConnectionToServerAsync(conn, ct, repushAttempt: 1);
            }

            lock (_lock)
            {
                conn.UpdatedAt = now;
                // The server id is set only once, on the first successful push. Later PUT
                // responses never overwrite it, and _serverIdAssignments counts each first
                // assignment.
                if (conn.ServerSshConnectionId == null && serverConn != null)
                {
                    conn.ServerSshConnectionId = serverConn.Id;
                    Interlocked.Increment(ref _serverIdAssignments);
                }
            }

            return now;
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"PushConnection parse error: {ex.Message}");
            return null;
        }
    }

    private async Task<List<SshConnectionDto>?> PullConnectionsFromServerAsync(CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        // Being signed out yields an empty list, while a request failure yields null, so callers
        // can tell "nothing there" from "could not ask".
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return [];

        try
        {
            // /connections returns all the user's connections (owned + shared);
            // only the owned ones are kept here.
            var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections");
            using var response = await ShareHttp.SendAsync(req, ct);

            if (!response.IsSuccessStatusCode)
            {
                var msg = $"PullConnections failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync(ct);
            var connections = await JsonSerializer.DeserializeAsync<List<SshConnectionDto>>(stream, JsonDefaults.Options, ct);
            // Only owned connections are returned. Received shares are handled by
            // GetSharedWithMeAsync.
            return (connections ?? []).Where(c => c.IsOwner).ToList();
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"PullConnections error: {ex.Message}");
            return null;
        }
    }

    private async Task<bool> DeleteConnectionFromServerAsync(int serverId, CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return false;

        try
        {
            var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Delete, $"{SshApiBase}/connections/{serverId}");
            using var response = await ShareHttp.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                var msg = $"DeleteConnection failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"DeleteConnection error: {ex.Message}");
            return false;
        }
    }

    private async Task<DateTime?> PushKeyToServerAsync(SshKey key, CancellationToken ct = default, int repushAttempt = 0)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return null;

        string syncPassword;
        try
        {
            // A missing password is turned into an exception and caught just below, so a key
            // without a password simply returns null and is not pushed.
            syncPassword = GetSyncPassword() ?? throw new InvalidOperationException("Sync password not set. Please enter it when prompted.");
        }
        catch (InvalidOperationException)
        {
            return null; // Can't sync private key without password — skip silently
        }

        // Lazy bootstrap: CreateKey skips pair generation when no sync password
        // is present so the app can start offline. Once we DO have a password,
        // fill in the keypair at sync time so the private key reaches the
        // server (otherwise clients can never use the connection).
        if (string.IsNullOrEmpty(key.PublicKey) || string.IsNullOrEmpty(key.EncryptedPrivateKey))
        {
            var (algo, bits, passphrase) = SshKeyService.ParseKeyType(key.KeyType);
            SshKeyService.SshKeyResult keyResult;
            try
            {
                keyResult = await _keyService.GenerateKeyAsync(algo, bits, passphrase);
            }
            catch (Exception ex)
            {
                OnSyncError?.Invoke($"Lazy keygen failed for key '{key.Name}': {ex.Message}");
                return null;
            }

            // ssh-keygen embeds the comment (the key's name) into the privkey
            // file. Regenerate a clean key without the comment so the encrypted
            // blob doesn't leak the user's local key name to the server. The
            // comment doesn't affect cryptography, so it can be safely stripped.
            string publicKey;
            string privateKey;
            try
            {
                (publicKey, privateKey) = SshKeyService.RegenerateKeyWithoutComment(algo, bits, passphrase);
            }
            catch
            {
                // Fall back to the key with the comment rather than failing the sync.
                publicKey = keyResult.PublicKey;
                privateKey = keyResult.PrivateKey;
            }

            var encryptedPrivate = EncryptWithPassword(privateKey, syncPassword);
            lock (_lock)
            {
                key.PublicKey = publicKey;
                key.EncryptedPrivateKey = encryptedPrivate;
                // A passphrase that is already stored is never replaced by a newly generated one.
                if (!string.IsNullOrEmpty(keyResult.Passphrase) && string.IsNullOrEmpty(key.EncryptedPassphrase))
                {
                    key.EncryptedPassphrase = EncryptWithPassword(keyResult.Passphrase, syncPassword);
                }
            }
        }

        // Match existing server copies by content (public_key) rather than fingerprint.
        if (key.ServerSshKeyId == null)
        {
            try
            {
                // Clean up legacy Windows path in Name - strip C:\ and \ chars
                var cleanName = key.Name;
                // A name that is a rooted Windows path is cut to its last segment. For example,
                // C:\Users\a\.ssh\id_rsa becomes id_rsa.
                if (System.IO.Path.IsPathRooted(cleanName) && cleanName.Contains(@"\"))
                {
                    // It's a path like C:\Users\...\... - take just the last part
                    cleanName = cleanName.Split(new[]{'\\','/'}, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? cleanName;
                }

                // Decrypt passphrase if present
                string? decryptedPassphrase = null;
                if (!string.IsNullOrEmpty(key.EncryptedPassphrase))
                {
                    decryptedPassphrase = DecryptWithPassword(key.EncryptedPassphrase, syncPassword, out _);
                }

                var encryptedPrivate = key.EncryptedPrivateKey!;

                var payload = new
                {
                    name = cleanName,
                    public_key = key.PublicKey,
                    encrypted_private = encryptedPrivate,
                    has_passphrase = decryptedPassphrase != null,
                    encrypted_passphrase = decryptedPassphrase != null ? EncryptWithPassword(decryptedPassphrase, syncPassword) : null,
                    key_type = key.KeyType,
                    fingerprint = key.Fingerprint
                };

                // IMPORTANT: Do NOT include the `id` field in the create call.
                // Omitting id lets the server generate a unique id for each posted key.

                var normalizedKey = key.PublicKey?.Trim();
                // Server keys are matched by trimmed public key with ordinal comparison, so
                // whitespace differences do not create a second server row.
                if (!string.IsNullOrEmpty(normalizedKey) && key.ServerSshKeyId == null)
                {
                    var serverKeys = await PullKeysFromServerAsync(ct);
                    if (serverKeys != null)
                    {
                        var existing = serverKeys.FirstOrDefault(k =>
                            string.Equals(k.PublicKey?.Trim(), normalizedKey, StringComparison.Ordinal));
                        if (existing != null)
                        {
                            // Drop superseded server copies with the same name before
                            // adopting the matching server row.
                            var dupes = serverKeys.Where(k =>
                                k.Id != existing.Id && k.Name == cleanName).ToList();
                            foreach (var dupe in dupes)
                            {
                                try { await DeleteKeyFromServerAsync(dupe.Id, ct); }
                                catch { /* re-resolved on next sync */ }
                            }
                            lock (_lock)
                            {
                                key.ServerSshKeyId = existing.Id;
                            }
                        }
                    }
                }

                // Mirror the server's error bodies into the sync error status
                // so sync failures aren't opaque.
                var surfaceError = (int status, string body)
                    => OnSyncError?.Invoke($"PushKey failed: {status}: " + body[..Math.Min(300, body.Length)]);

                // Update in place when a matching server copy was found; POST
                // only for brand-new keys so no second server row is created.
                if (key.ServerSshKeyId != null)
                {
                    var putReq = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Put, $"{SshApiBase}/keys/{key.ServerSshKeyId}");
                    putReq.Content = JsonContent.Create(payload);
                    var putResponse = await ShareHttp.SendAsync(putReq, ct);
                    if (putResponse.IsSuccessStatusCode) return DateTime.UtcNow;
                    // A 404 does not return here. It clears the link and falls through to the POST
                    // below, which creates a fresh server row.
                    if (putResponse.StatusCode != System.Net.HttpStatusCode.NotFound)
                    {
                        surfaceError((int)putResponse.StatusCode, await putResponse.Content.ReadAsStringAsync(ct));
                        return null;
                    }
                    // Server copy vanished (deleted on another device) — drop the stale
                    // link; the next sync re-resolves it by content or creates fresh.
                    lock (_lock) { key.ServerSshKeyId = null; }
                }

                var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Post, $"{SshApiBase}/keys");
                req.Content = JsonContent.Create(payload);
                var response = await ShareHttp.SendAsync(req, ct);
                if (!response.IsSuccessStatusCode)
                {
                    surfaceError((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct));
                    return null;
                }
                var json = await response.Content.ReadAsStringAsync(ct);
                var serverKey = JsonSerializer.Deserialize<SshKeyDto>(json, JsonDefaults.Options);
                // If the response body does not parse, the key keeps no server id and the next
                // sync looks it up by content again.
                if (serverKey != null) lock (_lock) { key.ServerSshKeyId = serverKey.Id; }
                return DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                OnSyncError?.Invoke($"PushKey error: {ex.Message}");
                return null;
            }
        }
        else
        {
            try
            {
                // Clean up legacy Windows path in Name - strip C:\ and \ chars
                var cleanName = key.Name;
                if (System.IO.Path.IsPathRooted(cleanName) && cleanName.Contains(@"\"))
                {
                    cleanName = cleanName.Split(new[]{'\\','/'}, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? cleanName;
                }

                // Decrypt passphrase if present
                string? decryptedPassphrase = null;
                if (!string.IsNullOrEmpty(key.EncryptedPassphrase))
                {
                    decryptedPassphrase = DecryptWithPassword(key.EncryptedPassphrase, syncPassword, out _);
                }

                var encryptedPrivate = key.EncryptedPrivateKey!;

                var payload = new
                {
                    name = cleanName,
                    public_key = key.PublicKey,
                    encrypted_private = encryptedPrivate,
                    has_passphrase = decryptedPassphrase != null,
                    encrypted_passphrase = decryptedPassphrase != null ? EncryptWithPassword(decryptedPassphrase, syncPassword) : null,
                    key_type = key.KeyType,
                    fingerprint = key.Fingerprint
                };

                var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Put, $"{SshApiBase}/keys/{key.ServerSshKeyId}");
                req.Content = JsonContent.Create(payload);

                var response = await ShareHttp.SendAsync(req, ct);
                if (response.IsSuccessStatusCode)
                {
                    return DateTime.UtcNow;
                }

                // The server copy was deleted (e.g. on another device) — clear the stale
                // link; the next sync re-resolves it by content or creates a fresh row.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // The link is cleared on 404, but this call still reports failure and returns
                    // null. The new row is created on a later sync.
                    lock (_lock) { key.ServerSshKeyId = null; }
                }

                var msg = $"PushKey failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return null;
            }
            catch (Exception ex)
            {
                OnSyncError?.Invoke($"PushKey error: {ex.Message}");
                return null;
            }
        }
    }

    private async Task<List<SshKeyDto>?> PullKeysFromServerAsync(CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        // Like the connection pull, signed out means an empty list and a request failure means
        // null.
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return [];

        try
        {
            var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/keys");
            using var response = await ShareHttp.SendAsync(req, ct);

            if (!response.IsSuccessStatusCode)
            {
                var msg = $"PullKeys failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync(ct);
            var keys = await JsonSerializer.DeserializeAsync<List<SshKeyDto>>(stream, JsonDefaults.Options, ct);
            return keys ?? [];
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"PullKeys error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Pulls a key from the server and returns its DECRYPTED PEM private key.
    ///
    /// Returns (privateKeyPem, passphrase, decryptFailed) where passphrase is non-null
    /// only if the key is protected. Returns (null, null, false) on any failure.
    /// </summary>
    private async Task<(string? PrivateKeyPem, string? Passphrase, bool DecryptFailed)> PullKeyPrivateAsync(
        int serverId, bool isClientEncrypted, bool isPasswordProtected, CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return (null, null, false);

        try
        {
            // Keys that are not client-encrypted can't be password protected — skip the pull.
            if (!isClientEncrypted)
            {
                // A key that is not client-encrypted but is marked password protected returns
                // nothing without contacting the server.
                if (isPasswordProtected)
                {
                    return (null, null, false);
                }
            }

            // Client-encrypted keys need the sync password BEFORE the request; other keys
            // get it later only if the response is an envelope.
            string? syncPassword = null;
            if (isClientEncrypted)
            {
                syncPassword = GetSyncPassword();
                // For client-encrypted keys, a missing sync password stops the call before any
                // request is made.
                if (syncPassword == null) return (null, null, false);
            }

            var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/keys/{serverId}/export");
            using var response = await ShareHttp.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                var msg = $"PullKeyPrivate failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return (null, null, false);
            }

            var body = await response.Content.ReadAsStringAsync(ct);

            // Keys that are not client-encrypted may be served as raw PEM — no decryption needed.
            var looksLikePem = body.TrimStart().StartsWith("-----BEGIN");
            // Raw PEM is accepted only for keys that are not client-encrypted. It is returned
            // trimmed and with no passphrase.
            if (looksLikePem)
            {
                if (isClientEncrypted)
                {
                    // Server bug: claimed client-encrypted but returned raw PEM — reject it
                    var pemDiag = $"PullKeyPrivate: server returned raw PEM for client-encrypted key {serverId} (server bug?)";
                    OnSyncError?.Invoke(pemDiag);
                    return (null, null, false);
                }
                return (body.Trim(), null, true);
            }

            // Otherwise expect a JSON envelope encrypted with the sync password
            var trimmed = body.TrimStart();
            // The body must start with '{' or '['. Only the first 80 characters go into the
            // diagnostic, with "..." appended when it is longer.
            if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
            {
                var head = trimmed.Length > 80 ? trimmed[..80] + "..." : trimmed;
                var diag = $"PullKeyPrivate: server key {serverId} returned unexpected format (not PEM, not JSON): {head}";
                OnSyncError?.Invoke(diag);
                return (null, null, false);
            }

            var env = JsonSerializer.Deserialize<KeyExportResponse>(body, JsonDefaults.Options);
            if (env?.EncryptedPrivateKey == null || string.IsNullOrEmpty(env.EncryptedPrivateKey.Trim()))
                return (null, null, false);

            // For keys that are not client-encrypted, the sync password is fetched only now, once
            // an encrypted envelope has actually arrived.
            syncPassword ??= GetSyncPassword();
            if (syncPassword == null) return (null, null, false);

            var privateKeyPem = DecryptWithPassword(env.EncryptedPrivateKey.Trim(), syncPassword, out var privDecryptFailed);
            // Decrypted text that does not start with a PEM header is rejected, since decrypting
            // with the wrong password yields data of that kind.
            if (string.IsNullOrEmpty(privateKeyPem) || !privateKeyPem.StartsWith("-----BEGIN"))
            {
                var diag = "PullKeyPrivate: decrypted data is not a valid PEM key (wrong sync password?)";
                OnSyncError?.Invoke(diag);
                return (null, null, false);
            }

            var passDecryptFailed = false;
            string? passphrase = null;
            var encPass = env.EncryptedPassphrase?.Trim();
            // An empty or whitespace-only passphrase field means the key has no passphrase, and
            // passphrase stays null.
            if (!string.IsNullOrEmpty(encPass))
            {
                passphrase = DecryptWithPassword(encPass, syncPassword, out passDecryptFailed);
            }

            // The flag is true if either the private key or the passphrase reported a decryption
            // failure.
            var decryptFailed = privDecryptFailed || passDecryptFailed;
            return (privateKeyPem, passphrase, decryptFailed);
        }
        catch (Exception ex)
        {
            var msg = $"PullKeyPrivate error: {ex.Message}";
            OnSyncError?.Invoke(msg);
            return (null, null, false);
        }
    }
}
