using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Important: SSH/key index can be updated on more than one thread (sync timer, Dispatcher, HTTP from cloud).
/// Use <see cref="_lock"/> whenever you iterate or swap <see cref="_keys"/> / <see cref="_connections"/>.
/// </summary>
public partial class SshClientService : IDisposable
{
    // =========================================================================
    //  Sync helpers
    // =========================================================================

    /// <summary>
    /// Returns current disposal cancellation token if synchronization is permitted.
    /// </summary>
    private bool TryGetSyncToken(out CancellationToken ct)
    {
        // Checking _disposed and reading the token under the same lock as Dispose means the token
        // is always read before Dispose can dispose _disposeCts, because Dispose sets _disposed
        // under that lock first.
        ct = default;
        if (!IsSyncEnabled) return false;
        lock (_lock)
        {
            if (_disposed) return false;
            ct = _disposeCts.Token;
        }
        return true;
    }

    /// <summary>
    /// Fire-and-forget: push a single key to the server.
    /// Swallows all exceptions — sync will retry on next SyncSshWithServerAsync.
    /// </summary>
    private void OptimisticPushKey(string keyId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        // CancellationToken.None makes the body always run, so cancellation surfaces inside the
        // try and is handled there.
        _ = Task.Run(async () =>
        {
            try
            {
                // The key is looked up when the task runs, so the latest copy is pushed, and
                // nothing is pushed if it was removed in the meantime.
                var key = _keys.FirstOrDefault(k => k.Id == keyId);
                if (key != null)
                    await PushKeyToServerAsync(key, ct);
            }
            catch (OperationCanceledException) { /* Normal shutdown */ }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SSH_SYNC", $"OptimisticPushKey failed for {keyId}: {ex}");
            }
        }, CancellationToken.None).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Fire-and-forget: push a single connection to the server.
    /// Swallows all exceptions — sync will retry on next SyncSshWithServerAsync.
    /// </summary>
    private void OptimisticPushConnection(string connectionId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
                if (conn != null)
                    await PushConnectionToServerAsync(conn, ct);
            }
            catch (OperationCanceledException) { /* Normal shutdown */ }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("SSH_SYNC", $"OptimisticPushConnection failed for {connectionId}: {ex}");
            }
        }, CancellationToken.None).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OptimisticDeleteKey(int serverKeyId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Failures are ignored here. A later full sync is the only other path for this
                // delete.
                await DeleteKeyFromServerAsync(serverKeyId, ct);
            }
            catch (OperationCanceledException) { /* Normal shutdown */ }
            catch { /* swallowed */ }
        }, CancellationToken.None).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OptimisticDeleteConnection(int serverConnectionId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await DeleteConnectionFromServerAsync(serverConnectionId, ct);
            }
            catch (OperationCanceledException) { /* Normal shutdown */ }
            catch { /* swallowed */ }
        }, CancellationToken.None).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    // =========================================================================
    //  Sync state persistence
    // =========================================================================

    private SshSyncState LoadSyncState()
    {
        // A missing file is a first run, not an error.
        if (!File.Exists(SyncStatePath)) return new SshSyncState();
        try
        {
            // A file holding JSON null also yields a fresh state.
            return JsonSerializer.Deserialize<SshSyncState>(File.ReadAllText(SyncStatePath), JsonDefaults.Options)
                   ?? new SshSyncState();
        }
        catch (Exception)
        {
            // Preserve corrupt state for forensics rather than silently deleting.
            try
            {
                // The UTC timestamp has one-second resolution, so two corrupt files in the same
                // second leave only the later backup.
                var backup = SyncStatePath + $".corrupt.{DateTime.UtcNow:yyyyMMddHHmmss}";
                // Moving the file aside stops the next load from failing on the same content.
                File.Move(SyncStatePath, backup, overwrite: true);
            }
            catch { /* Move failed; continue with fresh state */ }
            return new SshSyncState();
        }
    }

    /// <summary>
    /// Persists sync state atomically. Throws on disk failure so the caller can
    /// decide whether to skip downstream sync — losing sync state while continuing
    /// produces duplicate keys / connections on the next run.
    /// </summary>
    private void SaveSyncState(SshSyncState state)
    {
        try
        {
            var json = JsonSerializer.Serialize(state, JsonDefaults.Options);
            FileHelper.AtomicWrite(SyncStatePath, json);
        }
        catch (Exception)
        {
            // Rethrow — caller must abort to avoid duplicate sync state.
            throw;
        }
    }

    /// <summary>
    /// Full bidirectional sync between local ssh-keys.json / ssh-connections.json and the cloud API.
    /// </summary>
    public async Task SyncSshWithServerAsync(CancellationToken ct = default)
    {
        // Read once so the null check and IsAuthenticated use the same instance.
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated)
        {
            CoreDiagnostics.Log("SSH_SYNC", "SKIP: CloudAuth not authenticated");
            return;
        }

        // If a sync is already in flight, skip this round.
        if (!await _syncSemaphore.WaitAsync(0, ct))
        {
            CoreDiagnostics.Log("SSH_SYNC", "SKIP: sync already running");
            return;
        }

        // The try starts only after a successful acquire, so Release runs only for a slot this
        // call actually holds, including on the early return after a failed save.
        try
        {
            var hasSyncPassword = GetSyncPassword() != null;
            CoreDiagnostics.Log("SSH_SYNC", $"START: hasVaultData={_vault.HasReceivedCloudData}, syncPasswordExists={hasSyncPassword}");

            // Clear tracking of failed re-encryptions at the start of each sync round
            // so we retry decryption if the sync password changed or was just set.
            _reEncryptFailedServerKeyIds.Clear();

            var syncState = LoadSyncState();

            // Phase 1: Keys (must sync first — connections reference key IDs)
            await SyncKeysAsync(syncState, ct);

            // Critical — if sync state save fails after key sync, we MUST NOT
            // proceed to connection sync. Otherwise keys exist locally but have no
            // ServerSshKeyId mapping, causing connections to fall back to "delete+recreate"
            // on next sync → duplicate keys on the server.
            try
            {
                SaveSyncState(syncState);
            }
            catch (Exception stateEx)
            {
                OnSyncError?.Invoke("Key sync state save failed — skipping connection sync to avoid duplicates: " + stateEx.Message);
                return;
            }

            // Checked only after the key state is saved, so cancelling here keeps the key mappings
            // for the next run.
            ct.ThrowIfCancellationRequested();

            // Phase 2: Connections (reference local and server key IDs)
            try
            {
                await SyncConnectionsAsync(syncState, ct);
            }
            finally
            {
                // Save state after phase 2 regardless of failure, so partial progress
                // (e.g., 1 of 3 connections synced) isn't lost on next run.
                // Loss of this save means next startup tries to re-sync those same connections.
                try
                {
                    SaveSyncState(syncState);
                }
                catch (Exception stateEx)
                {
                    OnSyncError?.Invoke("Sync state save failed: " + stateEx.Message);
                }
            }

            int localKeyCount, localConnCount;
            // The counts are read under the lock because other threads may swap these collections.
            lock (_lock)
            {
                localKeyCount = _keys.Count;
                localConnCount = _connections.Count;
            }
            CoreDiagnostics.Log("SSH_SYNC", $"DONE: local keys={localKeyCount}, local connections={localConnCount}");
        }
        finally
        {
            // ObjectDisposedException possible if Dispose called while sync in progress
            try { _syncSemaphore.Release(); } catch (ObjectDisposedException) { /* disposed */ }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Set before cancelling, so TryGetSyncToken stops handing out tokens before the source
            // is cancelled and disposed.
            _disposed = true;
        }
        // Cancel comes before Dispose so background pushes and deletes already holding the token
        // end as OperationCanceledException.
        try { _disposeCts.Cancel(); } catch { }
        try { _disposeCts.Dispose(); } catch { }
        try { _syncSemaphore.Dispose(); } catch (ObjectDisposedException) { }
        // Dispose TOFU-related semaphores to avoid resource leak
        foreach (var key in _tofuLocks.Keys.ToList())
        {
            if (_tofuLocks.TryRemove(key, out var sem))
            {
                sem.Dispose();
            }
        }
    }

    /// <summary>
    /// One day is 864000000000 ticks (10,000,000 per second × 86,400). Values within a day of
    /// DateTime.MinValue, such as default(DateTime), map to MinValue instead of being shifted by
    /// the local offset. Unspecified kinds are converted as local time.
    /// </summary>
    private static DateTime SafeToUtc(DateTime dt)
    {
        if (dt.Kind == DateTimeKind.Utc) return dt;
        if (dt.Ticks < 864000000000L) return DateTime.MinValue;
        return dt.ToUniversalTime();
    }

    // =========================================================================
    //  DTOs for server communication
    // =========================================================================

    // Favorite folders and SFTP shortcuts of a connection as exchanged with the server.
    public class FavoritesSyncEntry
    {
        public List<SshFavoriteFolder> FavoriteFolders { get; set; } = new();
        public List<SftpFavorite> SftpFavorites { get; set; } = new();
    }

    private class KeyExportResponse
    {
        public string? EncryptedPrivateKey { get; set; }
        public string? EncryptedPassphrase { get; set; }
    }

    public class ShareRecipient
    {
        public string UserId { get; set; } = "";
        public string Email { get; set; } = "";
    }
}
