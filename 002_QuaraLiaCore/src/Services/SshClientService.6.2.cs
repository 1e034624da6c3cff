/*
 * Pushes a locally stored SSH connection or SSH key to the cloud sync server, records any
 * server-assigned id on the in-memory row, and writes the changed collection to disk. Both methods
 * follow the same shape. They return early when not authenticated, claim the item's id in an
 * in-flight set under _lock, copy fields from the authoritative row, then send POST when the row
 * has no server id and PUT otherwise. After the response they stamp the result back under the
 * lock. If an edit arrived during the request, the finally block releases the claim and starts a
 * follow-up push. Keys send their secrets encrypted with the sync password, and connections
 * reference their key by its server id.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    /// <summary>
    /// Returns null when unauthenticated, when the row is gone, when another push already owns this
    /// id, on HTTP failure, on exception, or when a POST result was orphaned; callers cannot tell
    /// these cases apart from the return value. repushAttempt counts follow-up pushes started from
    /// the finally block and feeds only the error message and the cap.
    /// </summary>
    private async System.Threading.Tasks.Task<DateTime?> PushConnectionToServerAsync(
        SshConnection conn,
        System.Threading.CancellationToken ct = default,
        int repushAttempt = 0)
    {
        // Copied into a local so the null and IsAuthenticated checks and the request below all use
        // the same instance.
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated)
            return null;

        // Without serialization, concurrent POSTs for the same local conn.Id create duplicate
        // server rows. Dedup via a per-connection in-flight set + dirty flag so an edit that lands
        // mid-flight re-pushes with current data after the first push completes.
        bool acquired = false;
        try
        {
            // Declared outside the lock so the values copied under it can be used for the network
            // call after the lock is released; no await happens while _lock is held.
            int? serverConnectionId;
            int? serverKeyId = null;
            string name, host, username;
            int port;
            string authMethod;
            string? knownHostFingerprint;
            lock (_lock)
            {
                var authoritative = _connections.FirstOrDefault(c => c.Id == conn.Id);
                if (authoritative == null) return null;  // row deleted; caller's callback is stale

                if (!_pushingConnectionIds.Add(conn.Id))
                {
                    _dirtyConnectionIds.Add(conn.Id);
                    return null;  // another push is in flight; dirty flag triggers re-push on finish
                }
                // Set only after Add succeeds, so the finally block releases the claim only for
                // the call that took it; the early returns above leave another caller's claim
                // untouched.
                acquired = true;

                // Read from the in-memory row, not from the caller's snapshot.
                serverConnectionId = authoritative.ServerSshConnectionId;
                name = authoritative.Name;
                host = authoritative.Host;
                port = authoritative.Port;
                username = authoritative.Username;
                // Any other enum value throws while still inside the lock, and the catch below
                // turns it into an OnSyncError message and a null result; acquired is already
                // true, so the claim is still released.
                authMethod = authoritative.AuthMethod switch
                {
                    SshAuthMethod.Key => "key",
                    SshAuthMethod.Password => "password",
                    _ => throw new ArgumentOutOfRangeException(nameof(authoritative.AuthMethod), authoritative.AuthMethod,
                        "Unknown SSH auth method"),
                };
                knownHostFingerprint = authoritative.KnownHostFingerprint;

                // Translate local SshKeyId (UUID) → server SshKeyId (int) for cross-device sync.
                if (authoritative.SshKeyId != null)
                {
                    // If the key row is missing or has never been pushed, serverKeyId stays null
                    // and the connection is sent with no key reference. For example, a key whose
                    // ServerSshKeyId is 7 yields sshKeyServerId 7.
                    var key = _keys.FirstOrDefault(k => k.Id == authoritative.SshKeyId);
                    serverKeyId = key?.ServerSshKeyId;
                }
            }

            var payload = new
            {
                name,
                host,
                port,
                username,
                authMethod,
                sshKeyServerId = serverKeyId,
                knownHostFingerprint,
            };

            // A row with no server id is created by POST to /connections; a row whose server id is
            // 42 is updated by PUT to /connections/42.
            var isNewRow = !serverConnectionId.HasValue;
            var method = isNewRow ? HttpMethod.Post : HttpMethod.Put;

            var url = isNewRow
                ? $"{SshApiBase}/connections"
                : $"{SshApiBase}/connections/{serverConnectionId}";

            var request = cloudAuth.CreateAuthenticatedRequest(method, url);
            request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonDefaults.Options), Encoding.UTF8, "application/json");

            // The await runs outside _lock, so the row may be edited or deleted meanwhile; every
            // step after the response re-reads it by conn.Id.
            var response = await ShareHttp.SendAsync(request, ct);

            using (response)
            {
                // A failed status reports the method and numeric code, for example "PushConnection
                // PUT failed: 404", and returns null without touching the local row.
                if (!response.IsSuccessStatusCode)
                {
                    var errTxt = $"PushConnection {method.Method} failed: {(int)response.StatusCode}";
                    OnSyncError?.Invoke(errTxt);
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync(ct);
                var serverConn = JsonSerializer.Deserialize<SshConnectionDto>(json, JsonDefaults.Options);

                string? connectionsJson = null;
                bool orphaned = false;

                if (isNewRow)
                {
                    // ── POST path ── the server minted a new id; store it on the local row.
                    if (serverConn == null) return null;
                    // Looked up again because the row may have been removed while the request was
                    // running; a missing row marks the server row as orphaned.
                    lock (_lock)
                    {
                        var localConn2 = _connections.FirstOrDefault(c => c.Id == conn.Id);
                        if (localConn2 != null)
                        {
                            localConn2.ServerSshConnectionId = serverConn.Id;
                            localConn2.ServerSshKeyId = serverKeyId; // stamp what we actually pushed
                            // The JSON is built under the lock but written to disk after the lock
                            // is released, which keeps file I/O out of the critical section.
                            SerializeConnections(out connectionsJson);
                        }
                        else
                        {
                            orphaned = true;
                        }
                    }
                }
                else
                {
                    // ── PUT path ── only the pushed key id is stamped; skip the write if it already matches.
                    lock (_lock)
                    {
                        var localConn2 = _connections.FirstOrDefault(c => c.Id == conn.Id);
                        // The PUT response does not change local fields; only ServerSshKeyId is
                        // compared, so a PUT that sends the same key id as before causes no disk
                        // write.
                        if (localConn2 != null && localConn2.ServerSshKeyId != serverKeyId)
                        {
                            localConn2.ServerSshKeyId = serverKeyId;
                            SerializeConnections(out connectionsJson);
                        }
                    }
                }

                if (connectionsJson != null)
                    FlushJson(ConnectionsPath, connectionsJson);

                if (orphaned && serverConn != null)
                {
                    // The local row was deleted while the POST was in flight; drop the server row it created.
                    _ = DeleteConnectionFromServerAsync(serverConn.Id, CancellationToken.None).ContinueWith(
                        t => { },
                        TaskContinuationOptions.OnlyOnFaulted);
                    return null;
                }

                // Prefers UpdatedAt and falls back to CreatedAt. When neither is present it logs a
                // warning and returns DateTime.MinValue, so a successful PUT whose body
                // deserializes to null still yields a non-null value.
                var returned = serverConn?.UpdatedAt
                    ?? (serverConn != null ? serverConn.CreatedAt : (DateTime?)null);
                if (returned == null)
                    System.Diagnostics.Trace.TraceWarning($"[SshClient] PushConnection: server returned no timestamps for connection '{conn.Id}' — using MinValue");
                return returned ?? DateTime.MinValue;
            }
        }
        catch (Exception ex)
        {
            // Covers cancellation through ct and the unknown auth method; the attempt shown is
            // 1-based, so the first call reports attempt 1.
            OnSyncError?.Invoke($"PushConnection error (attempt {repushAttempt + 1}): {ex.Message}");
            return null;
        }
        finally
        {
            if (acquired)
            {
                bool shouldRepush;
                CancellationToken repushCt = default;
                lock (_lock)
                {
                    // Clearing both sets under one lock means a concurrent edit either marks the
                    // id dirty before this point and triggers a re-push, or arrives afterwards and
                    // claims the id itself.
                    _pushingConnectionIds.Remove(conn.Id);
                    shouldRepush = _dirtyConnectionIds.Remove(conn.Id);
                    // After dispose no re-push is started; otherwise the follow-up uses the
                    // dispose token, so shutting down cancels it.
                    if (_disposed) shouldRepush = false;
                    if (shouldRepush) repushCt = _disposeCts.Token;
                }
                // Attempts 0, 1 and 2 may start another push, so at most three follow-ups chain
                // from one original call, and a dirty flag consumed at attempt 3 is dropped. The
                // follow-up re-reads the row by conn.Id and sends current data; it is not awaited,
                // and its faults are swallowed.
                if (shouldRepush && repushAttempt < 3)
                {
                    // Re-push an edit that arrived mid-flight; attempt-capped to avoid endless loops.
                    PushConnectionToServerAsync(conn, repushCt, repushAttempt + 1).ContinueWith(
                        t => t.Exception?.Handle(_ => true),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same in-flight and dirty protocol as connections, with separate id sets. A sync
    /// password is required before anything else. The private key is sent only on creation; later
    /// pushes send the name, public key and passphrase.
    /// </summary>
    private async System.Threading.Tasks.Task<DateTime?> PushKeyToServerAsync(
        SshKey key,
        System.Threading.CancellationToken ct = default,
        int repushAttempt = 0)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated)
            return null;

        bool acquired = false;
        try
        {
            // Fetched before the id is claimed, so a missing password returns without touching the
            // in-flight sets.
            var password = EnsureSyncPassword();
            if (password == null)
            {
                var errTxt = "PushKey: sync password unavailable";
                OnSyncError?.Invoke(errTxt);
                return null;
            }

            int? serverKeyId;
            string name, publicKey;
            string? privateKeySecretName, passphraseSecretName;
            bool hasPassphrase;
            lock (_lock)
            {
                var authoritative = _keys.FirstOrDefault(k => k.Id == key.Id);
                if (authoritative == null) return null;  // row deleted

                if (!_pushingKeyIds.Add(key.Id))
                {
                    _dirtyKeyIds.Add(key.Id);
                    return null;  // another push is in flight; dirty flag triggers re-push on finish
                }
                acquired = true;

                serverKeyId = authoritative.ServerSshKeyId;
                name = authoritative.Name;
                publicKey = authoritative.PublicKey;
                privateKeySecretName = authoritative.PrivateKeySecretName;
                passphraseSecretName = authoritative.PassphraseSecretName;
                hasPassphrase = authoritative.HasPassphrase;
            }

            if (!serverKeyId.HasValue)
            {
                // ── POST path ── upload the encrypted private key.
                string? privateKey = null;
                // Reads the private key from the vault by secret name. If the name, the entry or
                // the decrypted value is missing or empty, the key is not created on the server
                // and null is returned with no error event.
                if (privateKeySecretName != null)
                {
                    var entry = _vault.GetByName(privateKeySecretName);
                    if (entry != null)
                        privateKey = _vault.GetDecryptedValue(entry.Id);
                }
                if (string.IsNullOrEmpty(privateKey))
                    return null;

                // A missing passphrase is sent as null rather than failing the push.
                string? passphrase = null;
                if (passphraseSecretName != null)
                {
                    var entry = _vault.GetByName(passphraseSecretName);
                    if (entry != null)
                        passphrase = _vault.GetDecryptedValue(entry.Id);
                }

                // Both secrets are encrypted with the sync password before they go into the
                // payload; the name and public key are sent as plain JSON fields.
                var encryptedPrivateKey = EncryptWithPassword(privateKey, password);
                var encryptedPassphrase = passphrase != null ? EncryptWithPassword(passphrase, password) : null;
                var payload = new
                {
                    name,
                    encryptedPrivateKey,
                    publicKey,
                    encryptedPassphrase,
                };

                var request = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Post, $"{SshApiBase}/keys");
                request.Content = new StringContent(JsonSerializer.Serialize(payload, JsonDefaults.Options), Encoding.UTF8, "application/json");

                var response = await ShareHttp.SendAsync(request, ct);
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var errTxt = $"PushKey POST failed: {(int)response.StatusCode}";
                        OnSyncError?.Invoke(errTxt);
                        return null;
                    }

                    var json = await response.Content.ReadAsStringAsync(ct);
                    var serverKey = JsonSerializer.Deserialize<SshKeyDto>(json, JsonDefaults.Options);
                    if (serverKey == null) return null;

                    string? keysJson = null;
                    bool orphaned = false;
                    // As with connections, the key is looked up again after the await. If it was
                    // deleted while the POST ran, the new server row is removed in the background
                    // and null is returned.
                    lock (_lock)
                    {
                        var localKey = _keys.FirstOrDefault(k => k.Id == key.Id);
                        if (localKey != null)
                        {
                            localKey.ServerSshKeyId = serverKey.Id;
                            SerializeKeys(out keysJson);
                        }
                        else
                        {
                            orphaned = true;
                        }
                    }

                    if (keysJson != null)
                        FlushJson(KeysPath, keysJson);

                    if (orphaned)
                    {
                        // The local key was deleted while the POST was in flight; drop the server row it created.
                        _ = DeleteKeyFromServerAsync(serverKey.Id, CancellationToken.None).ContinueWith(
                            t => { },
                            TaskContinuationOptions.OnlyOnFaulted);
                        return null;
                    }

                    // SshKeyDto timestamps are compared with default. A default UpdatedAt falls
                    // back to CreatedAt, and if both are default the method logs a warning and
                    // returns DateTime.MinValue.
                    var stamp = serverKey.UpdatedAt != default ? serverKey.UpdatedAt : serverKey.CreatedAt;
                    if (stamp == default)
                        System.Diagnostics.Trace.TraceWarning($"[SshClient] PushKey POST: server returned no timestamps for key '{key.Id}' — using MinValue");
                    return stamp != default ? stamp : DateTime.MinValue;
                }
            }

            // ── PUT path ── the private key is already on the server; update metadata and passphrase.
            string? encryptedPassphraseUpdate = null;
            // Set to true when the key names a passphrase secret, or is flagged as having a
            // passphrase, but the vault cannot supply it. It stays false both when the passphrase
            // was encrypted and when the key has none.
            bool passphraseUnavailable = false;
            if (passphraseSecretName != null)
            {
                var entry = _vault.GetByName(passphraseSecretName);
                if (entry != null)
                {
                    var passphrase = _vault.GetDecryptedValue(entry.Id);
                    if (passphrase != null)
                        encryptedPassphraseUpdate = EncryptWithPassword(passphrase, password);
                    else
                        passphraseUnavailable = true;
                }
                else
                {
                    passphraseUnavailable = true;
                }
            }
            else if (hasPassphrase)
            {
                passphraseUnavailable = true;
            }

            // A null encryptedPassphrase with passphraseUnavailable false means the key has no
            // passphrase; with the flag true it means a passphrase exists but could not be read.
            var updatePayload = new
            {
                name,
                publicKey,
                encryptedPassphrase = encryptedPassphraseUpdate,
                passphraseUnavailable,
            };

            var updateRequest = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Put, $"{SshApiBase}/keys/{serverKeyId}");
            updateRequest.Content = new StringContent(JsonSerializer.Serialize(updatePayload, JsonDefaults.Options), Encoding.UTF8, "application/json");

            var updateResponse = await ShareHttp.SendAsync(updateRequest, ct);
            using (updateResponse)
            {
                if (!updateResponse.IsSuccessStatusCode)
                {
                    var errTxt = $"PushKey PUT failed: {(int)updateResponse.StatusCode}";
                    OnSyncError?.Invoke(errTxt);
                    return null;
                }

                var json = await updateResponse.Content.ReadAsStringAsync(ct);
                var serverKey = JsonSerializer.Deserialize<SshKeyDto>(json, JsonDefaults.Options);

                // Unlike the POST path, only UpdatedAt is consulted here.
                var returned = serverKey?.UpdatedAt;
                if (!returned.HasValue)
                    System.Diagnostics.Trace.TraceWarning($"[SshClient] PushKey PUT: server returned no timestamp for key '{key.Id}' — using MinValue");
                return returned ?? DateTime.MinValue;
            }
        }
        catch (Exception ex)
        {
            // Unlike the connection path, this message does not include the attempt number.
            OnSyncError?.Invoke("PushKey error: " + ex.Message);
            return null;
        }
        finally
        {
            if (acquired)
            {
                bool shouldRepush;
                CancellationToken repushCt = default;
                lock (_lock)
                {
                    _pushingKeyIds.Remove(key.Id);
                    shouldRepush = _dirtyKeyIds.Remove(key.Id);
                    if (_disposed) shouldRepush = false;
                    if (shouldRepush) repushCt = _disposeCts.Token;
                }
                // Has the same cap of three follow-ups. The follow-up re-reads the key by key.Id,
                // and once the first push has stored ServerSshKeyId it takes the PUT path, so the
                // key is not created a second time.
                if (shouldRepush && repushAttempt < 3)
                {
                    PushKeyToServerAsync(key, repushCt, repushAttempt + 1).ContinueWith(
                        t => t.Exception?.Handle(_ => true),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }
    }
}
