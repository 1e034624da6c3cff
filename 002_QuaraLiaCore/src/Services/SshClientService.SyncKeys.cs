/*
 * Reconciles the in-memory SSH key list, its JSON file and the vault secrets with the server's key
 * records, using the per-key entries in the passed sync state as the record of the last successful
 * exchange. The server list is pulled first, then a local snapshot and lookup maps are built, and
 * five phases run in order: upload unlinked local keys, download unknown server keys, compare
 * timestamps for linked keys, delete on the server what was deleted locally, and delete locally
 * what vanished from the server. Shared lists are only touched under _lock, while key file writes
 * and vault calls happen after the lock is released. Most sync state entries are written only
 * after a step succeeds, so a failed step is usually retried on the next call.
 */
using Renci.SshNet;

namespace QuaraLia.Core.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;

/// <summary>SSH key storage and connection management with CRUD operations</summary>
public partial class SshClientService : IDisposable
{
    // region — SSH key sync

    /// <summary>
    /// Two-way sync of SSH key records and their private key files.
    /// Pull the server key list, reconcile against last-known sync state, download new keys,
    /// upload local-only keys, and propagate deletions in both directions.
    /// </summary>
    private async Task SyncKeysAsync(SshSyncState syncState, CancellationToken ct)
    {
        // A null list means the pull failed, so nothing below runs and no sync entry is written or
        // removed.
        var serverKeys = await PullKeysFromServerAsync(ct);
        if (serverKeys == null)
        {
            CoreDiagnostics.Log("SSH_SYNC", "ABORT key sync: pull from server failed");
            // Leave sync state untouched so a retry after auth refresh can reconcile correctly.
            throw new HttpRequestException("Failed to pull SSH keys from server");
        }
        // Cancellation noticed right after this returns quietly, while the phases below throw
        // OperationCanceledException through ThrowIfCancellationRequested.
        CoreDiagnostics.Log("SSH_SYNC", $"Keys from server: {serverKeys.Count}");
        // Pull finished — honour cancellation before touching shared mutable state.
        if (ct.IsCancellationRequested) return;

        List<SshKey> localKeysSnapshot;
        // The snapshot is a list of clones taken under the lock, so the phases can await network
        // calls without holding _lock; values that must be current are re-read from _keys when
        // needed.
        lock (_lock)
        {
            localKeysSnapshot = _keys.Select(CloneKeyInternal).ToList();
        }
        // Maps server id to local key for linked keys only; if two local keys carry the same
        // server id, the later one in the list wins. The server map built next keeps the first
        // record per Id, because ToDictionary throws on a duplicate key.
        var localKeyByServerId = new Dictionary<int, SshKey>();
        foreach (var k in localKeysSnapshot)
        {
            var sid = k.ServerSshKeyId;
            if (sid.HasValue)
                localKeyByServerId[sid.Value] = k;
        }

        // Index by Id (not Fingerprint) — the authoritative per-key identity on server is its Id;
        // updatedAt is used as the change signal.
        var serverKeyById = serverKeys.DistinctBy(sk => sk.Id).ToDictionary(sk => sk.Id);

        // Collects every server id that has a Key-type sync entry. Phase 2 uses it to avoid
        // re-downloading a key that was synced before and then deleted locally, and Phase 5 uses
        // it to delete only keys that had been synced.
        var pendingServerIds = new HashSet<int>();
        foreach (var (_, entry) in syncState.Entries)
        {
            if (entry.Type == SshSyncEntryType.Key && entry.ServerKeyId is { } serverKeyId)
            {
                pendingServerIds.Add(serverKeyId);
            }
        }

        // One timestamp is shared by all entries and local UpdatedAt values written in this pass,
        // so a key stamped here has UpdatedAt equal to LastSyncedAt and does not count as a local
        // change next time.
        var now = DateTime.UtcNow;

        // Phase 1 — upload local-only keys
        foreach (var localKey in localKeysSnapshot.Where(k => !k.ServerSshKeyId.HasValue))
        {
            ct.ThrowIfCancellationRequested();
            // Only the Id is passed to the push; the live key is read back afterwards, and an
            // entry is recorded only if it now has a ServerSshKeyId.
            var key = new SshKey { Id = localKey.Id };
            var serverUpdatedAt = await PushKeyToServerAsync(key, ct);
            if (serverUpdatedAt != null)
            {
                // reload serverId from the locked key list
                SshKey? saved;
                lock (_lock) { saved = _keys.FirstOrDefault(k => k.Id == localKey.Id); }
                if (saved?.ServerSshKeyId is int serverId)
                {
                    syncState.Entries[localKey.Id] = new SshSyncEntry
                    {
                        ServerKeyId = serverId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = serverUpdatedAt.Value,
                        Type = SshSyncEntryType.Key
                    };
                }
            }
        }

        // Phase 2 — download server-only keys
        foreach (var serverKey in serverKeys)
        {
            ct.ThrowIfCancellationRequested();
            // Keys already linked locally are skipped, and so are ids that have a sync entry,
            // whatever their local state.
            if (localKeyByServerId.ContainsKey(serverKey.Id) || pendingServerIds.Contains(serverKey.Id))
                continue;

            // An empty private payload skips the key without writing an entry, so it is tried
            // again next cycle.
            var (privatePayload, passphrasePayload, needsReEncrypt) = await PullKeyPrivateAsync(serverKey.Id, serverKey.IsClientEncrypted, serverKey.IsPasswordProtected, ct);
            if (string.IsNullOrEmpty(privatePayload))
                continue;

            // Push re-encrypted blobs back to server when sync encryption mode changed
            if (needsReEncrypt && !_reEncryptFailedServerKeyIds.ContainsKey(serverKey.Id) && GetSyncPassword() is { } reEncPwd)
            {
                // Re-encryption is started without being awaited, and its continuation only logs a
                // fault; the download goes on with the payload already pulled. Ids listed in
                // _reEncryptFailedServerKeyIds, and calls made without a sync password, skip it.
                _ = ReEncryptKeyOnServerAsync(serverKey.Id, privatePayload, passphrasePayload, reEncPwd, ct).ContinueWith(
                    t => CoreDiagnostics.Log("SSH_SYNC", $"rencrypt task faulted key={serverKey.Id}: {t.Exception?.GetBaseException().Message}"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }

            // Create local key first, then link it to the server record.
            try
            {
                // A failure anywhere in this block is swallowed by the empty catch and leaves no
                // sync entry, so the server key still looks unknown next cycle and the download is
                // retried.
                var created = await CreateKeyAsync(SanitizeSyncName(serverKey.Name), privatePayload, serverKey.PublicKey, passphrasePayload);
                string? json = null;
                lock (_lock)
                {
                    var k = _keys.FirstOrDefault(k => k.Id == created.Id);
                    if (k != null)
                    {
                        k.ServerSshKeyId = serverKey.Id;
                        // The sync time is stored, so a server clock ahead of this one does not
                        // count as a local edit next cycle.
                        k.UpdatedAt = now;
                        // The JSON is serialized inside the lock so it matches the list at that
                        // instant, and FlushJson writes it after the lock is released; if the
                        // created key has already gone, nothing is written.
                        SerializeKeys(out json);
                    }
                }
                if (json != null) FlushJson(KeysPath, json);
                // When UpdatedAt is left at its default value, CreatedAt becomes the change
                // signal.
                var serverUpdatedAt = serverKey.UpdatedAt != default ? serverKey.UpdatedAt : serverKey.CreatedAt;
                syncState.Entries[created.Id] = new SshSyncEntry
                {
                    ServerKeyId = serverKey.Id,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = serverUpdatedAt,
                    Type = SshSyncEntryType.Key
                };
            }
            catch
            {
                // Skip on create error; will retry next cycle
            }
        }

        // Phase 3 — reconcile keys known on both sides
        foreach (var (serverId, localKey) in localKeyByServerId)
        {
            ct.ThrowIfCancellationRequested();
            // A linked key whose server record is missing is left to Phase 5.
            if (!serverKeyById.TryGetValue(serverId, out var serverKey)) continue;

            var serverUpdatedAt = serverKey.UpdatedAt != default ? serverKey.UpdatedAt : serverKey.CreatedAt;
            DateTime localUpdatedAt;
            lock (_lock)
            {
                localUpdatedAt = SafeToUtc(
                    _keys.FirstOrDefault(k => k.Id == localKey.Id)?.UpdatedAt ?? localKey.UpdatedAt);
            }
            // With no entry, both baselines are DateTime.MinValue, so any real timestamps count as
            // changes on both sides and the key goes through the conflict branch, where the local
            // copy is pushed.
            var lastSynced = syncState.Entries.GetValueOrDefault(localKey.Id);
            var lastServerKnown = SafeToUtc(lastSynced?.LastServerUpdatedAt ?? DateTime.MinValue);
            var lastSyncedAt = SafeToUtc(lastSynced?.LastSyncedAt ?? DateTime.MinValue);

            // Example: a key last synced at 10:00 with server stamp 09:58, edited locally at 10:03
            // while the server still reports 09:58, gives localChanged true and serverChanged
            // false, so the key is pushed.
            bool localChanged = localUpdatedAt > lastSyncedAt;
            bool serverChanged = serverUpdatedAt > lastServerKnown;

            // Neither side moved, but the entry is still rewritten so LastSyncedAt and the stored
            // server stamp advance.
            if (!localChanged && !serverChanged)
            {
                syncState.Entries[localKey.Id] = new SshSyncEntry
                {
                    ServerKeyId = serverId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = serverUpdatedAt,
                    Type = SshSyncEntryType.Key
                };
                continue;
            }

            if (localChanged && !serverChanged)
            {
                // If the push fails, the entry keeps its old times, so the same comparison repeats
                // next cycle.
                var pushId = new SshKey { Id = localKey.Id };
                var pushUpdatedAt = await PushKeyToServerAsync(pushId, ct);
                if (pushUpdatedAt != null)
                {
                    syncState.Entries[localKey.Id] = new SshSyncEntry
                    {
                        ServerKeyId = serverId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = pushUpdatedAt.Value,
                        Type = SshSyncEntryType.Key
                    };
                }
                continue;
            }

            if (serverChanged && !localChanged)
            {
                // The private payload may be empty here; the metadata is then still copied, but no
                // private secret is written.
                var (privatePayload, passphrasePayload, needsReEncrypt) = await PullKeyPrivateAsync(serverId, serverKey.IsClientEncrypted, serverKey.IsPasswordProtected, ct);
                // Push re-encrypted blobs back to server when sync encryption mode changed
                if (needsReEncrypt && !string.IsNullOrEmpty(privatePayload) && !_reEncryptFailedServerKeyIds.ContainsKey(serverId) && GetSyncPassword() is { } reEncPwd)
                {
                    _ = ReEncryptKeyOnServerAsync(serverId, privatePayload!, passphrasePayload, reEncPwd, ct).ContinueWith(
                        t => CoreDiagnostics.Log("SSH_SYNC", $"rencrypt task faulted key={serverId}: {t.Exception?.GetBaseException().Message}"),
                        TaskContinuationOptions.OnlyOnFaulted);
                }

                string? json = null;
                string? privateSecretName = null;
                string? passphraseSecretName = null;
                string? removeLegacyPassphraseName = null;
                // The secrets are encrypted before the live key is touched, so a failure leaves it
                // as it was and the server copy is still the newer one next cycle.
                var encryptedPrivate = SettingsService.Protect(privatePayload);
                var encryptedPassphrase = SettingsService.Protect(passphrasePayload);

                // Server metadata replaces the local fields. Existing secret names are reused, new
                // ones are built from the local Id, and they are only recorded here, with the
                // vault writes done after the lock.
                lock (_lock)
                {
                    var k = _keys.FirstOrDefault(k => k.Id == localKey.Id);
                    if (k != null)
                    {
                        k.Name = SanitizeSyncName(serverKey.Name);
                        k.PublicKey = serverKey.PublicKey;
                        k.KeyType = serverKey.KeyType;
                        k.Fingerprint = serverKey.Fingerprint;
                        k.UpdatedAt = now;

                        if (!string.IsNullOrEmpty(privatePayload))
                        {
                            privateSecretName = k.PrivateKeySecretName ?? $"ssh-key-private-{k.Id}";
                            k.PrivateKeySecretName = privateSecretName;
                        }

                        if (!string.IsNullOrEmpty(passphrasePayload))
                        {
                            passphraseSecretName = k.PassphraseSecretName ?? $"ssh-key-passphrase-{k.Id}";
                            k.PassphraseSecretName = passphraseSecretName;
                            k.HasPassphrase = true;
                        }
                        else if (k.HasPassphrase)
                        {
                            // Server no longer has a passphrase secret for this key
                            removeLegacyPassphraseName = k.PassphraseSecretName;
                            k.HasPassphrase = false;
                            k.PassphraseSecretName = null;
                        }

                        SerializeKeys(out json);
                    }
                }

                // Both secrets are stored with the values encrypted before the lock, each under
                // its own tag.
                if (privateSecretName != null)
                {
                    _vault.AddOrUpdate(new VaultEntry
                    {
                        Name = privateSecretName,
                        Category = VaultCategory.Ssh,
                        ValueProtected = encryptedPrivate,
                        Tags = new List<string> { "ssh-key" }
                    });
                }

                if (passphraseSecretName != null)
                {
                    _vault.AddOrUpdate(new VaultEntry
                    {
                        Name = passphraseSecretName,
                        Category = VaultCategory.Ssh,
                        ValueProtected = encryptedPassphrase,
                        Tags = new List<string> { "ssh-passphrase" }
                    });
                }

                if (removeLegacyPassphraseName != null)
                {
                    var removeEntry = _vault.GetByName(removeLegacyPassphraseName!);
                    if (removeEntry != null) _vault.Remove(removeEntry.Id);
                }

                if (json != null) FlushJson(KeysPath, json);

                // A key counts as having its private secret if one was written just now or its
                // earlier vault entry still exists.
                var hasPrivateSecret = privateSecretName != null
                    || (localKey.PrivateKeySecretName != null && _vault.GetByName(localKey.PrivateKeySecretName) != null);

                // Without a private secret the previous server stamp is kept, so the pull is
                // retried. Example: with a stored stamp of 10:00, a server stamp of 10:05, an
                // empty payload and no vault entry, 10:00 stays, and 10:05 > 10:00 triggers
                // another pull next cycle. Local UpdatedAt and LastSyncedAt both equal now, so no
                // local change is seen.
                var newLastServerUpdatedAt = hasPrivateSecret
                    ? serverUpdatedAt
                    : (syncState.Entries.TryGetValue(localKey.Id, out var e) ? e.LastServerUpdatedAt : DateTime.MinValue);

                syncState.Entries[localKey.Id] = new SshSyncEntry
                {
                    ServerKeyId = serverId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = newLastServerUpdatedAt,
                    Type = SshSyncEntryType.Key
                };
                continue;
            }

            {
                // Reached only when both sides changed; the user is told through OnSyncError
                // before the push.
                CoreDiagnostics.Log("SSH_SYNC", $"CONFLICT: Sync conflict on key '{localKey.Name}' — local changes kept, server changes (including any private key updates) discarded (server name='{serverKey.Name}', server updated={serverUpdatedAt:O})");
                OnSyncError?.Invoke($"Sync conflict on key '{localKey.Name}' — local changes kept, server changes (including any private key updates) discarded");

                // Convention: local wins. Push current local state unconditionally.
                var pushKey = new SshKey { Id = localKey.Id };
                // If this push fails, the entry stays as it was and the same conflict is reported
                // again next cycle.
                var pushUpdatedAt = await PushKeyToServerAsync(pushKey, ct);
                if (pushUpdatedAt.HasValue)
                {
                    syncState.Entries[localKey.Id] = new SshSyncEntry
                    {
                        ServerKeyId = serverId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = pushUpdatedAt.Value,
                        Type = SshSyncEntryType.Key
                    };
                }
            }
        }

        // Phase 4 — propagate local key deletions to the server
        var localSshKeysWithServerId = syncState.Entries
            .Where(e => e.Value.Type == SshSyncEntryType.Key)
            .ToList();

        // The entries are copied to a list first because the loop removes items from
        // syncState.Entries, and changing a dictionary while enumerating it throws.
        foreach (var (localId, entry) in localSshKeysWithServerId)
        {
            ct.ThrowIfCancellationRequested();

            // Entries without a server id are left alone.
            if (!entry.ServerKeyId.HasValue) continue;

            bool localPresent;
            lock (_lock)
            {
                localPresent = _keys.Any(k => k.Id == localId);
            }
            // Presence is checked against the live _keys rather than the snapshot, so a key
            // created during this pass is not treated as deleted.
            if (localPresent) continue;

            // Gone on both sides - just forget the sync entry
            if (!serverKeyById.ContainsKey(entry.ServerKeyId.Value))
            {
                syncState.Entries.Remove(localId);
                continue;
            }

            // Key deleted locally - delete on server
            bool deleted = await DeleteKeyFromServerAsync(entry.ServerKeyId.Value, ct);
            // A failed delete keeps the entry, so the deletion is attempted again next cycle.
            if (deleted) syncState.Entries.Remove(localId);
        }

        // Phase 5 — remove local keys deleted on the server, unless connections still use them
        foreach (var local in localKeysSnapshot)
        {
            ct.ThrowIfCancellationRequested();

            // Only keys that are linked, missing from the server's list and backed by a sync entry
            // qualify; a linked key with no entry stays untouched.
            if (!local.ServerSshKeyId.HasValue
                || serverKeyById.ContainsKey(local.ServerSshKeyId.Value)
                || !pendingServerIds.Contains(local.ServerSshKeyId.Value))
                continue;

            string? json = null;
            SshKey? kToSave = null;
            var dependentsPresent = false;
            lock (_lock)
            {
                var localCurrent = _keys.FirstOrDefault(k => k.Id == local.Id);
                if (localCurrent != null)
                {
                    // A key still referenced by a connection's SshKeyId is kept along with its
                    // sync entry, so the check repeats next cycle.
                    var dependentConnections = _connections.Where(c => c.SshKeyId == localCurrent.Id).ToList();
                    if (dependentConnections.Count > 0)
                    {
                        dependentsPresent = true;
                    }
                    else
                    {
                        kToSave = localCurrent;
                        _keys.Remove(localCurrent);
                        SerializeKeys(out json);
                    }
                }
            }

            if (dependentsPresent)
                continue;

            if (json != null) FlushJson(KeysPath, json);

            if (kToSave != null)
            {
                // Vault removal errors are swallowed, so a leftover secret neither stops the loop
                // nor keeps the sync entry.
                if (kToSave.PrivateKeySecretName != null)
                {
                    try
                    {
                        var entry = _vault.GetByName(kToSave.PrivateKeySecretName);
                        if (entry != null) _vault.Remove(entry.Id);
                    }
                    catch { }
                }
                if (kToSave.PassphraseSecretName != null)
                {
                    try
                    {
                        var entry = _vault.GetByName(kToSave.PassphraseSecretName);
                        if (entry != null) _vault.Remove(entry.Id);
                    }
                    catch { }
                }
            }

            // The entry is dropped even when the key had already left _keys, so its server id no
            // longer counts as pending.
            syncState.Entries.Remove(local.Id);
        }
    }

    // endregion
}
