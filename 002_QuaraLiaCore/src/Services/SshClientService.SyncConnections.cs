/*
 * Reconciles the local SSH connection list with the server's list, using per-connection sync
 * entries that record the linked server id, when the pair was last synced and the last server
 * update time seen. It pulls the server list first and throws if that fails, then takes a snapshot
 * of the local connections that are not received shares. With that snapshot it runs five phases in
 * order: push unlinked local connections, create local copies of untracked server connections,
 * reconcile linked pairs by timestamp, delete from the server those tracked connections removed
 * locally, and remove local connections the server no longer has. Reads and writes of _connections
 * and _keys happen under _lock, and the JSON serialized under that lock is written by FlushJson
 * after the lock is released.
 */
using System.Net.Http;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    private async Task SyncConnectionsAsync(SshSyncState syncState, CancellationToken ct)
    {
        // A null result means the pull failed, which is different from an empty list; throwing
        // here stops the run before any local or server state is changed.
        var serverConnections = await PullConnectionsFromServerAsync(ct);
        if (serverConnections == null)
        {
            CoreDiagnostics.Log("SSH_SYNC", "ABORT connection sync: pull from server failed");
            throw new HttpRequestException("Failed to pull SSH connections from server");
        }

        CoreDiagnostics.Log("SSH_SYNC", $"Connections from server: {serverConnections.Count}");

        // Once the pull has succeeded, cancellation returns quietly here; the later phases throw
        // OperationCanceledException between items instead.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        List<SshConnection> locals;
        lock (_lock)
        {
            // Received shares are left out, so no phase below pushes them, reconciles them or
            // removes them. The later phases iterate this snapshot while the lock is released.
            locals = [.. _connections.Where(c => !c.IsReceivedShare).Select(c => CloneConnection(c, false))];
        }

        // If two local connections carry the same server id, the later one in the list wins the
        // slot, and only that one is reconciled.
        var localConnByServerId = new Dictionary<int, SshConnection>();
        foreach (var local in locals)
        {
            if (local.ServerSshConnectionId is { } serverId)
                localConnByServerId[serverId] = local;
        }

        // DistinctBy keeps the first record for each repeated id, so ToDictionary cannot throw on
        // duplicate keys.
        var serverConnById = serverConnections
            .DistinctBy(sc => sc.Id)
            .ToDictionary(sc => sc.Id);

        // Build lookup of server-side connection IDs tracked in our sync state
        var trackedServerIds = new HashSet<int>();
        // The set is built before any phase edits syncState, so it reflects what was tracked when
        // the run started. The pull phase and the last cleanup phase both depend on that.
        foreach (var pair in syncState.Entries)
        {
            var (_, entry) = pair;
            if (entry.Type == SshSyncEntryType.Connection && entry.ServerConnectionId is { } sid)
                trackedServerIds.Add(sid);
        }

        // Every entry and UpdatedAt written in this run uses this single timestamp. That lets a
        // later comparison of UpdatedAt against LastSyncedAt come out equal instead of greater.
        var now = DateTime.UtcNow;

        // Push local new connections to the server
        foreach (var localConn in locals.Where(c => !c.ServerSshConnectionId.HasValue))
        {
            ct.ThrowIfCancellationRequested();
            // Only the Id is set on the object handed to the push.
            var updates = new SshConnection { Id = localConn.Id };
            if (await PushConnectionToServerAsync(updates, ct) is { } pushedAt)
            {
                int? pushedServerId;
                lock (_lock)
                {
                    // The server id is read back from the live list after the push. An entry is
                    // recorded only if that connection has a server id by then; otherwise it is
                    // pushed again next run.
                    pushedServerId = _connections.FirstOrDefault(c => c.Id == localConn.Id)?.ServerSshConnectionId;
                }

                if (pushedServerId is { } newServerId)
                {
                    syncState.Entries[localConn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = newServerId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = pushedAt,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
        }

        // Pull and merge server connections
        foreach (var serverConn in serverConnections)
        {
            ct.ThrowIfCancellationRequested();

            // Linked or previously tracked server ids are skipped, so a server connection is never
            // copied twice. A tracked id whose local copy was deleted is also not re-created; the
            // tracked-cleanup phase below deletes it from the server instead.
            if (localConnByServerId.ContainsKey(serverConn.Id) || trackedServerIds.Contains(serverConn.Id))
                continue;

            try
            {
                // Any exception from validation or creation lands in the catch below. It skips
                // this connection without writing a sync entry, so it is retried next run.
                ValidateHost(serverConn.Host);
                ValidateUsername(serverConn.Username);
                // An out-of-range port is also skipped without an entry. That means the record is
                // checked again on every run until the server changes it.
                if (serverConn.Port < 1 || serverConn.Port > 65535)
                    continue;

                string? localKeyId = null;
                if (serverConn.SshKeyId.HasValue)
                {
                    lock (_lock)
                    {
                        // The server key id is mapped to a local key through ServerSshKeyId, and
                        // the first match wins.
                        var localKey = _keys.FirstOrDefault(k => k.ServerSshKeyId == serverConn.SshKeyId);
                        localKeyId = localKey?.Id;
                    }

                    // Warn when a connection references a key that doesn't
                    // exist locally (e.g. the server-side SshKeyId is stale or the key
                    // was deleted). Without this, connections silently lose key auth.
                    if (localKeyId == null)
                    {
                        OnSyncError?.Invoke($"Connection '{serverConn.Name}' has no matching local SSH key — re-sync keys to fix");
                    }
                }

                // A Password connection, or a Key connection with no resolved local key, is
                // inserted directly below. Every other case goes through CreateConnectionAsync.
                var authMethod = ParseAuthMethod(serverConn.AuthMethod);
                var created = new SshConnection
                {
                    Name = SanitizeSyncName(serverConn.Name),
                    Host = serverConn.Host,
                    Port = serverConn.Port,
                    Username = serverConn.Username,
                    AuthMethod = authMethod,
                    SshKeyId = localKeyId,
                    KnownHostFingerprint = serverConn.KnownHostFingerprint
                };

                // Password-based connections can't sync passwords — the vault is per-device
                // and the server never stores the password. Mark as preliminary until the
                // user opens Edit, which will prompt for a password and clear the flag.
                // Similarly for Auto connections missing a key — the server says "auto"
                // but no matching local key was found.
                if (authMethod == SshAuthMethod.Password || (authMethod == SshAuthMethod.Key && string.IsNullOrWhiteSpace(localKeyId)))
                {
                    bool preliminary;
                    string json;
                    lock (_lock)
                    {
                        // The id is a fresh GUID formatted as 32 hex digits without dashes.
                        created.Id = Guid.NewGuid().ToString("N");
                        // A default server CreatedAt falls back to the current time.
                        created.CreatedAt = serverConn.CreatedAt != default ? serverConn.CreatedAt : DateTime.UtcNow;
                        // The sync time is stored, so a server clock ahead of this one does not
                        // count as a local edit next run.
                        created.UpdatedAt = now;
                        created.ServerSshConnectionId = serverConn.Id;
                        created.ServerSshKeyId = serverConn.SshKeyId;

                        // Set ownership from cloud auth so Sharing works for server-pulled connections
                        var cloudAuth = _cloudAuth;
                        // The object is new, so the null checks fill the owner fields only when
                        // cloud auth is signed in.
                        if (cloudAuth is { IsAuthenticated: true })
                        {
                            if (created.OwnerUserId == null)
                                created.OwnerUserId = cloudAuth.UserId;
                            if (created.OwnerEmail == null)
                                created.OwnerEmail = cloudAuth.UserEmail;
                        }

                        // The return value says whether the connection is still preliminary, and
                        // it decides which warning, if any, is raised after the write.
                        preliminary = ApplyPulledConnectionCredentials(created, authMethod, serverConn.Id, localKeyId);

                        // Insert under lock to prevent TOCTTOU with other pullers
                        var cloned = CloneConnection(created, true);
                        _connections.Add(cloned);
                        // The JSON is produced under the same lock that added the entry, so the
                        // file written next matches the list at that moment.
                        SerializeConnections(out json);
                    }
                    FlushJson(ConnectionsPath, json);

                    if (preliminary)
                    {
                        if (authMethod == SshAuthMethod.Password)
                        {
                            OnSyncError?.Invoke($"Connection '{serverConn.Name}' synced without password — please set the password via Edit.");
                        }
                        else
                        {
                            OnSyncError?.Invoke($"Connection '{serverConn.Name}' synced without SSH key — will resolve on next sync, or set key via Edit.");
                        }
                    }
                }
                else
                {
                    // The returned connection is used afterwards, so the lookup below finds it by
                    // the id CreateConnectionAsync assigned.
                    created = await CreateConnectionAsync(created);

                    string? json = null;
                    lock (_lock)
                    {
                        var stored = _connections.FirstOrDefault(c => c.Id == created.Id);
                        // If the created connection is no longer in the list, nothing is patched
                        // and no file is written.
                        if (stored != null)
                        {
                            stored.ServerSshConnectionId = serverConn.Id;
                            stored.ServerSshKeyId = serverConn.SshKeyId;
                            stored.CreatedAt = serverConn.CreatedAt != default ? serverConn.CreatedAt : stored.CreatedAt;
                            stored.UpdatedAt = now;
                            // A fingerprint the stored connection already has is kept; the server
                            // value only fills an empty one.
                            if (stored.KnownHostFingerprint == null)
                            {
                                stored.KnownHostFingerprint = serverConn.KnownHostFingerprint;
                            }
                            SerializeConnections(out json);
                        }
                    }
                    if (json != null) FlushJson(ConnectionsPath, json);
                }

                // A default UpdatedAt falls back to CreatedAt, so a record that was never edited
                // still has a usable timestamp.
                var serverUpdatedAt = serverConn.UpdatedAt != default ? serverConn.UpdatedAt : serverConn.CreatedAt;
                // Storing DateTime.MinValue forces a retry. For example, if the server says 10:00
                // and the key is unresolved, the entry stores MinValue. Next run 10:00 > MinValue
                // marks the server as changed, and the apply path looks up the key again.
                var keyUnresolved = serverConn.SshKeyId != null && localKeyId == null;
                syncState.Entries[created.Id] = new SshSyncEntry
                {
                    ServerConnectionId = serverConn.Id,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = keyUnresolved ? DateTime.MinValue : serverUpdatedAt,
                    Type = SshSyncEntryType.Connection
                };
            }
            catch (Exception)
            {
                // Skip connections that fail validation or creation; the next sync retries.
            }
        }

        // Reconcile existing connections against server
        foreach (var pair in localConnByServerId)
        {
            var serverId = pair.Key;
            var localConn = pair.Value;
            ct.ThrowIfCancellationRequested();

            // Linked connections missing from the server are left alone here; the last phase
            // removes them.
            if (!serverConnById.TryGetValue(serverId, out var serverConn))
                continue;

            var serverUpdatedAt = serverConn.UpdatedAt != default ? serverConn.UpdatedAt : serverConn.CreatedAt;
            DateTime localUpdatedAt;
            lock (_lock)
            {
                // The live UpdatedAt is preferred over the snapshot value, so edits made since the
                // snapshot count. The snapshot value is used only if the connection has been
                // removed.
                localUpdatedAt = SafeToUtc(_connections.FirstOrDefault(c => c.Id == localConn.Id)?.UpdatedAt ?? localConn.UpdatedAt);
            }
            var lastSynced = syncState.Entries.GetValueOrDefault(localConn.Id);
            var lastServerKnown = SafeToUtc(lastSynced?.LastServerUpdatedAt ?? DateTime.MinValue);
            var lastSyncedAt = SafeToUtc(lastSynced?.LastSyncedAt ?? DateTime.MinValue);

            // Example: LastSyncedAt is 09:00 and a local edit at 09:30 makes localChanged true. A
            // server UpdatedAt of 09:00 equal to the stored 09:00 leaves serverChanged false. With
            // no entry at all, both compare against MinValue and usually both come out true, which
            // takes the conflict path.
            var localChanged = localUpdatedAt > lastSyncedAt;
            var serverChanged = serverUpdatedAt > lastServerKnown;

            // Neither side changed, so only the entry is refreshed.
            if (!localChanged && !serverChanged)
            {
                syncState.Entries[localConn.Id] = new SshSyncEntry
                {
                    ServerConnectionId = serverId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = serverUpdatedAt,
                    Type = SshSyncEntryType.Connection
                };
                continue;
            }

            // Local edit only: if the push returns no timestamp, the entry is left untouched and
            // the push is retried next run.
            if (localChanged && !serverChanged)
            {
                var updates = new SshConnection { Id = localConn.Id };
                if (await PushConnectionToServerAsync(updates, ct) is { } pushedAt)
                {
                    syncState.Entries[localConn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = serverId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = pushedAt,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
            else if (serverChanged && !localChanged)
            {
                try
                {
                    // Validate server host and port before applying changes
                    ValidateHost(serverConn.Host);
                    ValidateUsername(serverConn.Username);
                    // Port is checked with the same 1–65535 range used for pulled connections.
                    if (serverConn.Port < 1 || serverConn.Port > 65535)
                        throw new ArgumentOutOfRangeException(nameof(serverConn.Port));
                }
                catch (Exception)
                {
                    // Invalid server record — keep the local config and mark the server state as seen.
                    syncState.Entries[localConn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = serverId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = serverUpdatedAt,
                        Type = SshSyncEntryType.Connection
                    };
                    continue;
                }

                string? json = null;
                bool keyUnresolved = false;
                lock (_lock)
                {
                    var stored = _connections.FirstOrDefault(c => c.Id == localConn.Id);
                    if (stored != null)
                    {
                        // If the host has changed, the old fingerprint is no longer valid
                        if (!string.Equals(stored.Host, serverConn.Host, StringComparison.OrdinalIgnoreCase)
                            || stored.Port != serverConn.Port)
                        {
                            stored.KnownHostFingerprint = null;
                        }
                        else if (stored.KnownHostFingerprint == null && serverConn.KnownHostFingerprint != null)
                        {
                            stored.KnownHostFingerprint = serverConn.KnownHostFingerprint;
                        }

                        // Server values overwrite name, host, port, user and auth method
                        // wholesale, because this branch runs only when there was no local edit.
                        stored.Name = SanitizeSyncName(serverConn.Name);
                        stored.Host = serverConn.Host;
                        stored.Port = serverConn.Port;
                        stored.Username = serverConn.Username;
                        stored.AuthMethod = ParseAuthMethod(serverConn.AuthMethod);
                        // UpdatedAt takes the sync time rather than the server time, so this
                        // applied change does not count as a local edit next run.
                        stored.UpdatedAt = now;
                        // Switching to Password auth requires manual password setup; flag it.
                        if (stored.AuthMethod == SshAuthMethod.Password && string.IsNullOrEmpty(stored.PasswordSecretName))
                        {
                            stored.NeedsCredentialSetup = true;
                            stored.SyncWarning = "Auth method changed to password — please set the password via Edit.";
                        }
                        // A server key id updates ServerSshKeyId even when no local key matches.
                        // In that case keyUnresolved is set and the old local SshKeyId is kept.
                        if (serverConn.SshKeyId.HasValue)
                        {
                            stored.ServerSshKeyId = serverConn.SshKeyId;
                            var localKey = _keys.FirstOrDefault(k => k.ServerSshKeyId == serverConn.SshKeyId);
                            if (localKey != null)
                            {
                                stored.SshKeyId = localKey.Id;
                                // Key successfully resolved — clear the "needs setup"
                                // cloud warning that was set when the key was missing, but
                                // only for key-based connections (not password).
                                if (stored.NeedsCredentialSetup && stored.AuthMethod == SshAuthMethod.Key)
                                {
                                    stored.NeedsCredentialSetup = false;
                                    stored.SyncWarning = null;
                                }
                            }
                            else
                            {
                                keyUnresolved = true;
                            }
                        }
                        else
                        {
                            // Server-side null: connection is keyless/password
                            // Clear all local key bindings to prevent stale state
                            stored.ServerSshKeyId = null;
                            stored.SshKeyId = null;
                        }
                        SerializeConnections(out json);
                    }
                }
                if (json != null) FlushJson(ConnectionsPath, json);
                // If the key wasn't found, reset the server timestamp so the
                // next sync cycle retries (the user might have fixed their keys by then).
                syncState.Entries[localConn.Id] = new SshSyncEntry
                {
                    ServerConnectionId = serverId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = keyUnresolved ? DateTime.MinValue : serverUpdatedAt,
                    Type = SshSyncEntryType.Connection
                };
            }
            else
            {
                // Local wins a conflict. The full server values go only to the diagnostics log,
                // while subscribers of OnSyncError get the short message.
                var conflict = $"Sync conflict on connection '{localConn.Name}' — local changes kept, server changes discarded (server: host={serverConn.Host}, port={serverConn.Port}, user={serverConn.Username}, updated={serverUpdatedAt:O})";
                CoreDiagnostics.Log("SSH_SYNC", $"CONFLICT: {conflict}");
                OnSyncError?.Invoke($"Sync conflict on connection '{localConn.Name}' — local changes kept, server changes discarded");
                var updates = new SshConnection { Id = localConn.Id };
                // If this push fails the entry stays as it was, so both sides still look changed
                // next run and the conflict repeats.
                if (await PushConnectionToServerAsync(updates, ct) is { } pushUpdatedAt)
                {
                    syncState.Entries[localConn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = serverId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = pushUpdatedAt,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
        }

        // Cleanup stale tracked connections
        foreach (var (localId, tracked) in syncState.Entries.Where(e => e.Value.Type == SshSyncEntryType.Connection).ToList())
        {
            // The entries are copied with ToList before looping, because this loop removes entries
            // from the dictionary it reads.
            ct.ThrowIfCancellationRequested();
            if (tracked.ServerConnectionId is not { } trackedServerId)
                continue;

            bool localEntryExists;
            lock (_lock)
            {
                // A tracked entry whose local connection still exists is not stale.
                localEntryExists = _connections.Any(c => c.Id == localId);
            }
            if (localEntryExists)
                continue;

            // The server has already dropped this id, so only the entry is removed.
            if (!serverConnById.ContainsKey(trackedServerId))
            {
                syncState.Entries.Remove(localId);
                continue;
            }

            // The entry is kept when the server delete fails, so the delete is tried again next
            // run.
            if (await DeleteConnectionFromServerAsync(trackedServerId, ct))
                syncState.Entries.Remove(localId);
        }

        // Cleanup stale local connection entries
        foreach (var lc in locals)
        {
            ct.ThrowIfCancellationRequested();
            // A connection is treated as deleted on the server only when it is linked, its id is
            // absent from the server list and it was tracked at the start of the run. A linked id
            // that was never tracked is left in place.
            if (lc.ServerSshConnectionId is not { } srvId || serverConnById.ContainsKey(srvId) || !trackedServerIds.Contains(srvId))
                continue;

            // Local connection exists but WAS in sync state → server deleted it
            string? json = null;
            var oldPasswordName = (string?)null;
            lock (_lock)
            {
                var existing = _connections.FirstOrDefault(c => c.Id == lc.Id);
                if (existing != null)
                {
                    // The secret name is taken before removal, so the vault can be cleaned after
                    // the lock is released.
                    oldPasswordName = existing.PasswordSecretName;
                    _connections.Remove(existing);
                    SerializeConnections(out json);
                }
            }
            if (json != null)
                FlushJson(ConnectionsPath, json);
            // Delete password from vault — do this outside the lock since vault has its own thread safety
            if (oldPasswordName != null)
            {
                try
                {
                    var entry = _vault.GetByName(oldPasswordName);
                    if (entry != null) _vault.Remove(entry.Id);
                }
                catch (Exception)
                {
                    // Vault entry may have been already deleted or we lack permissions — not critical
                }
            }
            // Remove stale TOFU lock for deleted connection
            if (_tofuLocks.TryRemove(lc.Id, out var deletedLock))
                deletedLock.Dispose();
            // Dropping the entry means the next run no longer treats this id as tracked.
            syncState.Entries.Remove(lc.Id);
        }
    }
}
