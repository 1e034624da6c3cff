/*
 * Synchronises SSH keys and connections with a cloud server, persists the sync bookkeeping on disk
 * and tears the service down. The optimistic push and delete helpers take a cancellation token
 * from TryGetSyncToken, which is tied to _disposeCts, and run in the background, swallowing their
 * errors. SyncSshWithServerAsync runs one sync at a time behind a semaphore. It loads the saved
 * state, syncs keys, saves the state, then syncs connections and saves again. Dispose sets
 * _disposed under the shared lock and then cancels that token, so background work stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    // ── Server sync helpers ──
    private async Task ReEncryptKeyOnServerAsync(int serverId, string privateKey, string? passphrase, string syncPassword, CancellationToken ct = default)
    {
        // Copying the field to a local means the null check and the request use the same instance,
        // even if the field is replaced meanwhile.
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return;
        try
        {
            var encPrivate = EncryptWithPassword(privateKey, syncPassword);
            // A null passphrase is sent as null rather than encrypted.
            var encPass = passphrase != null ? EncryptWithPassword(passphrase, syncPassword) : null;
            var reEncBody = new { encryptedPrivateKey = encPrivate, encryptedPassphrase = encPass };
            var reEncReq = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Patch, $"{SshApiBase}/keys/{serverId}/reencrypt");
            reEncReq.Content = new StringContent(JsonSerializer.Serialize(reEncBody, JsonDefaults.Options), Encoding.UTF8, "application/json");
            using var resp = await ShareHttp.SendAsync(reEncReq, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // A rejected request records the server id in _reEncryptFailedServerKeyIds, which
                // is used as a set and cleared at the start of each full sync.
                _reEncryptFailedServerKeyIds.TryAdd(serverId, 0);
            }
        }
        catch (OperationCanceledException) { /* expected on shutdown */ }
        catch (Exception)
        {
            // Any other failure is recorded the same way; only cancellation leaves no record.
            _reEncryptFailedServerKeyIds.TryAdd(serverId, 0);
        }
    }

    private async Task<bool> DeleteKeyFromServerAsync(int serverId, CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        // Not being signed in returns false without raising OnSyncError; a rejected request or an
        // exception raises it before returning false.
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) return false;
        try
        {
            var req = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Delete, $"{SshApiBase}/keys/{serverId}");
            using var resp = await ShareHttp.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var error = $"DeleteKey failed: {(int)resp.StatusCode}";
                OnSyncError?.Invoke(error);
                return false;
            }
            return true;
        }
        catch (Exception ex) { OnSyncError?.Invoke($"DeleteKey error: {ex.Message}"); return false; }
    }

    /// <summary>
    /// Returns false when sync is off or the service is disposed. Because Dispose sets _disposed
    /// under the same lock before disposing _disposeCts, a token read here is never from a disposed
    /// source.
    /// </summary>
    private bool TryGetSyncToken(out CancellationToken ct)
    {
        ct = default;
        if (!IsSyncEnabled) return false;
        lock (_lock)
        {
            if (_disposed) return false;
            ct = _disposeCts.Token;
        }
        return true;
    }

    private void OptimisticPushKey(string keyId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        // Fire-and-forget: the OnlyOnFaulted continuation observes any fault so nothing surfaces
        // as an unobserved task exception.
        Task.Run(async () =>
        {
            SshKey? key;
            // The key is looked up by id when the task runs, so its current state is pushed; if it
            // was removed meanwhile, nothing is pushed.
            lock (_lock) { key = _keys.FirstOrDefault(k => k.Id == keyId); }
            // The local entry stays in the list whether the push succeeded, failed or was cancelled.
            if (key != null) { try { await PushKeyToServerAsync(key, ct); } catch (OperationCanceledException) { } catch (Exception) { } }
        }).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OptimisticPushConnection(string connectionId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        Task.Run(async () =>
        {
            SshConnection? connection;
            lock (_lock) { connection = _connections.FirstOrDefault(c => c.Id == connectionId); }
            if (connection != null) { try { await PushConnectionToServerAsync(connection, ct); } catch (OperationCanceledException) { } catch (Exception) { } }
        }).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OptimisticDeleteKey(int serverKeyId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        Task.Run(async () =>
        {
            try { await DeleteKeyFromServerAsync(serverKeyId, ct); } catch (OperationCanceledException) { } catch (Exception) { }
        }).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void OptimisticDeleteConnection(int serverConnectionId)
    {
        if (!TryGetSyncToken(out var ct)) return;
        Task.Run(async () =>
        {
            try { await DeleteConnectionFromServerAsync(serverConnectionId, ct); } catch (OperationCanceledException) { } catch (Exception) { }
        }).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    // ── Sync state ──
    private SshSyncState LoadSyncState()
    {
        // A missing file, or a file containing JSON null, yields a fresh empty state.
        if (!File.Exists(SyncStatePath)) return new SshSyncState();
        try
        {
            var json = File.ReadAllText(SyncStatePath);
            return JsonSerializer.Deserialize<SshSyncState>(json, JsonDefaults.Options) ?? new SshSyncState();
        }
        catch (Exception)
        {
            // Corrupted state: back up the broken file, return empty state.
            try
            {
                // The backup name carries a UTC timestamp to the second; with overwrite set, a
                // second corrupt file in the same second replaces the earlier backup.
                var backup = SyncStatePath + $".corrupt.{DateTime.UtcNow:yyyyMMddHHmmss}";
                File.Move(SyncStatePath, backup, overwrite: true);
            }
            catch { /* best-effort */ }
            return new SshSyncState();
        }
    }

    private void SaveSyncState(SshSyncState state)
    {
        try
        {
            var json = JsonSerializer.Serialize(state, JsonDefaults.Options);
            FileHelper.AtomicWrite(SyncStatePath, json);
        }
        catch (Exception)
        {
            // State save failure must not be silently swallowed.
            throw;
        }
    }

    public async Task SyncSshWithServerAsync(CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth == null || !cloudAuth.IsAuthenticated) { CoreDiagnostics.Log("SSH_SYNC", "SKIP: CloudAuth not authenticated"); return; }
        // Concurrency guard: only one sync at a time.
        var gotLock = await _syncSemaphore.WaitAsync(0, ct);
        if (!gotLock)
        {
            CoreDiagnostics.Log("SSH_SYNC", "SKIP: sync already running");
            return;
        }
        try
        {
            var syncPassword = GetSyncPassword();
            CoreDiagnostics.Log("SSH_SYNC", $"START: hasVaultData={_vault.HasReceivedCloudData}, syncPasswordExists={syncPassword != null}");
            // Failures left over from an earlier run are dropped before this run records its own.
            _reEncryptFailedServerKeyIds.Clear();
            var syncState = LoadSyncState();
            await SyncKeysAsync(syncState, ct);
            try
            {
                SaveSyncState(syncState);
            }
            catch (Exception stateEx)
            {
                // Returning here still releases the semaphore through the outer finally.
                OnSyncError?.Invoke($"Key sync state save failed — skipping connection sync to avoid duplicates: {stateEx.Message}");
                return;
            }
            // Cancellation is checked between the key phase and the connection phase.
            ct.ThrowIfCancellationRequested();
            try
            {
                await SyncConnectionsAsync(syncState, ct);
            }
            finally
            {
                // ALWAYS save state — even on error, so previously-pushed items are not duplicated on next sync.
                try { SaveSyncState(syncState); } catch (Exception ex) { OnSyncError?.Invoke($"Sync state save failed: {ex.Message}"); }
            }
            int keyCount, connCount;
            lock (_lock) { keyCount = _keys.Count; connCount = _connections.Count; }
            CoreDiagnostics.Log("SSH_SYNC", $"DONE: local keys={keyCount}, local connections={connCount}");
        }
        finally
        {
            // Release can throw if Dispose ran during the sync.
            try { _syncSemaphore.Release(); } catch (ObjectDisposedException) { /* shutting down */ }
        }
    }

    private static DateTime SafeToUtc(DateTime dt)
    {
        if (dt.Kind == DateTimeKind.Utc) return dt;
        // A non-UTC value less than one day after DateTime.MinValue, such as default(DateTime),
        // becomes DateTime.MinValue instead of being shifted by the local offset. Other Local or
        // Unspecified values are converted as local time.
        if (dt.Ticks < TimeSpan.TicksPerDay) return DateTime.MinValue;
        return dt.ToUniversalTime();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
        }
        // The token is cancelled before it is disposed, so background pushes and deletes see
        // cancellation rather than a disposed source.
        try { _disposeCts.Cancel(); } catch { }
        try { _disposeCts.Dispose(); } catch { }
        try { _syncSemaphore.Dispose(); } catch (ObjectDisposedException) { }
        // Iterating a snapshot of the keys allows removal during the loop, and TryRemove ensures
        // each semaphore is disposed only once.
        foreach (var key in _tofuLocks.Keys.ToList())
        {
            if (_tofuLocks.TryRemove(key, out var sem))
                sem.Dispose();
        }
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
