/*
 * Runs one pass of SSH key sync between the in-memory key list and the server, driven by per-key
 * timestamps kept in the sync state. It fetches the server list, takes a cloned snapshot of the
 * local keys under the lock, and then works through the keys in order: it pushes local keys that
 * have no server id, imports server keys it does not know, reconciles keys present on both sides,
 * deletes on the server any tracked keys removed locally, and finally drops local keys whose
 * server row has vanished. Live keys are changed and serialized inside the lock, while the JSON
 * file and the vault are written after the lock is released. The method updates syncState.Entries
 * in place, keyed by local key id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    #region Key sync — fetch server keys fresh + pull into local secret store

    // ─────────────────────────────────────────────────────────────────────
    // PERIODIC KEY-SYNC LOOP.
    //
    // Upsert, never delete on pull.
    //
    // Conflict rule:
    //   • only server changed → pull / overwrite local
    //   • only local changed  → push to CRM
    //   • neither changed     → just record the sync state
    //   • both changed        → report a conflict, keep local and push it
    // ─────────────────────────────────────────────────────────────────────
    private async Task DoPullOnlyAsync(SshSyncState syncState, CancellationToken ct)
    {
        // ── 1. Pull fresh server state ───────────────────────────────
        var serverKeys = await PullKeysFromServerAsync(ct);
        // A null result means the pull failed. Throwing here stops the pass before any local
        // change, so a failed fetch can never look like an empty server list and cause deletions.
        if (serverKeys == null)
        {
            CoreDiagnostics.Log("SSH_SYNC", "ABORT key sync: pull from server failed");
            throw new HttpRequestException("Failed to pull SSH keys from server");
        }
        CoreDiagnostics.Log("SSH_SYNC", $"Keys from server: {serverKeys.Count}");
        // Cancellation at this point returns quietly, because nothing has changed yet. Later loops
        // throw instead, since by then some work may be half done.
        if (ct.IsCancellationRequested) return;

        // ── 2. Local snapshot ────────────────────────────────────────
        List<SshKey> local;
        // Clones are taken so that the loops below can await network calls without holding the
        // lock or seeing the list change underneath them.
        lock (_lock) local = _keys.Select(CloneKeyInternal).ToList();

        // Only keys that already have a server id are indexed here. If two local keys share a
        // server id, the later one in the list overwrites the earlier.
        var localById = new Dictionary<int, SshKey>();
        foreach (var k in local)
            if (k.ServerSshKeyId is not null)
                localById[k.ServerSshKeyId.Value] = k;
        // DistinctBy keeps the first server row for each Id, so ToDictionary cannot throw on a
        // duplicate key from the server.
        var serverById = serverKeys.DistinctBy(sk => sk.Id).ToDictionary(sk => sk.Id);
        // These are server ids the sync state already tracks. Step 4 uses them to avoid
        // re-importing keys that were deleted locally, and step 7 uses them to tell an orphan
        // apart from a key that was never synced.
        var trackedServerIds = new HashSet<int>();
        foreach (var (_, entry) in syncState.Entries)
            if (entry.Type == SshSyncEntryType.Key && entry.ServerKeyId is not null)
                trackedServerIds.Add(entry.ServerKeyId.Value);

        // Stamp for records we touch.
        var now = DateTime.UtcNow;

        // ── 3. New keys (local with no ServerSshKeyId) → push to server ──
        foreach (var localKey in local.Where(k => k.ServerSshKeyId is null))
        {
            ct.ThrowIfCancellationRequested();
            // Only the local Id is placed on the push object.
            var push = new SshKey { Id = localKey.Id };
            var payload = await PushKeyToServerAsync(push, ct);
            if (payload is { } pushedAt)
            {
                // The live list is read again after the push, so an entry is recorded only when
                // the live key has a server id by then.
                int? serverKeyIdOrNull;
                lock (_lock)
                    serverKeyIdOrNull = _keys.FirstOrDefault(k => k.Id == localKey.Id)?.ServerSshKeyId;
                if (serverKeyIdOrNull is { } serverKeyId)
                    syncState.Entries[localKey.Id] = new SshSyncEntry
                    {
                        ServerKeyId = serverKeyId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = pushedAt,
                        Type = SshSyncEntryType.Key,
                    };
            }
        }

        // ── 4. Server keys not known locally → pull ──────────────────
        foreach (var serverKey in serverKeys)
        {
            ct.ThrowIfCancellationRequested();
            // A tracked id with no local key means the key was deleted locally. Step 6 then
            // deletes it on the server, so it must not be pulled back here.
            if (localById.ContainsKey(serverKey.Id) || trackedServerIds.Contains(serverKey.Id)) continue; // already have it

            var (privateKey, passphraseHint, isEncrypted) = await PullKeyPrivateAsync(
                serverKey.Id, serverKey.IsClientEncrypted, serverKey.IsPasswordProtected, ct);

            // If no private key is returned, nothing is created and no entry is written, so the
            // key is tried again next tick.
            if (string.IsNullOrEmpty(privateKey)) continue;

            // Server ids already listed in _reEncryptFailedServerKeyIds are skipped. The
            // re-encrypt call runs without being awaited, and a fault is only logged, so the
            // import below goes ahead either way.
            if (isEncrypted && !_reEncryptFailedServerKeyIds.ContainsKey(serverKey.Id))
            {
                var pwd = GetSyncPassword();
                if (pwd != null)
                    _ = ReEncryptKeyOnServerAsync(serverKey.Id, privateKey, passphraseHint, pwd, ct)
                        .ContinueWith(t => CoreDiagnostics.Log("SSH_SYNC",
                            $"Re-encrypt failed for server key {serverKey.Id}: {t.Exception?.GetBaseException().Message}"),
                            TaskContinuationOptions.OnlyOnFaulted);
            }

            try
            {
                // The key is created from the sanitized server name, the private key and the
                // passphrase hint. If it throws, the catch below means no entry is written for
                // this key.
                var created = await CreateKeyAsync(SanitizeSyncName(serverKey.Name), privateKey, serverKey.PublicKey, passphraseHint);
                string? replaceSavedKeysJson = null;
                lock (_lock)
                {
                    var myKey = _keys.FirstOrDefault(k => k.Id == created.Id);
                    if (myKey != null)
                    {
                        myKey.ServerSshKeyId = serverKey.Id;
                        // The local time is set to the sync time. This keeps the key from counting
                        // as locally edited next tick, because the entry's LastSyncedAt is now.
                        myKey.UpdatedAt = now;
                        // The list is serialized while the lock is held, giving a consistent
                        // snapshot. The file write happens after the lock is released.
                        SerializeKeys(out replaceSavedKeysJson);
                    }
                }
                if (replaceSavedKeysJson != null) FlushJson(KeysPath, replaceSavedKeysJson);
                // Falls back to CreatedAt when the server never set UpdatedAt. For example,
                // UpdatedAt = default and CreatedAt = 09:00 gives 09:00.
                var createdServerUpdatedAt = serverKey.UpdatedAt != default ? serverKey.UpdatedAt : serverKey.CreatedAt;
                syncState.Entries[created.Id] = new SshSyncEntry
                {
                    ServerKeyId = serverKey.Id,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = createdServerUpdatedAt,
                    Type = SshSyncEntryType.Key,
                };
            }
            catch { /* periodic sync will retry on next tick */ }
        }

        // ── 5. Existing keys (both local & server) → compare + resolve ──
        foreach (var (serverId, localKey) in localById)
        {
            ct.ThrowIfCancellationRequested();
            // A key whose server row is missing is left alone here. Step 7 decides whether it is
            // an orphan.
            if (!serverById.TryGetValue(serverId, out var serverKey)) continue;
            var serverUpdatedAt = serverKey.UpdatedAt != default
                ? serverKey.UpdatedAt : serverKey.CreatedAt;
            // Compare against the live key's UpdatedAt, not the snapshot.
            DateTime localUpdatedAt;
            // The live UpdatedAt is read because a user edit made after the snapshot must still
            // count as local dirty.
            lock (_lock)
                localUpdatedAt = SafeToUtc(_keys
                    .FirstOrDefault(k => k.Id == localKey.Id)?.UpdatedAt
                    ?? localKey.UpdatedAt);
            syncState.Entries.TryGetValue(localKey.Id, out var prevEntry);
            // When there is no previous entry, both baselines become MinValue. Any real timestamp
            // then marks both sides dirty, which sends the key down the conflict path.
            var prevServerUpdatedAt = SafeToUtc(prevEntry?.LastServerUpdatedAt ?? DateTime.MinValue);
            var prevSyncedAt = SafeToUtc(prevEntry?.LastSyncedAt ?? DateTime.MinValue);

            // For example, with LastSyncedAt 10:00, local UpdatedAt 10:05, server UpdatedAt 09:50
            // and LastServerUpdatedAt 09:50, only localDirty is true, so the key is pushed.
            var localDirty = localUpdatedAt > prevSyncedAt;
            var serverDirty = serverUpdatedAt > prevServerUpdatedAt;

            if (!localDirty && !serverDirty)
            {
                // Neither side changed, so only the baselines are refreshed to now and to the
                // current server time.
                syncState.Entries[localKey.Id] = new SshSyncEntry
                {
                    ServerKeyId = serverId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = serverUpdatedAt,
                    Type = SshSyncEntryType.Key,
                };
                continue;
            }

            if (localDirty && !serverDirty)
            {
                // Local is newer — push.
                var serverKeyForPush = new SshKey { Id = localKey.Id };
                // The entry is written only when the push returns a server time. If it returns
                // nothing, the key stays local dirty and is pushed again next tick.
                var pushedAt = await PushKeyToServerAsync(serverKeyForPush, ct);
                if (pushedAt is { } newSrvAt)
                    syncState.Entries[localKey.Id] = new SshSyncEntry
                    {
                        ServerKeyId = serverId,
                        LastSyncedAt = now,
                        LastServerUpdatedAt = newSrvAt,
                        Type = SshSyncEntryType.Key,
                    };
                continue;
            }

            if (serverDirty && !localDirty)
            {
                // Server is newer — pull both metadata and private key (if present).
                var (privKeyClear, passphraseHint, isEncrypted) = await PullKeyPrivateAsync(serverId, serverKey.IsClientEncrypted, serverKey.IsPasswordProtected, ct);
                // This mirrors step 4. A returned key that was encrypted gets a background
                // re-encrypt, unless earlier attempts for this id are already recorded as failed.
                if (isEncrypted && !string.IsNullOrEmpty(privKeyClear)
                    && !_reEncryptFailedServerKeyIds.ContainsKey(serverId))
                {
                    var pwd = GetSyncPassword();
                    if (pwd != null)
                        _ = ReEncryptKeyOnServerAsync(serverId, privKeyClear, passphraseHint, pwd, ct)
                            .ContinueWith(t => CoreDiagnostics.Log("SSH_SYNC",
                                $"Re-encrypt failed for server key {serverId}: {t.Exception?.GetBaseException().Message}"),
                                TaskContinuationOptions.OnlyOnFaulted);
                }

                string? replaceSavedKeysJson = null;
                string? privateSecretName = null;
                string? passphraseSecretKeyText = null;
                string? stalePassphraseSecretName = null;

                // The secrets are encrypted before the live key is touched. Skipping here changes
                // nothing and writes no sync entry, so the server copy still counts as newer and is
                // pulled again next tick.
                var encPK = "";
                var encPH = "";
                // TryProtect runs before the lock is taken, so a failure leaves the key, the vault
                // and the sync entry all untouched.
                if (!string.IsNullOrEmpty(privKeyClear) && !SettingsService.TryProtect(privKeyClear, out encPK))
                {
                    CoreDiagnostics.Log("SSH_SYNC", $"Failed to encrypt synced SSH private key of '{localKey.Name}' — skipping this key, will retry next sync.");
                    continue;
                }
                if (!string.IsNullOrEmpty(passphraseHint) && !SettingsService.TryProtect(passphraseHint, out encPH))
                {
                    CoreDiagnostics.Log("SSH_SYNC", $"Failed to encrypt synced SSH key passphrase of '{localKey.Name}' — skipping this key, will retry next sync.");
                    continue;
                }

                lock (_lock)
                {
                    var myKey = _keys.FirstOrDefault(k => k.Id == localKey.Id);
                    if (myKey != null)
                    {
                        // Metadata is always overwritten from the server. Setting UpdatedAt to now
                        // keeps this change from counting as a local edit next tick.
                        myKey.Name = SanitizeSyncName(serverKey.Name);
                        myKey.PublicKey = serverKey.PublicKey;
                        myKey.KeyType = serverKey.KeyType;
                        myKey.Fingerprint = serverKey.Fingerprint;
                        myKey.UpdatedAt = now;

                        if (!string.IsNullOrEmpty(privKeyClear))
                        {
                            // Server supplied a fresh private key blob — overwrite local.
                            privateSecretName = myKey.PrivateKeySecretName ?? $"ssh-key-private-{myKey.Id}";
                            myKey.PrivateKeySecretName = privateSecretName;
                        }
                        if (!string.IsNullOrEmpty(passphraseHint))
                        {
                            passphraseSecretKeyText = myKey.PassphraseSecretName ?? $"ssh-key-passphrase-{myKey.Id}";
                            myKey.PassphraseSecretName = passphraseSecretKeyText;
                            myKey.HasPassphrase = true;
                        }
                        else if (myKey.HasPassphrase && !string.IsNullOrEmpty(privKeyClear))
                        {
                            // Server no longer has a passphrase — clear stale vault secret.
                            stalePassphraseSecretName = myKey.PassphraseSecretName;
                            myKey.HasPassphrase = false;
                            myKey.PassphraseSecretName = null;
                        }

                        SerializeKeys(out replaceSavedKeysJson);
                    }
                }

                if (privateSecretName != null)
                {
                    // Vault writes happen after the lock is released, using the values that were
                    // encrypted above.
                    _vault.AddOrUpdate(new VaultEntry
                    {
                        Name           = privateSecretName,
                        Category       = VaultCategory.Ssh,
                        ValueProtected = encPK,
                        Tags           = new List<string> { "ssh-key" },
                    });
                }
                if (passphraseSecretKeyText != null)
                {
                    _vault.AddOrUpdate(new VaultEntry
                    {
                        Name           = passphraseSecretKeyText,
                        Category       = VaultCategory.Ssh,
                        ValueProtected = encPH,
                        Tags           = new List<string> { "ssh-passphrase" },
                    });
                }
                if (stalePassphraseSecretName != null)
                {
                    // The old passphrase secret is looked up by its name before removal, because
                    // Remove takes the vault id.
                    var oldPassphraseSecret = _vault.GetByName(stalePassphraseSecretName);
                    if (oldPassphraseSecret != null)
                        _vault.Remove(oldPassphraseSecret.Id);
                }

                if (replaceSavedKeysJson != null)
                    FlushJson(KeysPath, replaceSavedKeysJson);

                // The new server time is recorded only if the private key is known to be stored,
                // either written just now or already in the vault. Otherwise the previous server
                // baseline is kept, so the server still counts as newer and the private key is
                // pulled again next tick.
                var idempotent = privateSecretName != null
                    || (localKey.PrivateKeySecretName != null && _vault.GetByName(localKey.PrivateKeySecretName) != null);
                syncState.Entries[localKey.Id] = new SshSyncEntry
                {
                    ServerKeyId = serverId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = idempotent ? serverUpdatedAt : (syncState.Entries.TryGetValue(localKey.Id, out var prevE) ? prevE.LastServerUpdatedAt : DateTime.MinValue),
                    Type = SshSyncEntryType.Key,
                };
                continue;
            }

            // Both sides edited since last sync — keep local and push it.
            string conflictMsg = $"Sync conflict on key '{localKey.Name}' — local changes kept, server changes (including any private key updates) discarded (server name='{serverKey.Name}', server updated={serverUpdatedAt:O})";
            // Both sides changed. The full details go to the log, a shorter message goes to
            // OnSyncError subscribers, and the local copy is pushed.
            CoreDiagnostics.Log("SSH_SYNC", $"CONFLICT: {conflictMsg}");
            OnSyncError?.Invoke($"Sync conflict on key '{localKey.Name}' — local changes kept, server changes (including any private key updates) discarded");

            var conflictPush = new SshKey { Id = localKey.Id };
            var conflictPushedAt = await PushKeyToServerAsync(conflictPush, ct);
            // As with a normal push, the conflict is marked as resolved only if the push returns a
            // server time.
            if (conflictPushedAt is { } conflictSrvAt)
                syncState.Entries[localKey.Id] = new SshSyncEntry
                {
                    ServerKeyId = serverId,
                    LastSyncedAt = now,
                    LastServerUpdatedAt = conflictSrvAt,
                    Type = SshSyncEntryType.Key,
                };
        }

        // ── 6. Tracked keys deleted locally → delete on server ───────
        foreach (var (localId, entry) in syncState.Entries.Where(e => e.Value.Type == SshSyncEntryType.Key).ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (entry.ServerKeyId is null) continue;
            bool stillHasLocal;
            lock (_lock) stillHasLocal = _keys.Any(k => k.Id == localId);
            if (stillHasLocal) continue;
            // If the server row is already gone, there is nothing to delete, so only the tracker
            // entry is dropped.
            if (!serverById.ContainsKey(entry.ServerKeyId.Value))
            {
                // Gone on both sides — just drop the tracker entry.
                syncState.Entries.Remove(localId);
                continue;
            }
            var deleted = await DeleteKeyFromServerAsync(entry.ServerKeyId.Value, ct);
            // The entry is kept when the delete fails, so the delete is tried again next tick.
            if (deleted)
                syncState.Entries.Remove(localId);
        }

        // ── 7. Orphan sweep ──────────────────────────────────────────
        // A tracked local key whose server row is gone was deleted by another
        // peer; remove it locally unless a connection still uses it.
        foreach (var localKey in local)
        {
            ct.ThrowIfCancellationRequested();
            if (localKey.ServerSshKeyId is null) continue;
            if (serverById.ContainsKey(localKey.ServerSshKeyId.Value)) continue;
            // A key whose server id was never tracked is skipped, because it cannot be shown to
            // have been deleted elsewhere.
            if (!trackedServerIds.Contains(localKey.ServerSshKeyId.Value)) continue;

            string? keysJsonToClear = null;
            SshKey? localKeyToDelete = null;
            bool inUse = false;
            lock (_lock)
            {
                var current = _keys.FirstOrDefault(k => k.Id == localKey.Id);
                if (current is not null)
                {
                    // A key that any connection still references is kept, together with its sync
                    // entry, so the check runs again on the next pass.
                    if (_connections.Where(c => c.SshKeyId == current.Id).ToList().Count > 0)
                        inUse = true;
                    else
                    {
                        localKeyToDelete = current;
                        // The key is removed and serialized while the lock is held. Its vault
                        // secrets are removed afterwards, outside the lock.
                        _keys.Remove(current);
                        SerializeKeys(out keysJsonToClear);
                    }
                }
            }
            if (inUse) continue;

            if (keysJsonToClear is not null) FlushJson(KeysPath, keysJsonToClear);
            if (localKeyToDelete != null)
            {
                if (localKeyToDelete.PrivateKeySecretName != null)
                {
                    try
                    {
                        // Vault errors are swallowed, so a missing or failing secret lookup does
                        // not stop the rest of the sweep.
                        var pkSecret = _vault.GetByName(localKeyToDelete.PrivateKeySecretName);
                        if (pkSecret != null) _vault.Remove(pkSecret.Id);
                    }
                    catch { }
                }
                if (localKeyToDelete.PassphraseSecretName != null)
                {
                    try
                    {
                        var phSecret = _vault.GetByName(localKeyToDelete.PassphraseSecretName);
                        if (phSecret != null) _vault.Remove(phSecret.Id);
                    }
                    catch { }
                }
            }
            // The tracker entry is removed even when the key had already left the live list, which
            // makes an earlier removal final.
            syncState.Entries.Remove(localKey.Id);
        }
    }

    #endregion
}
