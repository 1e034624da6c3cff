/*
 * Pushes, pulls and deletes SSH connections and keys against a remote API through an authenticated
 * HTTP client, as one part of a partial service class. Each push copies the local record under
 * _lock and sends a POST when the record has no server id yet, or a PUT when it has one. Under the
 * lock again, it writes the returned server id back, and then flushes the JSON file outside the
 * lock. A "pushing" set and a "dirty" set keep each id to one push in flight: an overlapping
 * request is turned into a follow-up push. Key secrets come from _vault and are encrypted with the
 * sync password before upload, and pulls decrypt them locally. Failures are reported through
 * OnSyncError and yield null or false instead of exceptions.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    /// <summary>
    /// Returns the server's timestamp for the connection. It returns null when the push was
    /// skipped, failed, or the connection vanished meanwhile, and DateTime.MinValue when the server
    /// sent no usable timestamp. repushAttempt counts chained follow-up pushes started from the
    /// finally block.
    /// </summary>
    private async Task<DateTime?> PushConnectionToServerAsync(SshConnection conn, CancellationToken ct = default, int repushAttempt = 0)
    {
        // The field is read once into a local, so the whole call uses one auth instance even if
        // _cloudAuth is replaced during the awaits.
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return null;

        // True only when this call put the id into _pushingConnectionIds. The finally block
        // releases the guard and checks for a re-push only in that case, so an early return cannot
        // clear the guard of another push that is in flight.
        var addedGuard = false;
        try
        {
            int? serverKeyId = null;
            int? serverId;
            string name, host, username, authMethod, knownHostFp;
            int port;
            // All fields are copied into locals here because C# forbids await inside a lock, and
            // the HTTP work below must not read a record that other threads may mutate.
            lock (_lock)
            {
                // The live list is searched by Id instead of using conn directly, so the values
                // sent are current. Only conn.Id is used from the argument.
                var authoritative = _connections.FirstOrDefault(c => c.Id == conn.Id);
                if (authoritative == null) return null;
                // If a push for this id is already running, the id is marked dirty. That push's
                // finally block then sends the newer state once it finishes.
                if (!_pushingConnectionIds.Add(conn.Id))
                {
                    _dirtyConnectionIds.Add(conn.Id);
                    return null;
                }
                addedGuard = true;

                serverId = authoritative.ServerSshConnectionId;
                name = authoritative.Name;
                host = authoritative.Host;
                port = authoritative.Port;
                username = authoritative.Username;
                // An unknown enum value throws here. The catch block reports it and returns null,
                // and finally still releases the guard.
                authMethod = authoritative.AuthMethod switch
                {
                    SshAuthMethod.Key => "key",
                    SshAuthMethod.Password => "password",
                    _ => throw new ArgumentOutOfRangeException(nameof(authoritative.AuthMethod), authoritative.AuthMethod, "Unknown SSH auth method")
                };
                knownHostFp = authoritative.KnownHostFingerprint;
                // serverKeyId stays null if the connection has no key, if the key is no longer in
                // _keys, or if the key has not been pushed yet. In each of those cases the payload
                // carries sshKeyId as null.
                if (authoritative.SshKeyId != null)
                {
                    var serverKey = _keys.FirstOrDefault(k => k.Id == authoritative.SshKeyId);
                    serverKeyId = serverKey?.ServerSshKeyId;
                }
            }
            var payload = new { name, host, port, username, authMethod, sshKeyId = serverKeyId, knownHostFingerprint = knownHostFp };

            // For example, a null server id sends a POST to .../connections, and server id 42
            // sends a PUT to .../connections/42.
            var isCreate = serverId == null;
            var method = isCreate ? System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Put;
            var url = isCreate
                ? $"{SshApiBase}/connections"
                : $"{SshApiBase}/connections/{serverId}";
            var request = auth.CreateAuthenticatedRequest(method, url);
            request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonDefaults.Options), Encoding.UTF8, "application/json");
            using var response = await ShareHttp.SendAsync(request, ct);

            // On failure no local field is changed, so a connection that was never created keeps a
            // null server id and the next push tries to create it again.
            if (!response.IsSuccessStatusCode)
            {
                var msg = $"PushConnection {method.Method} failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            var dto = JsonSerializer.Deserialize<SshConnectionDto>(json, JsonDefaults.Options);

            string? newJson = null;
            var needDeleteOrphan = false;
            if (isCreate)
            {
                // Without a parsed body there is no server id to record, so the connection stays
                // unlinked.
                if (dto == null) return null;
                lock (_lock)
                {
                    // The connection is looked up again because it may have been removed while the
                    // POST was awaited.
                    var local = _connections.FirstOrDefault(c => c.Id == conn.Id);
                    if (local != null)
                    {
                        local.ServerSshConnectionId = dto.Id;
                        local.ServerSshKeyId = serverKeyId;
                        RekeyPasswordSecretToStable(local);
                        // The JSON is produced under the lock and written to disk after the lock
                        // is released.
                        SerializeConnections(out newJson);
                    }
                    else
                    {
                        // The connection was deleted locally during the POST, so the server row
                        // just created has no local counterpart.
                        needDeleteOrphan = true;
                    }
                }
            }
            else
            {
                lock (_lock)
                {
                    var local = _connections.FirstOrDefault(c => c.Id == conn.Id);
                    if (local != null)
                    {
                        var changed = false;
                        // On update the file is rewritten only if the key mapping changed or the
                        // secret rekey reports a change.
                        if (local.ServerSshKeyId != serverKeyId)
                        {
                            local.ServerSshKeyId = serverKeyId;
                            changed = true;
                        }
                        if (RekeyPasswordSecretToStable(local)) changed = true;
                        if (changed) SerializeConnections(out newJson);
                    }
                }
            }
            if (newJson != null) FlushJson(ConnectionsPath, newJson);
            if (needDeleteOrphan && dto != null)
            {
                // Fire-and-forget removal of the server row for a connection deleted meanwhile.
                _ = DeleteConnectionFromServerAsync(dto.Id, CancellationToken.None).ContinueWith(
                    t => { }, TaskContinuationOptions.OnlyOnFaulted);
                // Null is returned so the caller records no timestamp for a connection that no
                // longer exists.
                return null;
            }

            // Return the server-assigned timestamp.
            var serverStamp = dto != null
                ? (dto.UpdatedAt != default ? dto.UpdatedAt : dto.CreatedAt)
                : (DateTime?)null;
            // UpdatedAt is preferred. If it is default, CreatedAt is used; if both are default or
            // no body was parsed, MinValue is returned and a warning is traced.
            if (serverStamp is null || serverStamp == DateTime.MinValue)
                Trace.TraceWarning("[SshClient] PushConnection: server returned no timestamps for connection '" + conn.Id + "' — using MinValue");
            return serverStamp is null || serverStamp == DateTime.MinValue ? DateTime.MinValue : serverStamp.Value;
        }
        catch (Exception ex)
        {
            // This catches network errors, cancellation, JSON errors and the auth-method throw
            // alike.
            OnSyncError?.Invoke($"PushConnection error (attempt {repushAttempt + 1}): {ex.Message}");
            return null;
        }
        finally
        {
            if (addedGuard)
            {
                bool needRepush;
                CancellationToken repushCt = default;
                lock (_lock)
                {
                    _pushingConnectionIds.Remove(conn.Id);
                    // Remove returns true only if another caller marked this id dirty while this
                    // push ran.
                    needRepush = _dirtyConnectionIds.Remove(conn.Id);
                    // After dispose no follow-up starts. Otherwise the follow-up uses the
                    // service's dispose token instead of the caller's ct, so it is cancelled on
                    // dispose and not by the original caller.
                    if (_disposed) needRepush = false;
                    if (needRepush) repushCt = _disposeCts.Token;
                }
                // Attempts 0, 1 and 2 may chain one more push each, so at most three follow-ups
                // run. A dirty mark seen on attempt 3 has already been removed and is dropped.
                if (needRepush && repushAttempt < 3)
                {
                    _ = PushConnectionToServerAsync(conn, repushCt, repushAttempt + 1).ContinueWith(
                        t => Trace.TraceWarning("[SshClient] Re-push connection " + conn.Id + " failed: " + t.Exception?.InnerException?.Message),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }
    }

    /// <summary>
    /// Returns an empty list when not signed in and null on any failure, so callers can tell "no
    /// connections" from "unknown". Only entries with IsOwner set are kept.
    /// </summary>
    private async Task<List<SshConnectionDto>?> PullConnectionsFromServerAsync(CancellationToken ct = default)
    {
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return new List<SshConnectionDto>();

        try
        {
            var request = auth.CreateAuthenticatedRequest(System.Net.Http.HttpMethod.Get, $"{SshApiBase}/connections");
            using var response = await ShareHttp.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                var msg = $"PullConnections failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            // A JSON body of null deserializes to null and becomes an empty list.
            return (await JsonSerializer.DeserializeAsync<List<SshConnectionDto>>(stream, JsonDefaults.Options, ct)
                        ?? new List<SshConnectionDto>())
                .Where(c => c.IsOwner).ToList();
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"PullConnections error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns true only on a success status. It returns false when not signed in, on an error
    /// status, or on an exception.
    /// </summary>
    private async Task<bool> DeleteConnectionFromServerAsync(int serverId, CancellationToken ct = default)
    {
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return false;

        try
        {
            var request = auth.CreateAuthenticatedRequest(System.Net.Http.HttpMethod.Delete, $"{SshApiBase}/connections/{serverId}");
            using var response = await ShareHttp.SendAsync(request, ct);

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

    // ── Server sync: Keys ──────────────────────────────────

    private async Task<DateTime?> PushKeyToServerAsync(SshKey key, CancellationToken ct = default, int repushAttempt = 0)
    {
        // Returns the server timestamp, DateTime.MinValue when none is usable, or null when
        // skipped or failed. The create path uploads the encrypted private key, while the update
        // path sends only the name, public key and passphrase fields.
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return null;

        var addedGuard = false;
        try
        {
            // The sync password check runs before the guard is taken, so a missing password
            // neither marks the id dirty nor triggers a re-push.
            var syncPw = EnsureSyncPassword();
            if (syncPw == null)
            {
                var msg = "PushKey: sync password unavailable";
                OnSyncError?.Invoke(msg);
                return null;
            }

            int? serverId;
            string name, publicKey;
            string? privKeyName, passSecretName;
            bool hasPass;
            lock (_lock)
            {
                var authoritative = _keys.FirstOrDefault(k => k.Id == key.Id);
                if (authoritative == null) return null;
                // This is the same single-flight guard as for connections: an overlapping push
                // only marks the id dirty.
                if (!_pushingKeyIds.Add(key.Id))
                {
                    _dirtyKeyIds.Add(key.Id);
                    return null;
                }
                addedGuard = true;

                serverId = authoritative.ServerSshKeyId;
                name = authoritative.Name;
                publicKey = authoritative.PublicKey;
                privKeyName = authoritative.PrivateKeySecretName;
                passSecretName = authoritative.PassphraseSecretName;
                hasPass = authoritative.HasPassphrase;
            }

            // No server id means the key is created. The private key must be readable from the
            // vault, while the passphrase is optional.
            if (serverId == null)
            {
                var privEntry = privKeyName != null ? _vault.GetByName(privKeyName) : null;
                var privPlain = privEntry != null ? _vault.GetDecryptedValue(privEntry.Id) : null;
                // A missing or empty private key returns null without calling OnSyncError, so this
                // case is silent.
                if (string.IsNullOrEmpty(privPlain)) return null;
                var passEntry = passSecretName != null ? _vault.GetByName(passSecretName) : null;
                var passPlain = passEntry != null ? _vault.GetDecryptedValue(passEntry.Id) : null;
                // Both secrets are encrypted with the sync password before they enter the payload,
                // so no plaintext secret is serialized.
                var privEnc = EncryptWithPassword(privPlain, syncPw);
                var encPass = passPlain != null ? EncryptWithPassword(passPlain, syncPw) : null;

                var payload = new
                {
                    name,
                    encryptedPrivateKey = privEnc,
                    publicKey,
                    encryptedPassphrase = encPass
                };
                var request = auth.CreateAuthenticatedRequest(System.Net.Http.HttpMethod.Post, $"{SshApiBase}/keys");
                request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonDefaults.Options), Encoding.UTF8, "application/json");
                using var postResp = await ShareHttp.SendAsync(request, ct);

                if (!postResp.IsSuccessStatusCode)
                {
                    var msg = $"PushKey POST failed: {(int)postResp.StatusCode}";
                    OnSyncError?.Invoke(msg);
                    return null;
                }

                var json = await postResp.Content.ReadAsStringAsync(ct);
                var dto = JsonSerializer.Deserialize<SshKeyDto>(json, JsonDefaults.Options);
                // With no body there is no server id to store, and the key stays unlinked.
                if (dto == null) return null;

                string? postJson = null;
                var postNeedDeleteOrphan = false;
                // The key is looked up again after the await because it may have been deleted
                // during the POST.
                lock (_lock)
                {
                    var local = _keys.FirstOrDefault(k => k.Id == key.Id);
                    if (local != null)
                    {
                        local.ServerSshKeyId = dto.Id;
                        SerializeKeys(out postJson);
                    }
                    else
                    {
                        postNeedDeleteOrphan = true;
                    }
                }
                if (postJson != null) FlushJson(KeysPath, postJson);
                // The key was deleted locally during the POST, so the new server row is removed in
                // the background and its failures are ignored.
                if (postNeedDeleteOrphan)
                {
                    _ = DeleteKeyFromServerAsync(dto.Id, CancellationToken.None).ContinueWith(
                        t => { }, TaskContinuationOptions.OnlyOnFaulted);
                    return null;
                }
                // The POST path has a non-null dto here, so only default timestamps fall back:
                // UpdatedAt, then CreatedAt, then MinValue.
                var postStamp = dto.UpdatedAt != default ? dto.UpdatedAt : dto.CreatedAt;
                if (postStamp == default) Trace.TraceWarning("[SshClient] PushKey POST: server returned no timestamps for key '" + key.Id + "' — using MinValue");
                return postStamp == default ? DateTime.MinValue : postStamp;
            }
            else
            {
                // Send the encrypted passphrase, or ask the server to clear it when none can be read.
                string? encPass = null;
                // There are three cases. If the secret name is set and readable, the passphrase is
                // sent encrypted. If the secret name is set but unreadable, or there is no secret
                // name while HasPassphrase is true, clearPassphrase is true. With neither, encPass
                // is null and clearPassphrase is false.
                var clearPass = false;
                if (passSecretName != null)
                {
                    var passEntry = _vault.GetByName(passSecretName);
                    var pass = passEntry != null ? _vault.GetDecryptedValue(passEntry.Id) : null;
                    if (pass != null) encPass = EncryptWithPassword(pass, syncPw);
                    else clearPass = true;
                }
                else if (hasPass)
                {
                    clearPass = true;
                }

                var payload = new
                {
                    name,
                    publicKey,
                    encryptedPassphrase = encPass,
                    clearPassphrase = clearPass
                };
                // The update PUT never includes the private key.
                var request = auth.CreateAuthenticatedRequest(System.Net.Http.HttpMethod.Put, $"{SshApiBase}/keys/{serverId}");
                request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonDefaults.Options), Encoding.UTF8, "application/json");
                using var putResp = await ShareHttp.SendAsync(request, ct);

                if (!putResp.IsSuccessStatusCode)
                {
                    var msg = $"PushKey PUT failed: {(int)putResp.StatusCode}";
                    OnSyncError?.Invoke(msg);
                    return null;
                }

                var json = await putResp.Content.ReadAsStringAsync(ct);
                var serverKeyDto = JsonSerializer.Deserialize<SshKeyDto>(json, JsonDefaults.Options);
                // If the body is null or both timestamps are default, MinValue is returned.
                var putStamp = serverKeyDto != null ? (serverKeyDto.UpdatedAt != default ? serverKeyDto.UpdatedAt : serverKeyDto.CreatedAt) : (DateTime?)null;
                if (putStamp == null || putStamp == DateTime.MinValue)
                    Trace.TraceWarning("[SshClient] PushKey PUT: server returned no timestamp for key '" + key.Id + "' — using MinValue");
                return putStamp is null || putStamp == DateTime.MinValue ? DateTime.MinValue : putStamp.Value;
            }
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"PushKey error: {ex.Message}");
            return null;
        }
        finally
        {
            if (addedGuard)
            {
                bool needRepush;
                CancellationToken repushCt = default;
                lock (_lock)
                {
                    // This releases the guard and consumes a dirty mark, exactly as the connection
                    // push does, including the dispose check and the limit of three follow-ups.
                    _pushingKeyIds.Remove(key.Id);
                    needRepush = _dirtyKeyIds.Remove(key.Id);
                    if (_disposed) needRepush = false;
                    if (needRepush) repushCt = _disposeCts.Token;
                }
                if (needRepush && repushAttempt < 3)
                {
                    _ = PushKeyToServerAsync(key, repushCt, repushAttempt + 1).ContinueWith(
                        t => Trace.TraceWarning("[SshClient] Re-push key " + key.Id + " failed: " + t.Exception?.InnerException?.Message),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }
    }

    /// <summary>
    /// Returns an empty list when not signed in and null on failure. Unlike the connection pull, no
    /// IsOwner filter is applied.
    /// </summary>
    private async Task<List<SshKeyDto>?> PullKeysFromServerAsync(CancellationToken ct = default)
    {
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return new List<SshKeyDto>();

        try
        {
            var request = auth.CreateAuthenticatedRequest(System.Net.Http.HttpMethod.Get, $"{SshApiBase}/keys");
            using var response = await ShareHttp.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                var msg = $"PullKeys failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            return await JsonSerializer.DeserializeAsync<List<SshKeyDto>>(stream, JsonDefaults.Options, ct)
                   ?? new List<SshKeyDto>();
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"PullKeys error: {ex.Message}");
            return null;
        }
    }

    // Pulls and decrypts the private key + optional passphrase for a server key.
    //   - raw PEM body for a key that is not client-encrypted → returned as plaintext;
    //   - JSON body → encryptedPrivateKey/encryptedPassphrase decrypted locally with the sync password.
    // Returns (privateKey, passphrase, autoMigrated). `autoMigrated` is true when the key
    // came back as plaintext or was decrypted with a mismatched key, so the caller should
    // re-encrypt it with the current sync password.
    private async Task<(string? PrivateKey, string? Passphrase, bool AutoMigrated)> PullKeyPrivateAsync(
        int serverId, bool isClientEncrypted, bool isPasswordProtected, CancellationToken ct = default)
    {
        // Every failure returns (null, null, false), so callers must check PrivateKey before using
        // the other fields.
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return (null, null, false);

        try
        {
            // A password-protected key without client encryption is not exported.
            if (!isClientEncrypted && isPasswordProtected)
                return (null, null, false);

            // The sync password is needed up front only for client-encrypted keys.
            string? syncPassword = null;
            if (isClientEncrypted)
            {
                syncPassword = GetSyncPassword();
                if (syncPassword == null) return (null, null, false);
            }

            var request = auth.CreateAuthenticatedRequest(System.Net.Http.HttpMethod.Get, $"{SshApiBase}/keys/{serverId}/export");
            using var response = await ShareHttp.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                var msg = $"PullKeyPrivate failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return (null, null, false);
            }

            var raw = await response.Content.ReadAsStringAsync(ct);
            // The leading-whitespace-tolerant PEM check decides between the raw-text paths and the
            // JSON path below.
            var looksPem = raw.TrimStart().StartsWith("-----BEGIN");

            // Case A: raw PEM for a key that is not client-encrypted.
            if (looksPem && !isClientEncrypted)
                return (raw.Trim(), null, true);

            // Case B: PEM but server says client-encrypted — data corruption / bug.
            if (looksPem && isClientEncrypted)
            {
                var msg = $"PullKeyPrivate: server returned raw PEM for client-encrypted key {serverId} (server bug?)";
                OnSyncError?.Invoke(msg);
                return (null, null, false);
            }

            // After looksPem checks, raw is either a JSON envelope or completely unexpected (HTML, error page, empty).
            // Validate before calling Deserialize to avoid an opaque JsonException.
            var trimmedRaw = raw.TrimStart();
            // For example, a body starting with "<html>" fails the first-character check, and at
            // most 80 characters of it appear in the error message.
            if (trimmedRaw.Length == 0 || (trimmedRaw[0] != '{' && trimmedRaw[0] != '['))
            {
                var snippet = trimmedRaw.Length > 80 ? trimmedRaw[..80] + "..." : trimmedRaw;
                var msg = $"PullKeyPrivate: server key {serverId} returned unexpected format (not PEM, not JSON): {snippet}";
                OnSyncError?.Invoke(msg);
                return (null, null, false);
            }

            // JSON envelope: decrypt the encrypted fields locally.
            var payload = JsonSerializer.Deserialize<KeyExportResponse>(raw, JsonDefaults.Options);

            // A client-encrypted key without an encrypted field returns null without calling
            // OnSyncError.
            if (isClientEncrypted && string.IsNullOrEmpty(payload?.EncryptedPrivateKey))
                return (null, null, false);

            // A JSON envelope is decrypted even for a key that is not client-encrypted. In that
            // case the sync password is fetched lazily just below.
            var encBlob = payload?.EncryptedPrivateKey?.Trim();
            if (string.IsNullOrEmpty(encBlob)) return (null, null, false);

            // Fetch the sync password now if it was not needed earlier.
            if (syncPassword == null)
            {
                syncPassword = GetSyncPassword();
                if (syncPassword == null) return (null, null, false);
            }

            // The out flag reports whether decryption used a mismatched key. It feeds autoMigrated
            // together with the passphrase flag.
            var privateKey = DecryptWithPassword(encBlob, syncPassword, out var clientKeyMismatch);
            // Only the private key is validated, by its PEM header prefix. The decrypted
            // passphrase is not checked this way.
            if (string.IsNullOrEmpty(privateKey) || !privateKey.StartsWith("-----BEGIN"))
            {
                // Wrong sync password or corrupt ciphertext. Keep local state, fail loudly.
                var msg = "PullKeyPrivate: decrypted data is not a valid PEM key (wrong sync password?)";
                OnSyncError?.Invoke(msg);
                return (null, null, false);
            }

            string? passphrase = null;
            var passphraseMismatch = false;
            var encPass = payload?.EncryptedPassphrase?.Trim();
            if (!string.IsNullOrEmpty(encPass))
            {
                passphrase = DecryptWithPassword(encPass, syncPassword, out passphraseMismatch);
            }

            // If either individual field decrypted with the wrong key, the caller
            // should re-encrypt both with the current sync password (AutoMigrated).
            var autoMigrated = clientKeyMismatch || passphraseMismatch;
            return (privateKey, passphrase, autoMigrated);
        }
        catch (Exception ex)
        {
            var msg = $"PullKeyPrivate error: {ex.Message}";
            OnSyncError?.Invoke(msg);
            return (null, null, false);
        }
    }

    /// <summary>
    /// Encrypts both secrets with the given sync password and sends them in a PATCH. A failed
    /// status or an exception adds the server id to _reEncryptFailedServerKeyIds instead of calling
    /// OnSyncError, while cancellation records nothing.
    /// </summary>
    private async Task ReEncryptKeyOnServerAsync(int serverId, string privateKey, string? passphrase, string syncPassword, CancellationToken ct = default)
    {
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return;
        try
        {
            var reencryptPayload = new
            {
                encryptedPrivateKey = EncryptWithPassword(privateKey, syncPassword),
                encryptedPassphrase = passphrase != null ? EncryptWithPassword(passphrase, syncPassword) : null
            };
            // When no request can be created, the method returns without recording a failure.
            if (!auth.TryCreateAuthenticatedRequest(System.Net.Http.HttpMethod.Patch, $"{SshApiBase}/keys/{serverId}/reencrypt", out var request))
                return;
            request.Content = new StringContent(JsonSerializer.Serialize(reencryptPayload, JsonDefaults.Options), Encoding.UTF8, "application/json");
            using var response = await ShareHttp.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                _reEncryptFailedServerKeyIds.TryAdd(serverId, 0);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            _reEncryptFailedServerKeyIds.TryAdd(serverId, 0);
        }
    }

    /// <summary>
    /// Returns true only on a success status, and false when not signed in, on an error status, or
    /// on an exception. It is also used for the fire-and-forget removal of orphaned keys after a
    /// POST.
    /// </summary>
    private async Task<bool> DeleteKeyFromServerAsync(int serverId, CancellationToken ct = default)
    {
        var auth = _cloudAuth;
        if (auth == null || !auth.IsAuthenticated) return false;

        try
        {
            var request = auth.CreateAuthenticatedRequest(System.Net.Http.HttpMethod.Delete, $"{SshApiBase}/keys/{serverId}");
            using var response = await ShareHttp.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                var msg = $"DeleteKey failed: {(int)response.StatusCode}";
                OnSyncError?.Invoke(msg);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            OnSyncError?.Invoke($"DeleteKey error: {ex.Message}");
            return false;
        }
    }
}
