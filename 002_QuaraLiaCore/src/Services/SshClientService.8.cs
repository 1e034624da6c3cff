using System.Net.Http;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    private async Task SyncConnectionsAsync(SshSyncState syncState, CancellationToken ct)
    {
        var server_connections = await PullConnectionsFromServerAsync(ct);
        // A failed pull must stop the sync rather than be treated as an empty list. Otherwise the
        // cleanup at the end would see every tracked server id as missing and delete those
        // connections locally.
        if (server_connections == null)
        {
            CoreDiagnostics.Log("SSH_SYNC", "ABORT connection sync: pull from server failed");
            throw new HttpRequestException("Failed to pull SSH connections from server");
        }

        CoreDiagnostics.Log("SSH_SYNC", $"Connections from server: {server_connections.Count}");

        if (ct.IsCancellationRequested)
        {
            return;
        }

        List<SshConnection> locals;
        lock (_lock)
        {
            // Received shares are excluded from sync. The snapshot is cloned so the loops below
            // run without holding the lock.
            locals = [.. _connections.Where(c => !c.IsReceivedShare).Select(c => CloneConnection(c, false))];
        }

        // If two local connections carry the same server id, the later one wins here.
        var locals_by_server_id = new Dictionary<int, SshConnection>();
        foreach (var local in locals)
        {
            if (local.ServerSshConnectionId is { } server_id)
                locals_by_server_id[server_id] = local;
        }

        // DistinctBy keeps the first record per id. Without it, ToDictionary throws on a duplicate
        // server id.
        var servers_by_id = server_connections
            .DistinctBy(sc => sc.Id)
            .ToDictionary(sc => sc.Id);

        // Build lookup of server-side connection IDs tracked in our sync state
        var sync_state_server_ids = new HashSet<int>();
        // This set reflects the sync state from before this run. Entries added by the push and
        // import loops below are not in it.
        foreach (var entry in syncState.Entries)
        {
            var (_, _entry) = entry;
            if (_entry.Type == SshSyncEntryType.Connection && _entry.ServerConnectionId is { } sid)
                sync_state_server_ids.Add(sid);
        }

        // All entries written in this run share this one time, and it is taken before any push or
        // import. Any edit made after it gets a later UpdatedAt and is seen as a local change next
        // run.
        var saved_at = DateTime.UtcNow;

        // Push local new connections to the server
        foreach (var local_conn in locals.Where(c => !c.ServerSshConnectionId.HasValue))
        {
            ct.ThrowIfCancellationRequested();
            var updates = new SshConnection { Id = local_conn.Id };
            if (await PushConnectionToServerAsync(updates, ct) is { } pushed_at)
            {
                int? pushed_server_id;
                lock (_lock)
                {
                    // The snapshot predates the push, so the assigned server id is read from the
                    // live list. If it is absent, no entry is written and the connection is pushed
                    // as new again next run.
                    pushed_server_id = _connections.FirstOrDefault(c => c.Id == local_conn.Id)?.ServerSshConnectionId;
                }

                if (pushed_server_id is { } new_server_id)
                {
                    syncState.Entries[local_conn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = new_server_id,
                        LastSyncedAt = saved_at,
                        LastServerUpdatedAt = pushed_at,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
        }

        // Pull and merge server connections
        foreach (var server_conn in server_connections)
        {
            ct.ThrowIfCancellationRequested();

            // Server records already linked locally are skipped, and so are records tracked in the
            // sync state. A tracked record with no local copy was deleted locally, and the cleanup
            // pass deletes it from the server instead of importing it again.
            if (locals_by_server_id.ContainsKey(server_conn.Id) || sync_state_server_ids.Contains(server_conn.Id))
                continue;

            // Any failure skips only this server record. No entry is written, so it is tried again
            // next sync.
            try
            {
                ValidateHost(server_conn.Host);
                ValidateUsername(server_conn.Username);
                // An out-of-range port skips the record silently, without raising.
                if (server_conn.Port < 1 || server_conn.Port > 65535)
                    continue;

                string? local_key_id = null;
                if (server_conn.SshKeyId.HasValue)
                {
                    lock (_lock)
                    {
                        var local_key = _keys.FirstOrDefault(k => k.ServerSshKeyId == server_conn.SshKeyId);
                        local_key_id = local_key?.Id;
                    }

                    // Warn when a connection references a key that doesn't
                    // exist locally (e.g. the server-side SshKeyId is stale or the key
                    // was deleted). Without this, connections silently lose key auth.
                    if (local_key_id == null)
                    {
                        OnSyncError?.Invoke($"Connection '{server_conn.Name}' has no matching local SSH key — re-sync keys to fix");
                    }
                }

                var auth_method = ParseAuthMethod(server_conn.AuthMethod);
                var created = new SshConnection
                {
                    Name = SanitizeSyncName(server_conn.Name),
                    Host = server_conn.Host,
                    Port = server_conn.Port,
                    Username = server_conn.Username,
                    AuthMethod = auth_method,
                    SshKeyId = local_key_id,
                    KnownHostFingerprint = server_conn.KnownHostFingerprint
                };

                // Password-based connections can't sync passwords — the vault is per-device
                // and the server never stores the password. Mark as preliminary until the
                // user opens Edit, which will prompt for a password and clear the flag.
                // Similarly for Auto connections missing a key — the server says "auto"
                // but no matching local key was found.
                if (auth_method == SshAuthMethod.Password || (auth_method == SshAuthMethod.Key && string.IsNullOrWhiteSpace(local_key_id)))
                {
                    bool preliminary;
                    string json;
                    lock (_lock)
                    {
                        created.Id = Guid.NewGuid().ToString("N");
                        created.CreatedAt = server_conn.CreatedAt != default ? server_conn.CreatedAt : DateTime.UtcNow;
                        // UpdatedAt falls back to the server CreatedAt, which may itself be
                        // default.
                        created.UpdatedAt = server_conn.UpdatedAt != default ? server_conn.UpdatedAt : server_conn.CreatedAt;
                        created.ServerSshConnectionId = server_conn.Id;
                        created.ServerSshKeyId = server_conn.SshKeyId;

                        // Set ownership from cloud auth so Sharing works for server-pulled connections
                        var cloud_auth = _cloudAuth;
                        if (cloud_auth is { IsAuthenticated: true })
                        {
                            if (created.OwnerUserId == null)
                                created.OwnerUserId = cloud_auth.UserId;
                            if (created.OwnerEmail == null)
                                created.OwnerEmail = cloud_auth.UserEmail;
                        }

                        preliminary = ApplyPulledConnectionCredentials(created, auth_method, server_conn.Id, local_key_id);

                        // Insert under lock to prevent TOCTTOU with other pullers
                        var cloned = CloneConnection(created, true);
                        _connections.Add(cloned);
                        SerializeConnections(out json);
                    }
                    // The JSON is built under the lock so it matches the list. The file is written
                    // after the lock is released.
                    FlushJson(ConnectionsPath, json);

                    if (preliminary)
                    {
                        if (auth_method == SshAuthMethod.Password)
                        {
                            OnSyncError?.Invoke($"Connection '{server_conn.Name}' synced without password — please set the password via Edit.");
                        }
                        else
                        {
                            OnSyncError?.Invoke($"Connection '{server_conn.Name}' synced without SSH key — will resolve on next sync, or set key via Edit.");
                        }
                    }
                }
                else
                {
                    created = await CreateConnectionAsync(created);

                    string? legacy_id = null;
                    lock (_lock)
                    {
                        var stored = _connections.FirstOrDefault(c => c.Id == created.Id);
                        if (stored != null)
                        {
                            stored.ServerSshConnectionId = server_conn.Id;
                            stored.ServerSshKeyId = server_conn.SshKeyId;
                            stored.CreatedAt = server_conn.CreatedAt != default ? server_conn.CreatedAt : stored.CreatedAt;
                            stored.UpdatedAt = server_conn.UpdatedAt != default ? server_conn.UpdatedAt : server_conn.CreatedAt;
                            // A fingerprint already stored locally is kept over the server's.
                            if (stored.KnownHostFingerprint == null)
                            {
                                stored.KnownHostFingerprint = server_conn.KnownHostFingerprint;
                            }
                            SerializeConnections(out legacy_id);
                        }
                    }
                    if (legacy_id != null) FlushJson(ConnectionsPath, legacy_id);
                }

                var server_updated_at = server_conn.UpdatedAt != default ? server_conn.UpdatedAt : server_conn.CreatedAt;
                // The server names a key that has no local match. LastServerUpdatedAt is then
                // stored as DateTime.MinValue, so any real server timestamp compares as newer next
                // run. The reconcile path then retries the key lookup.
                var sshkeyid = server_conn.SshKeyId != null && local_key_id == null;
                syncState.Entries[created.Id] = new SshSyncEntry
                {
                    ServerConnectionId = server_conn.Id,
                    LastSyncedAt = saved_at,
                    LastServerUpdatedAt = sshkeyid ? DateTime.MinValue : server_updated_at,
                    Type = SshSyncEntryType.Connection
                };
            }
            catch (Exception)
            {
                // Skip connections that fail validation or creation; the next sync retries.
            }
        }

        // Reconcile existing connections against server
        foreach (var pair in locals_by_server_id)
        {
            var server_id = pair.Key;
            var local_conn = pair.Value;
            ct.ThrowIfCancellationRequested();

            if (!servers_by_id.TryGetValue(server_id, out var server_conn))
                continue;

            var conn_server_updated_at3 = server_conn.UpdatedAt != default ? server_conn.UpdatedAt : server_conn.CreatedAt;
            DateTime local_updated_at;
            lock (_lock)
            {
                // The live UpdatedAt is used so that edits made since the snapshot count. The
                // snapshot value is the fallback if the connection was removed meanwhile.
                local_updated_at = SafeToUtc(_connections.FirstOrDefault(c => c.Id == local_conn.Id)?.UpdatedAt ?? local_conn.UpdatedAt);
            }
            // With no sync entry, both baselines fall to MinValue. For example, local 10:00 and
            // server 09:00 are both "changed", so the pair lands in the conflict branch and the
            // local copy is pushed.
            var sync_entry = syncState.Entries.GetValueOrDefault(local_conn.Id);
            var dump_state_entry = SafeToUtc(sync_entry?.LastServerUpdatedAt ?? DateTime.MinValue);
            var base_advended_at = SafeToUtc(sync_entry?.LastSyncedAt ?? DateTime.MinValue);

            var local_changed = local_updated_at > base_advended_at;
            var server_changed = conn_server_updated_at3 > dump_state_entry;

            // Neither side changed, so only the baselines are refreshed.
            if (!local_changed && !server_changed)
            {
                syncState.Entries[local_conn.Id] = new SshSyncEntry
                {
                    ServerConnectionId = server_id,
                    LastSyncedAt = saved_at,
                    LastServerUpdatedAt = conn_server_updated_at3,
                    Type = SshSyncEntryType.Connection
                };
                continue;
            }

            if (local_changed && !server_changed)
            {
                var updates = new SshConnection { Id = local_conn.Id };
                // If the push fails, the old entry stays, so the local change is pushed again next
                // run.
                if (await PushConnectionToServerAsync(updates, ct) is { } pushed_at)
                {
                    syncState.Entries[local_conn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = server_id,
                        LastSyncedAt = saved_at,
                        LastServerUpdatedAt = pushed_at,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
            else if (server_changed && !local_changed)
            {
                try
                {
                    // Validate server host and port before applying changes
                    ValidateHost(server_conn.Host);
                    ValidateUsername(server_conn.Username);
                    if (server_conn.Port < 1 || server_conn.Port > 65535)
                        throw new ArgumentOutOfRangeException(nameof(server_conn.Port));
                }
                catch (Exception)
                {
                    // Invalid server record — keep the local config and mark the server state as seen.
                    syncState.Entries[local_conn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = server_id,
                        LastSyncedAt = saved_at,
                        LastServerUpdatedAt = conn_server_updated_at3,
                        Type = SshSyncEntryType.Connection
                    };
                    continue;
                }

                string? dirty_state = null;
                bool keyUnresolved = false;
                lock (_lock)
                {
                    var stored = _connections.FirstOrDefault(c => c.Id == local_conn.Id);
                    if (stored != null)
                    {
                        // If the host has changed, the old fingerprint is no longer valid
                        if (!string.Equals(stored.Host, server_conn.Host, StringComparison.OrdinalIgnoreCase)
                            || stored.Port != server_conn.Port)
                        {
                            stored.KnownHostFingerprint = null;
                        }
                        else if (stored.KnownHostFingerprint == null && server_conn.KnownHostFingerprint != null)
                        {
                            stored.KnownHostFingerprint = server_conn.KnownHostFingerprint;
                        }

                        stored.Name = SanitizeSyncName(server_conn.Name);
                        stored.Host = server_conn.Host;
                        stored.Port = server_conn.Port;
                        stored.Username = server_conn.Username;
                        stored.AuthMethod = ParseAuthMethod(server_conn.AuthMethod);
                        // UpdatedAt takes the sync time rather than the server time, so this
                        // applied change does not count as a local edit next run.
                        stored.UpdatedAt = saved_at;
                        // Switching to Password auth requires manual password setup; flag it.
                        if (stored.AuthMethod == SshAuthMethod.Password && string.IsNullOrEmpty(stored.PasswordSecretName))
                        {
                            stored.NeedsCredentialSetup = true;
                            stored.SyncWarning = "Auth method changed to password — please set the password via Edit.";
                        }
                        if (server_conn.SshKeyId.HasValue)
                        {
                            stored.ServerSshKeyId = server_conn.SshKeyId;
                            var local_key = _keys.FirstOrDefault(k => k.ServerSshKeyId == server_conn.SshKeyId);
                            if (local_key != null)
                            {
                                stored.SshKeyId = local_key.Id;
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
                        SerializeConnections(out dirty_state);
                    }
                }
                if (dirty_state != null) FlushJson(ConnectionsPath, dirty_state);
                // If the key wasn't found, reset the server timestamp so the
                // next sync cycle retries (the user might have fixed their keys by then).
                syncState.Entries[local_conn.Id] = new SshSyncEntry
                {
                    ServerConnectionId = server_id,
                    LastSyncedAt = saved_at,
                    LastServerUpdatedAt = keyUnresolved ? DateTime.MinValue : conn_server_updated_at3,
                    Type = SshSyncEntryType.Connection
                };
            }
            else
            {
                // Full server details go only to the diagnostics log; the user message omits them.
                // If the push fails, the entry is unchanged and the conflict recurs next run.
                var conflict = $"Sync conflict on connection '{local_conn.Name}' — local changes kept, server changes discarded (server: host={server_conn.Host}, port={server_conn.Port}, user={server_conn.Username}, updated={conn_server_updated_at3:O})";
                CoreDiagnostics.Log("SSH_SYNC", $"CONFLICT: {conflict}");
                OnSyncError?.Invoke($"Sync conflict on connection '{local_conn.Name}' — local changes kept, server changes discarded");
                var updates = new SshConnection { Id = local_conn.Id };
                if (await PushConnectionToServerAsync(updates, ct) is { } push_win)
                {
                    syncState.Entries[local_conn.Id] = new SshSyncEntry
                    {
                        ServerConnectionId = server_id,
                        LastSyncedAt = saved_at,
                        LastServerUpdatedAt = push_win,
                        Type = SshSyncEntryType.Connection
                    };
                }
            }
        }

        // Cleanup stale tracked connections
        foreach (var (local_id, tracked) in syncState.Entries.Where(e => e.Value.Type == SshSyncEntryType.Connection).ToList())
        {
            ct.ThrowIfCancellationRequested();
            // Entries without a server id have nothing to reconcile here.
            if (tracked.ServerConnectionId is not { } tracked_server_id)
                continue;

            bool localEntryExists;
            lock (_lock)
            {
                localEntryExists = _connections.Any(c => c.Id == local_id);
            }
            if (localEntryExists)
                continue;

            // The connection is gone on both sides, so only the tracking entry is dropped.
            if (!servers_by_id.ContainsKey(tracked_server_id))
            {
                syncState.Entries.Remove(local_id);
                continue;
            }

            // Here the local copy is gone but the server still has the record. The entry is kept
            // if the delete fails, so the delete is retried next run.
            if (await DeleteConnectionFromServerAsync(tracked_server_id, ct))
                syncState.Entries.Remove(local_id);
        }

        // Cleanup stale local connection entries
        foreach (var lc in locals)
        {
            ct.ThrowIfCancellationRequested();
            // A local connection is removed only if two things hold: its server id is absent from
            // this pull, and that id was tracked in the sync state before this run. A link that
            // was never tracked is left alone, because it cannot be told apart from one not yet
            // synced.
            if (lc.ServerSshConnectionId is not { } srvId || servers_by_id.ContainsKey(srvId) || !sync_state_server_ids.Contains(srvId))
                continue;

            // Local connection exists but WAS in sync state → server deleted it
            string? json = null;
            var oldPasswordName = (string?)null;
            lock (_lock)
            {
                var existing = _connections.FirstOrDefault(c => c.Id == lc.Id);
                if (existing != null)
                {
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
            syncState.Entries.Remove(lc.Id);
        }
    }
}
