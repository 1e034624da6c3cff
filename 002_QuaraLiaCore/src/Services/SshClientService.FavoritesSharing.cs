/*
 * Implements SFTP uploads, per-connection favorite lists, connection and key copying, and cloud
 * share management for the SSH service. Uploads open a fresh SFTP client for each call. A sudo
 * upload first sends the data to a private temp file, then runs a copy command over a separate SSH
 * session. Favorite edits change the in-memory `_connections` list and serialize it while holding
 * `_lock`, then write the JSON to `ConnectionsPath` after releasing the lock. Share methods send
 * authenticated requests through `ShareHttp` to the cloud API and turn failed responses into
 * `InvalidOperationException` via `EnsureShareApiSuccessAsync`.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using Microsoft.Extensions.FileSystemGlobbing;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using AuthenticationMethod = Renci.SshNet.AuthenticationMethod;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
    /// <summary>
    /// With `useSudo`, the upload runs in two phases: an SFTP transfer into a temp file, then a
    /// separate SSH session that copies it into place. If either phase fails, the temp file is
    /// removed on a best-effort basis before the exception is rethrown. Without `useSudo`, bytes go
    /// straight to `remotePath` over SFTP.
    /// </summary>
    public async Task SftpUploadFileAsync(string connectionId, string remotePath, Stream localStream, bool useSudo = false, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        ValidatePath(remotePath);
        var conn = GetConnectionOrThrow(connectionId);

        // A non-seekable stream gives a size of 0, which turns off the progress wrapper below.
        // Such callers only see the final 1.0 report.
        var totalSize = localStream.CanSeek ? localStream.Length : 0;

        if (useSudo)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own file
            // name.
            var tmpPath = $"/tmp/.sftp-upload-{Guid.NewGuid():N}";

            var (sftpClient, sftpKeyFile) = CreateSftpClient(conn);
            try
            {
                // The SSH.NET calls are synchronous, so they run on the thread pool. The token is
                // checked after connecting but is not passed to `UploadFile`, so a transfer
                // already running is not interrupted.
                await Task.Run(() =>
                {
                    sftpClient.Connect();
                    ct.ThrowIfCancellationRequested();

                    // The file is created and limited to owner read/write before any data is
                    // written. The uploaded bytes therefore only go into a file with mode 0600.
                    CreateSecureTmpFile(sftpClient, tmpPath);

                    if (progress != null && totalSize > 0)
                    {
                        using var progressStream = new ProgressReportingStream(localStream, totalSize, progress);
                        sftpClient.UploadFile(progressStream, tmpPath);
                    }
                    else
                    {
                        sftpClient.UploadFile(localStream, tmpPath);
                    }
                }, ct);
            }
            catch
            {
                // This catches failures from connecting, creating the file, uploading, and
                // cancellation. Cleanup opens its own SSH session and swallows its own errors, so
                // the original exception is the one that propagates.
                TryRemoveRemoteTmpFile(conn, tmpPath);
                throw;
            }
            finally
            {
                sftpClient.Dispose();
                sftpKeyFile?.Dispose();
            }

            // A fresh SSH session runs the command from `BuildSudoCpCommand`. A nonzero exit
            // status becomes an `InvalidOperationException` with the command's error output, and
            // the catch below then cleans up the temp file.
            var (sshClient, sshKeyFile) = CreateSshClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    sshClient.Connect();
                    ct.ThrowIfCancellationRequested();
                    var result = sshClient.RunCommand(BuildSudoCpCommand(tmpPath, remotePath, conn.Username));
                    if (result.ExitStatus != 0)
                        throw new InvalidOperationException($"Sudo upload failed: {result.Error}");
                }, ct);
            }
            catch
            {
                TryRemoveRemoteTmpFile(conn, tmpPath);
                throw;
            }
            finally
            {
                sshClient.Dispose();
                sshKeyFile?.Dispose();
            }

            // Completion is reported only after the copy succeeds. Progress during the transfer
            // covered just the temp-file upload.
            progress?.Report(1.0);
        }
        else
        {
            // The direct path uses no temp file and no cleanup step.
            var (client, keyFile) = CreateSftpClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    client.Connect();
                    ct.ThrowIfCancellationRequested();

                    if (progress != null && totalSize > 0)
                    {
                        using var progressStream = new ProgressReportingStream(localStream, totalSize, progress);
                        client.UploadFile(progressStream, remotePath);
                    }
                    else
                    {
                        client.UploadFile(localStream, remotePath);
                    }
                }, ct);
            }
            finally
            {
                client.Dispose();
                keyFile?.Dispose();
            }

            progress?.Report(1.0);
        }
    }

    /// <summary>
    /// `Create` returns a stream that is disposed at once, leaving an empty file. Its attributes
    /// are read back and every permission bit except owner read and write is cleared, which gives
    /// mode 0600.
    /// </summary>
    private void CreateSecureTmpFile(SftpClient sftpClient, string tmpPath)
    {
        sftpClient.Create(tmpPath).Dispose();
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

    /// <summary>
    /// The 5-second timeout limits how long cleanup can wait to connect. The path is single-quoted
    /// after `ShellEscape`. Any exception, including a failed connect, is discarded.
    /// </summary>
    private void TryRemoveRemoteTmpFile(SshConnection conn, string tmpPath)
    {
        try
        {
            var (sshClient, sshKeyFile) = CreateSshClient(conn);
            try
            {
                sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
                sshClient.Connect();
                sshClient.RunCommand($"rm -f '{ShellEscape(tmpPath)}'");
            }
            finally
            {
                sshClient.Dispose();
                sshKeyFile?.Dispose();
            }
        }
        catch
        {
            // Best-effort cleanup
        }
    }

    /// <summary>
    /// An unknown id returns silently without writing anything. The JSON snapshot is taken under
    /// the lock so it matches the timestamps just set. The file write happens after the lock is
    /// released.
    /// </summary>
    private void UpdateLastConnected(string connectionId)
    {
        string json;
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
            if (conn == null) return;
            var now = DateTime.UtcNow;
            conn.LastConnectedAt = now;
            conn.UpdatedAt = now;
            SerializeConnections(out json);
        }
        FlushJson(ConnectionsPath, json);
    }

    /// <summary>
    /// Fetches metadata for a single path using a client that is disposed afterwards. `Name` comes
    /// from `Path.GetFileName`, so "/var/log/syslog" gives "syslog", while a path ending in "/"
    /// gives an empty name.
    /// </summary>
    private async Task<SftpFileInfo> GetSftpFileInfoAsync(SshConnection conn, string path, CancellationToken ct = default)
    {
        var (client, keyFile) = CreateSftpClient(conn);
        try
        {
            return await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                var attribs = client.GetAttributes(path);
                return new SftpFileInfo
                {
                    Name = System.IO.Path.GetFileName(path),
                    FullPath = path,
                    IsDirectory = attribs.IsDirectory,
                    IsSymbolicLink = attribs.IsSymbolicLink,
                    Size = attribs.Size,
                    LastModified = attribs.LastWriteTime,
                    Permissions = attribs.GetPermissionsString()
                };
            }, ct);
        }
        finally
        {
            client.Dispose();
            keyFile?.Dispose();
        }
    }

    // ── SFTP Favorites ───────────────────────────────────────────────────────

    public Task<List<SftpFavorite>> GetSftpFavoritesAsync(string connectionId)
    {
        // Returns new `SftpFavorite` objects, so edits by the caller do not touch the stored list.
        // A null list yields an empty result. The work runs synchronously and is wrapped with
        // `Task.FromResult`.
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId) ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");
            return Task.FromResult((conn.SftpFavorites ?? []).Select(f => new SftpFavorite { Path = f.Path, Label = f.Label }).ToList());
        }
    }

    /// <summary>
    /// `ValidatePath` runs before `Task.Run`, so its exceptions reach the caller directly. An
    /// unknown connection id instead faults the returned task.
    /// </summary>
    public Task AddSftpFavoriteAsync(string connectionId, string path, string? label = null)
    {
        ValidatePath(path);
        return Task.Run(() =>
        {
            string json;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId) ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");
                conn.SftpFavorites ??= [];
                // Paths are compared with plain string equality, so "/srv" and "/srv/" count as
                // different favorites. An exact duplicate returns without updating `UpdatedAt` and
                // without writing the file.
                if (conn.SftpFavorites.Any(f => f.Path == path)) return;
                conn.SftpFavorites.Add(new SftpFavorite { Path = path, Label = label });
                conn.UpdatedAt = DateTime.UtcNow;
                SerializeConnections(out json);
            }
            FlushJson(ConnectionsPath, json);
        });
    }

    public Task RemoveSftpFavoriteAsync(string connectionId, string path)
    {
        return Task.Run(() =>
        {
            string json;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId) ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");
                // `RemoveAll` returns the number of entries removed. If the list is null or
                // nothing matched, the method returns without touching `UpdatedAt` or writing the
                // file.
                if ((conn.SftpFavorites?.RemoveAll(f => f.Path == path) ?? 0) == 0) return;
                conn.UpdatedAt = DateTime.UtcNow;
                SerializeConnections(out json);
            }
            FlushJson(ConnectionsPath, json);
        });
    }

    // ── Folder Favorites ─────────────────────────────────────────────────────

    public Task<List<SshFavoriteFolder>> GetFavoriteFoldersAsync(string connectionId)
    {
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId) ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");
            return Task.FromResult((conn.FavoriteFolders ?? []).Select(f => new SshFavoriteFolder { Path = f.Path, Label = f.Label, SortOrder = f.SortOrder }).ToList());
        }
    }

    public Task AddFavoriteFolderAsync(string connectionId, string path, string? label = null)
    {
        ValidatePath(path);
        return Task.Run(() =>
        {
            string json;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId) ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");
                conn.FavoriteFolders ??= [];
                if (conn.FavoriteFolders.Any(f => f.Path == path)) return;
                // The new entry gets one more than the largest existing `SortOrder`. For example,
                // existing orders 0, 1, 5 give 6, and an empty list gives 0. Gaps left by removals
                // are never renumbered.
                var nextOrder = conn.FavoriteFolders.Count > 0 ? conn.FavoriteFolders.Max(f => f.SortOrder) + 1 : 0;
                conn.FavoriteFolders.Add(new SshFavoriteFolder { Path = path, Label = label, SortOrder = nextOrder });
                conn.UpdatedAt = DateTime.UtcNow;
                SerializeConnections(out json);
            }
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
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId) ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");
                if ((conn.FavoriteFolders?.RemoveAll(f => f.Path == path) ?? 0) == 0) return;
                conn.UpdatedAt = DateTime.UtcNow;
                SerializeConnections(out json);
            }
            FlushJson(ConnectionsPath, json);
        });
    }

    /// <summary>
    /// Public copy of a key. Unlike `CloneKeyInternal` below, it leaves out `PrivateKeySecretName`
    /// and `PassphraseSecretName`.
    /// </summary>
    private static SshKey CloneKey(SshKey k) => new()
    {
        Id = k.Id, Name = k.Name, PublicKey = k.PublicKey,
        HasPassphrase = k.HasPassphrase, KeyType = k.KeyType,
        Fingerprint = k.Fingerprint, CreatedAt = k.CreatedAt,
        UpdatedAt = k.UpdatedAt, ServerSshKeyId = k.ServerSshKeyId
    };

    private static SshKey CloneKeyInternal(SshKey k) => new()
    {
        Id = k.Id, Name = k.Name, PublicKey = k.PublicKey,
        HasPassphrase = k.HasPassphrase, KeyType = k.KeyType,
        Fingerprint = k.Fingerprint, CreatedAt = k.CreatedAt,
        UpdatedAt = k.UpdatedAt, ServerSshKeyId = k.ServerSshKeyId,
        PrivateKeySecretName = k.PrivateKeySecretName,
        PassphraseSecretName = k.PassphraseSecretName
    };

    /// <summary>
    /// The favorite lists and `SharedWithUserIds` are rebuilt as new lists, so the copy shares no
    /// list instances with `c`. `PasswordSecretName` is copied only when `includeSecrets` is true
    /// and is null otherwise.
    /// </summary>
    private static SshConnection CloneConnection(SshConnection c, bool includeSecrets = false) => new()
    {
        Id = c.Id, Name = c.Name, Host = c.Host, Port = c.Port, Username = c.Username,
        AuthMethod = c.AuthMethod, SshKeyId = c.SshKeyId,
        PasswordSecretName = includeSecrets ? c.PasswordSecretName : null,
        LastConnectedAt = c.LastConnectedAt, CreatedAt = c.CreatedAt,
        FavoriteFolders = (c.FavoriteFolders ?? []).Select(f => new SshFavoriteFolder { Path = f.Path, Label = f.Label, SortOrder = f.SortOrder }).ToList(),
        SftpFavorites = (c.SftpFavorites ?? []).Select(f => new SftpFavorite { Path = f.Path, Label = f.Label }).ToList(),
        SharedWithUserIds = (c.SharedWithUserIds ?? []).ToList(),
        OwnerUserId = c.OwnerUserId, OwnerEmail = c.OwnerEmail,
        IsReceivedShare = c.IsReceivedShare, KnownHostFingerprint = c.KnownHostFingerprint,
        UpdatedAt = c.UpdatedAt, SyncWarning = c.SyncWarning,
        NeedsCredentialSetup = c.NeedsCredentialSetup,
        ServerSshConnectionId = c.ServerSshConnectionId,
        ServerSshKeyId = c.ServerSshKeyId
    };

    /// <summary>
    /// Throws in two cases: the local connection id is unknown, or the connection has no
    /// `ServerSshConnectionId` yet because it has not been synced.
    /// </summary>
    private int ResolveServerConnectionId(string connectionId)
    {
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId) ?? throw new InvalidOperationException($"Connection '{connectionId}' not found");
            return conn.ServerSshConnectionId ?? throw new InvalidOperationException("This connection has not been synced to the cloud yet. Wait for cloud sync to finish, then try sharing again.");
        }
    }

    /// <summary>
    /// Lists the server's shares for this connection, finds the entry for `targetUserId`, and
    /// deletes it if found. The target user is then removed from the local `SharedWithUserIds` even
    /// if the server had no matching entry.
    /// </summary>
    public async Task RevokeShareAsync(string connectionId, string targetUserId, CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth is null || !cloudAuth.IsAuthenticated)
            throw new InvalidOperationException("Cloud authentication required to revoke shares");

        var serverId = ResolveServerConnectionId(connectionId);

        var listReq = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections/{serverId}/shares");
        var listResp = await ShareHttp.SendAsync(listReq, ct);
        SshConnectionShareEntry? entry = null;
        // A 404 on the list call is treated as "no server shares": the delete is skipped, but the
        // local removal still happens. Any other non-success status throws.
        if (listResp.StatusCode != HttpStatusCode.NotFound)
        {
            await EnsureShareApiSuccessAsync(listResp, ct);
            // A JSON `null` body becomes an empty list.
            var shares = JsonSerializer.Deserialize<List<SshConnectionShareEntry>>(await listResp.Content.ReadAsStringAsync(ct), JsonDefaults.Options) ?? [];
            entry = shares.FirstOrDefault(s => s.UserId == targetUserId);
        }

        if (entry is not null)
        {
            var deleteReq = cloudAuth.CreateAuthenticatedRequest(HttpMethod.Delete, $"{SshApiBase}/connections/{serverId}/shares/{entry.ShareId}");
            await EnsureShareApiSuccessAsync(await ShareHttp.SendAsync(deleteReq, ct), ct);
        }

        string? syncJson = null;
        lock (_lock)
        {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
            // If the connection was removed locally in the meantime, nothing is serialized and no
            // file is written.
            if (conn != null)
            {
                conn.SharedWithUserIds ??= [];
                conn.SharedWithUserIds.Remove(targetUserId);
                SerializeConnections(out var json);
                syncJson = json;
            }
        }
        if (syncJson != null)
            FlushJson(ConnectionsPath, syncJson);
    }

    /// <summary>
    /// Returns an empty list when not signed in or when no authenticated request can be built.
    /// Otherwise it keeps only connections where `IsOwner` is false. Null host, username, and owner
    /// email become "", and `OwnerUserId` is always "".
    /// </summary>
    public async Task<List<SharedSshConnectionInfo>> GetSharedWithMeAsync(CancellationToken ct = default)
    {
        var cloud = _cloudAuth;
        if (cloud is null || !cloud.IsAuthenticated)
            return [];

        if (!cloud.TryCreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections", out var request))
            return [];
        var response = await ShareHttp.SendAsync(request, ct);
        await EnsureShareApiSuccessAsync(response, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        var dtos = JsonSerializer.Deserialize<List<SshConnectionDto>>(body, JsonDefaults.Options) ?? [];
        return dtos.Where(c => !c.IsOwner).Select(c => new SharedSshConnectionInfo
        {
            Id = c.Id.ToString(),
            Name = c.Name,
            Host = c.Host ?? "",
            Port = c.Port,
            Username = c.Username ?? "",
            AuthMethod = c.AuthMethod,
            OwnerEmail = c.OwnerEmail ?? "",
            OwnerUserId = ""
        }).ToList();
    }

    /// <summary>
    /// Resolution failures return an empty list instead of throwing. These cover an unknown
    /// connection id or one not yet synced. HTTP errors from the shares call still throw through
    /// `EnsureShareApiSuccessAsync`.
    /// </summary>
    public async Task<List<ShareRecipient>> GetShareRecipientsAsync(string connectionId, CancellationToken ct = default)
    {
        var cloudAuth = _cloudAuth;
        if (cloudAuth is null || !cloudAuth.IsAuthenticated)
            return [];

        int serverId;
        try
        {
            serverId = ResolveServerConnectionId(connectionId);
        }
        catch (InvalidOperationException)
        {
            return [];
        }

        if (!cloudAuth.TryCreateAuthenticatedRequest(HttpMethod.Get, $"{SshApiBase}/connections/{serverId}/shares", out var request))
            return [];
        var response = await ShareHttp.SendAsync(request, ct);
        await EnsureShareApiSuccessAsync(response, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        var entries = JsonSerializer.Deserialize<List<SshConnectionShareEntry>>(body, JsonDefaults.Options) ?? [];
        // Only the user id and email of each share entry are kept.
        return entries.Select(e => new ShareRecipient { UserId = e.UserId, Email = e.Email }).ToList();
    }

    /// <summary>
    /// A non-success response throws with the numeric status and its enum name, for example "Share
    /// API error (403 Forbidden): ...". If the body cannot be read, placeholder text takes its
    /// place so the status error is still raised.
    /// </summary>
    private static async Task EnsureShareApiSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        string body;
        try
        {
            body = await response.Content.ReadAsStringAsync(ct);
        }
        catch
        {
            body = "(unable to read response body)";
        }

        throw new InvalidOperationException($"Share API error ({(int)response.StatusCode} {response.StatusCode}): {body}");
    }
}
