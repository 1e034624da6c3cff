/*
 * Stores host-key fingerprints on first use, looks up connections, checks hosts, usernames and
 * paths, quotes values for the shell, and runs remote terminal and file operations. Each file
 * operation validates its paths, takes a cloned connection from _connections under _lock, opens a
 * new SSH or SFTP client with an optional key file, runs the blocking library calls on Task.Run
 * and disposes both afterwards. With useSudo, work goes through shell commands on an SSH client.
 * Sudo writes first upload to a /tmp file over SFTP and then copy it into place with a sudo
 * command on a second connection. Fingerprint saves for a connection id are serialized by a per-id
 * semaphore in _tofuLocks.
 */
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Renci.SshNet.Common;
using QuaraLia.Core.Models;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Services;

/// <summary>
/// SSH client service using SSH.NET library for secure, reliable connections.
/// </summary>
public partial class SshClientService : IDisposable
{
    // ---- Persistence (Safe Flush) ----

    /// <summary>
    /// S-02: SSH host key fingerprint TOFU persistence.
    /// Only save on FIRST connection (when no fingerprint is stored yet).
    /// Throws on conflicting fingerprint (MITM detection).
    /// </summary>
    private void SaveKnownHostFingerprint(string connectionId, string fingerprint)
    {
        // Thread-safe per-connection locking: wait for slot instead of dropping fingerprints
        var tofuLock = _tofuLocks.GetOrAdd(connectionId, _ => new SemaphoreSlim(1, 1));
        // Blocks synchronously until this id's semaphore is free. Two concurrent first connections
        // to the same id therefore run one after the other: the second sees the fingerprint the
        // first stored and compares against it instead of also writing.
        tofuLock.Wait();
        try
        {
            // json is produced inside _lock but written to disk after leaving it, so file I/O
            // never holds the shared connection lock.
            string? json;
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
                // An unknown id returns without storing anything and without error.
                if (conn is null)
                    return;

                // The comparison ignores case, so "AB:CD" and "ab:cd" count as the same key; a
                // real mismatch throws and nothing is saved.
                if (!string.IsNullOrEmpty(conn.KnownHostFingerprint))
                {
                    // Fingerprint already known - verify it matches
                    if (!string.Equals(conn.KnownHostFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
                    {
                        // Leaves both the lock block and the try; the finally still releases the
                        // semaphore.
                        throw new InvalidOperationException(
                            $"Host key fingerprint conflict for connection '{connectionId}'. " +
                            $"Expected: {conn.KnownHostFingerprint}, Got: {fingerprint}. " +
                            $"Possible MITM attack.");
                    }
                    return; // Already saved, nothing to do
                }

                // First time - save fingerprint
                conn.KnownHostFingerprint = fingerprint;
                // The whole connection list is serialized while still under _lock, so the snapshot
                // is consistent and includes the new fingerprint.
                SerializeConnections(out json);
            }
            // Runs after _lock is released, so other lookups aren't held up by disk I/O; the
            // semaphore still orders writes for this id.
            FlushJson(ConnectionsPath, json);
        }
        finally
        {
            tofuLock.Release();
        }
    }

    // ---- Connection validation ----

    private SshConnection GetConnectionOrThrow(string id)
    {
        // Lookup, checks and cloning all happen under _lock, so a concurrent edit can't be seen
        // half-applied.
        lock (_lock)
        {
            // Takes the first connection with a matching Id; a missing id throws before any client
            // is created.
            var conn = _connections.FirstOrDefault(c => c.Id == id)
                ?? throw new InvalidOperationException($"SSH connection '{id}' not found");
            // Connections flagged for credential setup are refused here, so no connect attempt is
            // made with incomplete credentials.
            if (conn.NeedsCredentialSetup)
                throw new InvalidOperationException("Connection requires password — configure it in Infrastructure before connecting.");
            // Clone to prevent external mutation of the credential
            return CloneConnection(conn, includeSecrets: true);
        }
    }

    // ---- Security validation methods (D-08, D-09, D-10) ----

    private static void ValidateHost(string host)
    {
        // Both checks throw the same message, so a caller can't tell which one rejected the host.
        if (!ValidHostRegex.IsMatch(host))
            throw new ArgumentException("Host contains invalid characters", nameof(host));
        // Additional validation: prevent hostname injection
        if (host.Contains('\n') || host.Contains('\r'))
            throw new ArgumentException("Host contains invalid characters", nameof(host));
    }

    /// <summary>
    /// The accepted character set is whatever ValidUsernameRegex matches; the exception text only
    /// describes it to the user.
    /// </summary>
    private static void ValidateUsername(string username)
    {
        if (!ValidUsernameRegex.IsMatch(username))
            throw new ArgumentException("Username contains invalid characters (only alphanumeric, dot, dash, underscore allowed)", nameof(username));
    }

    /// <summary>
    /// Checks run in order: non-empty, absolute, no ".." segment, nothing matched by
    /// DangerousPathRegex. "/var/../etc" splits into "", "var", "..", "etc" and is rejected, while
    /// "/var/a..b" has the segment "a..b" and passes the traversal check.
    /// </summary>
    private static void ValidatePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            throw new ArgumentException("Path cannot be null or empty", nameof(path));

        if (!path.StartsWith('/'))
            throw new ArgumentException("Path must be absolute", nameof(path));

        // D-08: Block path traversal
        if (path.Split('/').Any(seg => seg == ".."))
            throw new ArgumentException("Path traversal ('..') is not allowed", nameof(path));

        // D-08: Block Shell metacharacters that enable command injection via path
        if (DangerousPathRegex.IsMatch(path))
        {
            // '~' is looked at only after the regex has already matched, just to give a more
            // specific message than the generic one below.
            if (path.Contains('~'))
                throw new ArgumentException(
                    "The '~' shortcut is not supported in SFTP paths. Please use the full absolute path (e.g. /home/user/Documents).",
                    nameof(path));
            throw new ArgumentException("Path contains characters that are not allowed", nameof(path));
        }
    }

