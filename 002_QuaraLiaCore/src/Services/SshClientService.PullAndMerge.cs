/*
 * Runs one two-way sync pass between the user's own SSH connections and the server copy. It pulls
 * the server list and snapshots the local non-shared connections under _lock. Phases then run in a
 * fixed order: push local rows that have no server id, pull server rows not yet known locally,
 * reconcile rows linked on both sides by comparing timestamps, send local deletions to the server,
 * and drop local rows the server removed. syncState.Entries is keyed by local connection id and
 * holds the server id, last sync time and last seen server update time; every phase reads and
 * rewrites it. The shared lists are changed only under _lock, and JSON is written to disk only
 * after the lock is released.
 */
using System.Net.Http;
using Renci.SshNet;
using Renci.SshNet.Common;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    /// <summary>
    /// Throws HttpRequestException if the pull fails, and returns quietly if cancelled before any
    /// change is made. A later cancellation throws between items, so syncState keeps whatever the
    /// completed items wrote.
    /// </summary>
    public async Task PullAndMergeAsync(SshSyncState syncState, CancellationToken ct = default)
    {
        var serverConnections = await PullConnectionsFromServerAsync(ct);
        // A null result means the pull failed. An empty list is valid and goes through the phases
        // like any other list.
        if (serverConnections == null)
        {
            CoreDiagnostics.Log("SSH_SYNC", "ABORT connection sync: pull from server failed");
            throw new HttpRequestException("Failed to pull SSH connections from server");
        }

        CoreDiagnostics.Log("SSH_SYNC", $"Connections from server: {serverConnections.Count}");

        if (ct.IsCancellationRequested)
            return;

        List<SshConnection> localOwned;
        lock (_lock)
        {
            // The snapshot is made of clones, so later phases read fixed values while _connections
            // is edited. Received shares are left out, so they are never pushed, updated or
            // deleted here.
            localOwned = _connections.Where(c => !c.IsReceivedShare).Select(c => CloneConnection(c)).ToList();
        }

        // If two local rows carry the same server id, the later one in the list overwrites the
        // earlier one.
        var localByServerId = new Dictionary<int, SshConnection>();
        foreach (var c in localOwned)
        {
            if (c.ServerSshConnectionId.HasValue)
                localByServerId[c.ServerSshConnectionId.Value] = c;
        }

        // DistinctBy keeps the first row for each repeated id, so ToDictionary cannot throw on
        // duplicates.
        var serverById = serverConnections.DistinctBy(sc => sc.Id).ToDictionary(sc => sc.Id);
        // These are server ids from earlier runs. They separate a row the user deleted locally
        // from a new server row, and they limit the remote-delete phase to rows synced before.
        var knownServerIds = new HashSet<int>();
        foreach (var (_, entry) in syncState.Entries)
        {
            if (entry.Type == SshSyncEntryType.Connection && entry.ServerConnectionId.HasValue)
                knownServerIds.Add(entry.ServerConnectionId.Value);
        }

        // One timestamp serves the whole run. It is also stored as UpdatedAt on pulled rows, so
        // localUpdatedAt > lastSyncedAt stays false on the next run.
        var now = DateTime.UtcNow;

        // PUSH INSERTS
        foreach (var localConn in localOwned.Where(c => !c.ServerSshConnectionId.HasValue))
        {
            ct.ThrowIfCancellationRequested();

            // The object sent to the push call carries only the local id.
            var id = new SshConnection { Id = localConn.Id };
            var newServerTs = await PushConnectionToServerAsync(id, ct);
            // On a failed push, no sync entry is written and the row still has no server id in the
            // snapshot, so a later run tries it again.
            if (newServerTs == null)
                continue;

            int? serverId;
            lock (_lock)
            {
                // The server id is read from the live list, not from the snapshot. If the row is
                // gone or has no id, no entry is recorded.
                serverId = _connections.FirstOrDefault(c => c.Id == localConn.Id)?.ServerSshConnectionId;
            }

            if (serverId.HasValue)
            {
                syncState.Entries[localConn.Id] = new SshSyncEntry
                {
                    ServerConnectionId = serverId.Value,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = newServerTs.Value,
                    Type = SshSyncEntryType.Connection
                };
            }
        }

        // PULL INSERTS
        foreach (var serverConn in serverConnections)
        {
            ct.ThrowIfCancellationRequested();

            // A server id that is linked locally is handled under UPDATES. One that is in the sync
            // state but has no local row was deleted here, and DELETES handles it.
            if (localByServerId.ContainsKey(serverConn.Id) || knownServerIds.Contains(serverConn.Id))
                continue;

            // Any exception in this block drops only this server row. The empty catch below
            // swallows it and the loop goes on.
            try
            {
                ValidateHost(serverConn.Host);
                ValidateUsername(serverConn.Username);
                // An out-of-range port skips the row without an exception. For example, port 0 or
                // 70000.
                if (serverConn.Port is < 1 or > 65535)
                    continue;

                string? localKeyId = null;
                if (serverConn.SshKeyId.HasValue)
                {
                    lock (_lock)
                    {
                        // The server key id is mapped to a local key. If no key matches, the
                        // connection is still created without a key, and the user is warned.
                        localKeyId = _keys.FirstOrDefault(k => k.ServerSshKeyId == serverConn.SshKeyId.Value)?.Id;
                    }
                    if (localKeyId == null)
                        OnSyncError?.Invoke($"Connection '{serverConn.Name}' has no matching local SSH key — re-sync keys to fix");
                }

                var authMethod = ParseAuthMethod(serverConn.AuthMethod);
                var newConn = new SshConnection
                {
                    Name = SanitizeSyncName(serverConn.Name),
                    Host = serverConn.Host,
                    Port = serverConn.Port,
                    Username = serverConn.Username,
                    AuthMethod = authMethod,
                    SshKeyId = localKeyId,
                    KnownHostFingerprint = serverConn.KnownHostFingerprint
                };

                SshConnection created;
                // Passwords are not synced, and a key connection with no local key cannot be used.
                // Both cases are stored directly, flagged for credential setup, instead of going
                // through CreateConnectionAsync.
                if (authMethod == SshAuthMethod.Password ||
                    (authMethod == SshAuthMethod.Key && string.IsNullOrWhiteSpace(localKeyId)))
                {
                    string? json;
                    lock (_lock)
                    {
                        // The "N" format gives 32 hex digits with no hyphens.
                        newConn.Id = Guid.NewGuid().ToString("N");
                        // A default server CreatedAt is treated as missing, and the current time
                        // is used instead.
                        newConn.CreatedAt = serverConn.CreatedAt != default ? serverConn.CreatedAt : DateTime.UtcNow;
                        // The sync time is stored, so a server clock ahead of this one does not
                        // count as a local edit next run.
                        newConn.UpdatedAt = now;
                        newConn.ServerSshConnectionId = serverConn.Id;
                        newConn.ServerSshKeyId = serverConn.SshKeyId;
                        var cloudAuth = _cloudAuth;
                        if (cloudAuth != null && cloudAuth.IsAuthenticated)
                        {
                            newConn.OwnerUserId ??= cloudAuth.UserId;
                            newConn.OwnerEmail ??= cloudAuth.UserEmail;
                        }
                        newConn.SyncWarning = authMethod == SshAuthMethod.Password
                            ? "Password not synced — please set the password via Edit."
                            : "SSH key not yet synced — will resolve on next sync, or set key via Edit.";
                        newConn.NeedsCredentialSetup = true;
                        // The list gets a clone, so the newConn object returned as created is not
                        // the same object as the stored entry.
                        _connections.Add(CloneConnection(newConn));
                        // The JSON is built while the lock is held, and the file is written after
                        // the lock is released.
                        SerializeConnections(out json);
                    }
                    FlushJson(ConnectionsPath, json);
                    created = newConn;

                    if (authMethod == SshAuthMethod.Password)
                        OnSyncError?.Invoke($"Connection '{serverConn.Name}' synced without password — please set the password via Edit.");
                    else
                        OnSyncError?.Invoke($"Connection '{serverConn.Name}' synced without SSH key — will resolve on next sync, or set key via Edit.");
                }
                else
                {
                    // CreateConnectionAsync assigns the id and local timestamps. The live copy is
                    // then found by that id so the server link fields can be set.
                    created = await CreateConnectionAsync(newConn);

                    string? connFile = null;
                    lock (_lock)
                    {
                        var match = _connections.FirstOrDefault(c => c.Id == created.Id);
                        if (match != null)
                        {
                            match.ServerSshConnectionId = serverConn.Id;
                            match.ServerSshKeyId = serverConn.SshKeyId;
                            // CreateConnectionAsync gave the connection local timestamps. They are
                            // replaced with the server's creation time and the sync time so the
                            // first update check does not mistake the new row for a local edit.
                            match.CreatedAt = serverConn.CreatedAt != default ? serverConn.CreatedAt : match.CreatedAt;
                            match.UpdatedAt = now;
                            // A fingerprint already set by creation is kept, and the server value
                            // fills it only when it is empty.
                            match.KnownHostFingerprint ??= serverConn.KnownHostFingerprint;
                            SerializeConnections(out connFile);
                        }
                    }
                    // connFile stays null if the created row is no longer in the list. In that
                    // case nothing is written.
                    if (connFile != null) FlushJson(ConnectionsPath, connFile);
                }

                // A default server UpdatedAt falls back to CreatedAt. The same rule is used in
                // UPDATES.
                var serverUpdatedAt = serverConn.UpdatedAt != default ? serverConn.UpdatedAt : serverConn.CreatedAt;
                // When the key is missing, DateTime.MinValue is stored, which makes serverChanged
                // true next run. UpdatedAt equals LastSyncedAt, so localChanged is false, and the
                // server branch looks up the key again.
                var keyMissing = serverConn.SshKeyId.HasValue && localKeyId == null;
                syncState.Entries[created.Id] = new SshSyncEntry
                {
                    ServerConnectionId = serverConn.Id,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = keyMissing ? DateTime.MinValue : serverUpdatedAt,
                    Type = SshSyncEntryType.Connection
                };
            }
            catch (Exception)
            {
            }
        }

        // UPDATES
        foreach (var (serverConnId, owned) in localByServerId)
        {
            ct.ThrowIfCancellationRequested();

            // A row the server no longer has is left for the REMOTE DELETES phase.
            if (!serverById.TryGetValue(serverConnId, out var serverConn))
                continue;

            var serverUpdatedAt = serverConn.UpdatedAt != default ? serverConn.UpdatedAt : serverConn.CreatedAt;

            DateTime localUpdatedAt;
            lock (_lock)
            {
                var localConn = _connections.FirstOrDefault(c => c.Id == owned.Id);
                // The live value is preferred over the snapshot. SafeToUtc puts both sides in the
                // same form before they are compared.
                localUpdatedAt = SafeToUtc(localConn?.UpdatedAt ?? owned.UpdatedAt);
            }

            // With no entry, both baselines are MinValue, so any real timestamps count as changed
            // on both sides. The conflict branch then keeps the local row.
            var entry = syncState.Entries.GetValueOrDefault(owned.Id);
            var lastServerUpdatedAt = SafeToUtc(entry?.LastServerUpdatedAt ?? DateTime.MinValue);
            var lastSyncedAt = SafeToUtc(entry?.LastSyncedAt ?? DateTime.MinValue);

            // Two flags choose one of four branches: nothing changed, only local changed, only
            // server changed, or both changed.
            bool localChanged = localUpdatedAt > lastSyncedAt;
            bool serverChanged = serverUpdatedAt > lastServerUpdatedAt;

            // The entry is refreshed so the next comparison starts from this run.
            if (!localChanged && !serverChanged)
            {
                syncState.Entries[owned.Id] = new SshSyncEntry
                {
                    ServerConnectionId = serverConnId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = serverUpdatedAt,
                    Type = SshSyncEntryType.Connection
                };
            }
            else if (localChanged && !serverChanged)
            {
                var push = new SshConnection { Id = owned.Id };
                var newServerTs = await PushConnectionToServerAsync(push, ct);
                // If the push fails, the entry is left as it was, so the local change is still
                // detected and pushed next run.
                if (newServerTs != null)
                {
                    syncState.Entries[owned.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = serverConnId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = newServerTs.Value,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
            else if (serverChanged && !localChanged)
            {
                try
                {
                    ValidateHost(serverConn.Host);
                    ValidateUsername(serverConn.Username);
                    if (serverConn.Port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(serverConn.Port));
                }
                catch (Exception)
                {
                    // The server version is invalid. The entry moves forward to the server time so
                    // the bad version is not retried, and the local row stays unchanged.
                    syncState.Entries[owned.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = serverConnId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = serverUpdatedAt,
                        Type = SshSyncEntryType.Connection
                    };
                    continue;
                }

                string? connFile = null;
                var needSetup = false;

                lock (_lock)
                {
                    var localConn = _connections.FirstOrDefault(c => c.Id == owned.Id);
                    if (localConn != null)
                    {
                        // If the host (compared case-insensitively) or the port changed, the
                        // stored fingerprint is dropped so the new endpoint is checked again.
                        // Otherwise the server fingerprint only fills an empty value.
                        if (!string.Equals(localConn.Host, serverConn.Host, StringComparison.OrdinalIgnoreCase) || localConn.Port != serverConn.Port)
                            localConn.KnownHostFingerprint = null;
                        else if (localConn.KnownHostFingerprint == null && serverConn.KnownHostFingerprint != null)
                            localConn.KnownHostFingerprint = serverConn.KnownHostFingerprint;

                        localConn.Name = SanitizeSyncName(serverConn.Name);
                        localConn.Host = serverConn.Host;
                        localConn.Port = serverConn.Port;
                        localConn.Username = serverConn.Username;
                        localConn.AuthMethod = ParseAuthMethod(serverConn.AuthMethod);
                        // The sync time is stored so that localChanged stays false after this
                        // pull.
                        localConn.UpdatedAt = now;

                        // If auth changed to password and no password secret is stored, the row is
                        // flagged for the user to enter one.
                        if (localConn.AuthMethod == SshAuthMethod.Password && string.IsNullOrEmpty(localConn.PasswordSecretName))
                        {
                            localConn.NeedsCredentialSetup = true;
                            localConn.SyncWarning = "Auth method changed to password — please set the password via Edit.";
                        }

                        if (serverConn.SshKeyId.HasValue)
                        {
                            localConn.ServerSshKeyId = serverConn.SshKeyId;
                            var localKey = _keys.FirstOrDefault(k => k.ServerSshKeyId == serverConn.SshKeyId.Value);
                            // A found key clears the setup flag only for key auth. With no match,
                            // needSetup makes the entry store MinValue, so the next run retries
                            // the lookup.
                            if (localKey != null)
                            {
                                localConn.SshKeyId = localKey.Id;
                                if (localConn.NeedsCredentialSetup && localConn.AuthMethod == SshAuthMethod.Key)
                                {
                                    localConn.NeedsCredentialSetup = false;
                                    localConn.SyncWarning = null;
                                }
                            }
                            else
                                needSetup = true;
                        }
                        else
                        {
                            // The server has no key for this connection, so both key links are
                            // cleared.
                            localConn.ServerSshKeyId = null;
                            localConn.SshKeyId = null;
                        }
                        SerializeConnections(out connFile);
                    }
                }
                if (connFile != null) FlushJson(ConnectionsPath, connFile);

                syncState.Entries[owned.Id] = new SshSyncEntry
                {
                    ServerConnectionId = serverConnId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = needSetup ? DateTime.MinValue : serverUpdatedAt,
                    Type = SshSyncEntryType.Connection
                };
            }
            else
            {
                // Both sides changed, so the local copy wins and is pushed. The discarded server
                // values appear only in the diagnostic log, not in the message shown to the user.
                var desc = $"Sync conflict on connection '{owned.Name}' " +
                           $"— local changes kept, server changes discarded " +
                           $"(server: host={serverConn.Host}, port={serverConn.Port}, user={serverConn.Username}, updated={serverUpdatedAt:O})";
                CoreDiagnostics.Log("SSH_SYNC", $"CONFLICT: {desc}");
                OnSyncError?.Invoke($"Sync conflict on connection '{owned.Name}' — local changes kept, server changes discarded");

                var push = new SshConnection { Id = owned.Id };
                var newServerTs = await PushConnectionToServerAsync(push, ct);
                // If the push fails, the entry is unchanged, so the conflict comes up again next
                // run.
                if (newServerTs != null)
                {
                    syncState.Entries[owned.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = serverConnId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = newServerTs.Value,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
        }

        // DELETES
        foreach (var (localId, entry) in syncState.Entries.Where(e => e.Value.Type == SshSyncEntryType.Connection).ToList())
        {
            // The loop runs over a ToList copy because entries are removed from the dictionary
            // inside the loop.
            ct.ThrowIfCancellationRequested();

            if (!entry.ServerConnectionId.HasValue)
                continue;

            bool localExists;
            lock (_lock)
            {
                localExists = _connections.Any(c => c.Id == localId);
            }
            // The local row still exists, so this is not a local deletion.
            if (localExists)
                continue;

            // The server has already dropped this row, so only the entry is forgotten.
            if (!serverById.ContainsKey(entry.ServerConnectionId.Value))
            {
                syncState.Entries.Remove(localId);
                continue;
            }

            // If the server delete fails, the entry is kept and the delete is retried next run.
            if (await DeleteConnectionFromServerAsync(entry.ServerConnectionId.Value, ct))
                syncState.Entries.Remove(localId);
        }

        // REMOTE DELETES
        foreach (var localConn in localOwned)
        {
            ct.ThrowIfCancellationRequested();

            // A local row is removed only if it is linked, missing from the server, and recorded
            // as synced before. A link with no sync record is not treated as a server deletion.
            if (!localConn.ServerSshConnectionId.HasValue ||
                serverById.ContainsKey(localConn.ServerSshConnectionId.Value) ||
                !knownServerIds.Contains(localConn.ServerSshConnectionId.Value))
                continue;

            string? connFile = null;
            string? oldSecretName = null;
            lock (_lock)
            {
                var connConfig = _connections.FirstOrDefault(c => c.Id == localConn.Id);
                if (connConfig != null)
                {
                    // The secret name is saved so the vault entry can be removed after the lock is
                    // released.
                    oldSecretName = connConfig.PasswordSecretName;
                    _connections.Remove(connConfig);
                    SerializeConnections(out connFile);
                }
            }
            if (connFile != null) FlushJson(ConnectionsPath, connFile);
            if (oldSecretName != null)
            {
                // Vault errors are ignored. The connection stays removed either way.
                try
                {
                    var vaultEntry = _vault.GetByName(oldSecretName);
                    if (vaultEntry != null) _vault.Remove(vaultEntry.Id);
                }
                catch { }
            }
            // The _tofuLocks entry for this connection is removed and disposed along with the
            // connection.
            if (_tofuLocks.TryRemove(localConn.Id, out var lockSlim))
                lockSlim.Dispose();
            syncState.Entries.Remove(localConn.Id);
        }
    }
}