    /// <summary>
    /// Meant for values placed inside single quotes: each ' becomes '\'' (close quote, escaped
    /// quote, reopen). For example it's becomes it'\''s, which the shell reads back as it's when
    /// wrapped in '…'.
    /// </summary>
    private static string ShellEscape(string s)
    {
        return s.Replace("'", "'\\''");
    }

    /// <summary>
    /// Any value other than "password" (ignoring case), including an empty string, maps to key
    /// authentication.
    /// </summary>
    private static SshAuthMethod ParseAuthMethod(string serverAuthMethod) =>
        string.Equals(serverAuthMethod, "password", StringComparison.OrdinalIgnoreCase)
            ? SshAuthMethod.Password
            : SshAuthMethod.Key;

    /// <summary>
    /// Removes control characters and both slash kinds, then deletes ".." pairs, truncates and
    /// falls back to "Unnamed". "../a/b" loses its slashes to become "..ab" and then "ab". Replace
    /// works in one left-to-right pass, so "..." becomes ".".
    /// </summary>
    private static string SanitizeSyncName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Unnamed";

        var sanitized = new string(name
            .Where(c => !char.IsControl(c) && c != '/' && c != '\\')
            .ToArray());

        sanitized = sanitized.Replace("..", "");

        // Truncation comes after the removals, so the cap applies to the final text.
        if (sanitized.Length > MaxSyncNameLength)
            sanitized = sanitized.Substring(0, MaxSyncNameLength);

        // A name made only of removed characters, such as "//", ends up empty and becomes
        // "Unnamed".
        return string.IsNullOrWhiteSpace(sanitized) ? "Unnamed" : sanitized;
    }

    /// <summary>
    /// Builds a sudo transfer command for sensitive destinations:
    /// read current owner, copy into place, restore owner after a successful copy,
    /// and remove the temp source afterwards.
    /// </summary>
    private static string BuildSudoCpCommand(string tmpPath, string destPath, string sshUsername)
    {
        // All three values are escaped here and each is wrapped in single quotes in the script
        // below.
        var escapedTmp = ShellEscape(tmpPath);
        var escapedDest = ShellEscape(destPath);
        var escapedUser = ShellEscape(sshUsername);

        // owner takes the destination's uid:gid from stat. If the destination doesn't exist, owner
        // becomes user:primary-group from id -gn, or user:user if that also fails. cp's exit code
        // goes into rc, chown runs only when rc is 0, and the temp file is removed either way. The
        // script exits with rc, so the caller's ExitStatus reflects the copy alone, not chown or
        // rm.
        return $"owner=$(stat -c '%u:%g' '{escapedDest}' 2>/dev/null || " +
               $"echo \"{escapedUser}:$(id -gn '{escapedUser}' 2>/dev/null || echo '{escapedUser}')\"); " +
               $"sudo cp '{escapedTmp}' '{escapedDest}'; rc=$?; " +
               $"if [ $rc -eq 0 ]; then sudo chown \"$owner\" '{escapedDest}'; fi; " +
               $"sudo rm -f '{escapedTmp}'; exit $rc";
    }

    // ---- Terminal ----

    public async Task<(SshClient client, ShellStream shellStream, PrivateKeyFile? sshKeyFile)> CreateTerminalSessionAsync(
        string connectionId,
        uint cols,
        uint rows,
        CancellationToken ct = default)
    {
        // Throws for a missing or credential-less connection before anything network-related
        // starts.
        var conn = GetConnectionOrThrow(connectionId);
        // The key file may be null; whoever ends up owning the client must dispose both.
        var (client, keyFile) = CreateSshClient(conn);
        try
        {
            // Connect blocks, so it runs on the thread pool. The token passed to Task.Run only
            // stops the task from starting; it can't interrupt a connect in progress.
            await Task.Run(() => client.Connect(), ct);
            // cols and rows are passed both as the character size and as the pixel width/height
            // arguments; 4096 is the stream buffer size.
            var shellStream = client.CreateShellStream("xterm", cols, rows, cols, rows, 4096);
            // The last-connected time is recorded only after both the connect and the shell open
            // have succeeded.
            UpdateLastConnected(connectionId);
            // On success the client, shell stream and key file belong to the caller, who must
            // dispose them.
            return (client, shellStream, keyFile);
        }
        catch
        {
            // On any failure everything created here is disposed before the exception is rethrown.
            client.Dispose();
            keyFile?.Dispose();
            throw;
        }
    }

    // ---- SFTP ----

    public async Task<List<SftpFileInfo>> SftpListAsync(string connectionId, string path, CancellationToken ct = default)
    {
        // D-08: Validate path before using
        ValidatePath(path);

        var conn = GetConnectionOrThrow(connectionId);
        // Each call opens its own SFTP session; nothing is pooled, and the finally disposes the
        // client and key file whatever the outcome.
        var (client, keyFile) = CreateSftpClient(conn);
        try
        {
            return await Task.Run(() =>
            {
                client.Connect();
                // Checked right after the connect, because the token can't interrupt Connect
                // itself; a cancellation here stops before the listing.
                ct.ThrowIfCancellationRequested();
                var items = client.ListDirectory(path);
                var result = new List<SftpFileInfo>();
                foreach (var item in items)
                {
                    // The "." and ".." entries some servers return are dropped, so only real
                    // children are listed.
                    if (item.Name is "." or "..") continue;
                    result.Add(new SftpFileInfo
                    {
                        Name = item.Name,
                        FullPath = item.FullName,
                        IsDirectory = item.IsDirectory,
                        IsSymbolicLink = item.IsSymbolicLink,
                        Size = item.Attributes.Size,
                        LastModified = item.Attributes.LastWriteTime,
                        Permissions = item.Attributes.GetPermissionsString()
                    });
                }
                return result;
            }, ct);
        }
        finally
        {
            client.Dispose();
            keyFile?.Dispose();
        }
    }

    /// <summary>
    /// On success the returned stream owns the SFTP client and key file; nothing here disposes them
    /// on that path.
    /// </summary>
    public async Task<(Stream stream, string fileName, long fileSize)> SftpDownloadAsync(
        string connectionId,
        string remotePath,
        CancellationToken ct = default)
    {
        // D-08: Validate path before using
        ValidatePath(remotePath);

        var conn = GetConnectionOrThrow(connectionId);
        var (client, keyFile) = CreateSftpClient(conn);

        try
        {
            return await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                // Attributes are read first, so a missing path fails before a stream is opened and
                // the size is known for the result.
                var attrs = client.GetAttributes(remotePath);
                var fileStream = client.OpenRead(remotePath);
                // NOTE: client must outlive the stream — dispose both together
                var fileName = Path.GetFileName(remotePath);
                // client and keyFile are handed to SftpDownloadStream rather than disposed; only
                // the catch below cleans them up.
                return (new SftpDownloadStream(fileStream, client, keyFile), fileName, attrs.Size);
            }, ct);
        }
        catch
        {
            // Setup failed before stream took ownership — clean up client
            client.Dispose();
            keyFile?.Dispose();
            throw;
        }
    }

    public async Task<SftpFileInfo> SftpUploadAsync(
        string connectionId,
        string remotePath,
        Stream fileStream,
        string fileName,
        bool useSudo = false,
        CancellationToken ct = default)
    {
        // D-08: Validate path before using
        ValidatePath(remotePath);

        var conn = GetConnectionOrThrow(connectionId);

        // The sudo path has three phases: SFTP upload to a temp file, a sudo copy over SSH, then a
        // best-effort attribute read.
        if (useSudo)
        {
            // First upload to temp via SFTP, then use SSH to sudo cp to destination
            var tmpPath = $"/tmp/.sftp-upload-{Guid.NewGuid():N}";

            // SFTP upload to temp
            var (sftpClient, sftpKeyFile) = CreateSftpClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    sftpClient.Connect();
                    ct.ThrowIfCancellationRequested();
                    // The temp file is created before UploadFile writes into it.
                    CreateSecureTmpFile(sftpClient, tmpPath);
                    sftpClient.UploadFile(fileStream, tmpPath);
                }, ct);
            }
            catch
            {
                // A catch runs before its finally, so the cleanup attempt uses its own connection
                // while the upload client still exists; the original exception is rethrown.
                TryRemoveRemoteTmpFile(conn, tmpPath);
                throw;
            }
            finally
            {
                sftpClient.Dispose();
                sftpKeyFile?.Dispose();
            }

            // SSH sudo cp
            var (sshClient, sshKeyFile) = CreateSshClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    sshClient.Connect();
                    ct.ThrowIfCancellationRequested();
                    // conn.Username is only used for the fallback owner when the destination
                    // doesn't exist yet.
                    var cpCmd = BuildSudoCpCommand(tmpPath, remotePath, conn.Username);
                    var result = sshClient.RunCommand(cpCmd);
                    // Because the script ends with exit $rc, a nonzero status here means cp itself
                    // failed.
                    if (result.ExitStatus != 0)
                        throw new InvalidOperationException($"Sudo upload failed: {result.Error}");
                }, ct);
            }
            catch
            {
                // The script already removes the temp file; this covers failures such as a connect
                // error before the script ran.
                TryRemoveRemoteTmpFile(conn, tmpPath);
                throw;
            }
            finally
            {
                sshClient.Dispose();
                sshKeyFile?.Dispose();
            }

            // Return file info, falling back to simplified info
            try
            {
                // Opens another session to read the final attributes; if that fails the upload is
                // still reported as successful, since the file is already in place.
                return await GetSftpFileInfoAsync(conn, remotePath, ct);
            }
            catch
            {
                // In the fallback, size comes from the stream only when it can seek, otherwise 0.
                // LastModified is the local UTC time, not the server's, and the other fields keep
                // their defaults.
                return new SftpFileInfo
                {
                    Name = Path.GetFileName(remotePath),
                    FullPath = remotePath,
                    Size = fileStream.CanSeek ? fileStream.Length : 0,
                    LastModified = DateTime.UtcNow
                };
            }
        }
        else
        {
            // Without sudo, the upload and the attribute read share one SFTP session.
            var (client, sshKeyFile) = CreateSftpClient(conn);
            try
            {
                return await Task.Run(() =>
                {
                    client.Connect();
                    ct.ThrowIfCancellationRequested();
                    client.UploadFile(fileStream, remotePath);
                    // Attributes are read back after the upload, so the returned size and time are
                    // the server's.
                    var attrs = client.GetAttributes(remotePath);
                    return new SftpFileInfo
                    {
                        Name = Path.GetFileName(remotePath),
                        FullPath = remotePath,
                        IsDirectory = attrs.IsDirectory,
                        IsSymbolicLink = attrs.IsSymbolicLink,
                        Size = attrs.Size,
                        LastModified = attrs.LastWriteTime,
                        Permissions = attrs.GetPermissionsString()
                    };
                }, ct);
            }
            finally
            {
                client.Dispose();
                sshKeyFile?.Dispose();
            }
        }
    }

    public async Task SftpDeleteAsync(string connectionId, string path, bool useSudo = false, CancellationToken ct = default)
    {
        // D-08: Validate path before using
        ValidatePath(path);

        var conn = GetConnectionOrThrow(connectionId);

        if (useSudo)
        {
            var (client, keyFile) = CreateSshClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    client.Connect();
                    ct.ThrowIfCancellationRequested();
                    var escaped = ShellEscape(path);
                    // test -d prints DIR only for a directory. Anything else, including a missing
                    // path, prints FILE, and rm -f then exits 0, so deleting a nonexistent path
                    // reports success.
                    var cmd = $"test -d '{escaped}' && echo DIR || echo FILE";
                    var checkResult = client.RunCommand(cmd);
                    var isDir = checkResult.Result.Trim() == "DIR";
                    // rmdir removes only empty directories, so a non-empty one fails and surfaces
                    // the command's error output.
                    var deleteCmd = isDir ? $"sudo rmdir '{escaped}'" : $"sudo rm -f '{escaped}'";
                    var result = client.RunCommand(deleteCmd);
                    if (result.ExitStatus != 0)
                        throw new InvalidOperationException($"Delete failed: {result.Error}");
                }, ct);
            }
            finally
            {
                client.Dispose();
                keyFile?.Dispose();
            }
        }
        else
        {
            var (client, keyFile) = CreateSftpClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    client.Connect();
                    ct.ThrowIfCancellationRequested();
                    // Without sudo, a missing path makes GetAttributes throw, unlike the sudo
                    // path.
                    var attrs = client.GetAttributes(path);
                    if (attrs.IsDirectory)
                    {
                        // Report directory removal failures (e.g. non-empty
                        // directories) with a clearer message.
                        try
                        {
                            client.DeleteDirectory(path);
                        }
                        catch (SshException ex)
                        {
                            throw new InvalidOperationException(
                                $"Cannot delete directory '{path}': {ex.Message}");
                        }
                    }
                    else
                    {
                        client.DeleteFile(path);
                    }
                }, ct);
            }
            finally
            {
                client.Dispose();
                keyFile?.Dispose();
            }
        }
    }

    public async Task SftpMkdirAsync(string connectionId, string path, bool useSudo = false, CancellationToken ct = default)
    {
        // D-08: Validate path before using
        ValidatePath(path);

        var conn = GetConnectionOrThrow(connectionId);

        // mkdir runs without -p, so it fails if the parent is missing or the directory already
        // exists.
        if (useSudo)
        {
            var (client, keyFile) = CreateSshClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    client.Connect();
                    ct.ThrowIfCancellationRequested();
                    var result = client.RunCommand($"sudo mkdir '{ShellEscape(path)}'");
                    if (result.ExitStatus != 0)
                        throw new InvalidOperationException($"Create directory failed: {result.Error}");
                }, ct);
            }
            finally
            {
                client.Dispose();
                keyFile?.Dispose();
            }
        }
        else
        {
            var (client, keyFile) = CreateSftpClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    client.Connect();
                    ct.ThrowIfCancellationRequested();
                    // Creates a single directory level; the parent must already exist.
                    client.CreateDirectory(path);
                }, ct);
            }
            finally
            {
                client.Dispose();
                keyFile?.Dispose();
            }
        }
    }

    public async Task<(string content, long size)> SftpReadFileAsync(string connectionId, string path, CancellationToken ct = default)
    {
        // The cap is 10,485,760 bytes.
        const int maxReadableFileSizeBytes = 10 * 1024 * 1024;
        ValidatePath(path);
        var conn = GetConnectionOrThrow(connectionId);
        var (client, keyFile) = CreateSftpClient(conn);
        try
        {
            return await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                var attrs = client.GetAttributes(path);
                // Files known to be too large are rejected before any data is read; for example,
                // 15,728,640 bytes reports "15 MB".
                if (attrs.Size > maxReadableFileSizeBytes)
                    throw new InvalidOperationException(
                        $"File too large to read as text ({attrs.Size / (1024 * 1024)} MB). " +
                        $"Maximum is {maxReadableFileSizeBytes / (1024 * 1024)} MB.");
                using var stream = client.OpenRead(path);
                using var ms = new MemoryStream();
                // Data is read in 81,920-byte chunks.
                var buffer = new byte[81920];
                int bytesRead;
                var totalBytes = 0;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    totalBytes += bytesRead;
                    // This check covers a file that grew after its attributes were read; it runs
                    // before the write, so the memory stream never holds more than the cap.
                    if (totalBytes > maxReadableFileSizeBytes)
                        throw new InvalidOperationException(
                            $"File exceeded {maxReadableFileSizeBytes / (1024 * 1024)} MB during read.");
                    ms.Write(buffer, 0, bytesRead);
                }
                // GetBuffer avoids a copy, but the buffer may be longer than the data, so only the
                // first ms.Length bytes are decoded. Invalid UTF-8 sequences decode to replacement
                // characters.
                var content = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                // The size returned is the number of bytes read, not the length of the decoded
                // text.
                return (content, ms.Length);
            }, ct);
        }
        finally
        {
            client.Dispose();
            keyFile?.Dispose();
        }
    }

    public async Task SftpWriteFileAsync(string connectionId, string path, string content, bool useSudo = false, CancellationToken ct = default)
    {
        ValidatePath(path);
        var conn = GetConnectionOrThrow(connectionId);

        if (useSudo)
        {
            // Uses a different prefix from uploads but follows the same temp-file, sudo copy and
            // cleanup sequence.
            var tmpPath = $"/tmp/.sftp-write-{Guid.NewGuid():N}";

            var (sftpClient, sftpKeyFile) = CreateSftpClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    sftpClient.Connect();
                    ct.ThrowIfCancellationRequested();
                    CreateSecureTmpFile(sftpClient, tmpPath);
                    // GetBytes emits no byte-order mark, so the file holds only the encoded text.
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
                    sftpClient.UploadFile(ms, tmpPath);
                }, ct);
            }
            catch
            {
                TryRemoveRemoteTmpFile(conn, tmpPath);
                throw;
            }
            finally
            {
                sftpClient.Dispose();
                sftpKeyFile?.Dispose();
            }

            var (sshClient, sshKeyFile) = CreateSshClient(conn);
            try
            {
                await Task.Run(() =>
                {
                    sshClient.Connect();
                    ct.ThrowIfCancellationRequested();
                    var cpCmd = BuildSudoCpCommand(tmpPath, path, conn.Username);
                    var result = sshClient.RunCommand(cpCmd);
                    if (result.ExitStatus != 0)
                        throw new InvalidOperationException($"Sudo write failed: {result.Error}");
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
            // Returns early so the sudo path never falls through to the direct write below.
            return;
        }

        var (client, keyFile) = CreateSftpClient(conn);
        try
        {
            await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
                // The content is written straight to the destination path in the same session.
                client.UploadFile(ms, path);
            }, ct);
        }
        finally
        {
            client.Dispose();
            keyFile?.Dispose();
        }
    }

    public async Task SftpCopyAsync(string connectionId, string source, string dest, bool useSudo = false, CancellationToken ct = default)
    {
        ValidatePath(source);
        ValidatePath(dest);
        var conn = GetConnectionOrThrow(connectionId);
        // Copy always goes through a shell command, even without sudo; cp -a copies directories
        // recursively and keeps attributes.
        var (client, keyFile) = CreateSshClient(conn);
        try
        {
            await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                // The sudo prefix applies only to cp, not to the shell as a whole.
                var sudo = useSudo ? "sudo " : "";
                var cmd = $"{sudo}cp -a '{ShellEscape(source)}' '{ShellEscape(dest)}'";
                var result = client.RunCommand(cmd);
                if (result.ExitStatus != 0)
                    throw new InvalidOperationException($"Copy failed: {result.Error}");
            }, ct);
        }
        finally
        {
            client.Dispose();
            keyFile?.Dispose();
        }
    }

    public async Task SftpMoveAsync(string connectionId, string source, string dest, bool useSudo = false, CancellationToken ct = default)
    {
        ValidatePath(source);
        ValidatePath(dest);
        var conn = GetConnectionOrThrow(connectionId);
        // Like copy, move always uses a shell command; mv's exit status decides success.
        var (client, keyFile) = CreateSshClient(conn);
        try
        {
            await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                var sudo = useSudo ? "sudo " : "";
                var cmd = $"{sudo}mv '{ShellEscape(source)}' '{ShellEscape(dest)}'";
                var result = client.RunCommand(cmd);
                if (result.ExitStatus != 0)
                    throw new InvalidOperationException($"Move failed: {result.Error}");
            }, ct);
        }
        finally
        {
            client.Dispose();
            keyFile?.Dispose();
        }
    }

    public async Task SftpDownloadFileAsync(string connectionId, string remotePath, string localPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        ValidatePath(remotePath);
        // Set only once the local file has been opened, so the catch deletes only a file this call
        // created or truncated. An earlier failure, such as a missing remote path, leaves any
        // existing local file untouched.
        var localFileOpened = false;
        var conn = GetConnectionOrThrow(connectionId);
        var (client, keyFile) = CreateSftpClient(conn);
        try
        {
            await Task.Run(() =>
            {
                client.Connect();
                ct.ThrowIfCancellationRequested();
                var attrs = client.GetAttributes(remotePath);
                var totalSize = attrs.Size;
                using var stream = client.OpenRead(remotePath);
                // FileMode.Create truncates an existing local file, which is why partial output is
                // deleted on failure.
                using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);
                localFileOpened = true;
                var buffer = new byte[81920];
                long totalRead = 0;
                int bytesRead;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    fileStream.Write(buffer, 0, bytesRead);
                    totalRead += bytesRead;
                    // Progress is a fraction from 0 to 1 and is skipped for zero-size files to
                    // avoid dividing by zero. For 163,840 bytes read in full chunks, it reports
                    // 0.5, 1.0, then the final 1.0 below.
                    if (totalSize > 0)
                        progress?.Report((double)totalRead / totalSize);
                }
                progress?.Report(1.0);
            }, ct);
        }
        catch
        {
            // By now the using statements inside the lambda have closed the local stream, so the
            // delete can proceed. Delete errors are swallowed so the original exception is the one
            // rethrown.
            try { if (localFileOpened) File.Delete(localPath); } catch { }
            throw;
        }
        finally
        {
            // Runs after the catch, so the client is disposed after any local cleanup, on success
            // and failure alike.
            client.Dispose();
            keyFile?.Dispose();
        }
    }
}
