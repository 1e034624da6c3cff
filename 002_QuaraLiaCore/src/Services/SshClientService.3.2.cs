/*
 * Implements remote file operations for saved SSH connections over SFTP and SSH shell commands,
 * plus per-connection SFTP favorites and favorite folders kept in the shared connection list. Each
 * file operation validates its paths, resolves the saved connection, opens a fresh client with its
 * key file, runs the blocking library calls inside Task.Run and disposes both client and key file
 * when done; the streaming download instead hands them to the returned stream. Sudo writes take
 * two phases: an SFTP upload to a random /tmp file as the SSH user, then an SSH command that
 * copies it into place, with the temp file removed if either phase fails. Favorite edits change
 * the list under _lock, serialize it there, and write the JSON after the lock is released.
 */
using System;

using System.Collections.Generic;



using System.IO;

using System.Linq;

using System.Net.Http;

using System.Net.Sockets;

using System.Runtime.InteropServices;

using System.Text;

using System.Threading;

using System.Threading.Tasks;

using System.Text.Json;




using Renci.SshNet;

using Renci.SshNet.Common;

using Renci.SshNet.Sftp;

using Renci.SshNet.Security;

using QuaraLia.Core.Models;

using QuaraLia.Core.Services;



namespace QuaraLia.Core.Services;



/// <summary>

/// SSH client service for managing saved SSH connections with full remote server management.

/// </summary>

public partial class SshClientService : IDisposable

{

    // ==================== SFTP FILE TRANSFER OPERATIONS ====================



    /// <summary>

    /// Download a file from remote server via SFTP.

    /// Returns a Stream with the file contents.

    /// IMPORTANT: The caller is responsible for disposing the stream, which also disposes the SFTP connection.

    /// Use the returned tuple (Stream, FileName, FileSize) and dispose the stream when done.

    /// </summary>

    public async Task<(Stream Stream, string FileName, long FileSize)> SftpDownloadAsync(

        string connectionId, string remotePath, CancellationToken ct = default)

    {

        // Validation comes before the connection lookup and before any client is created, so a
        // rejected path never opens a network connection.
        ValidatePath(remotePath);

        var conn = GetConnectionOrThrow(connectionId);



        // The client and key file are created outside Task.Run so that the catch below can still
        // dispose them if connecting, reading attributes or opening the stream fails.
        var (client, keyFile) = CreateSftpClient(conn);

        try

        {

            return await Task.Run(() =>

            {

                client.Connect();

                ct.ThrowIfCancellationRequested();



                // Attributes are read first so the size can be returned with the stream; a missing
                // path throws here and reaches the catch.
                var attrs = client.GetAttributes(remotePath);



                // Use OpenRead instead of ReadAllBytes to avoid loading entire file into memory

                var sftpStream = client.OpenRead(remotePath);

                // Forward slashes count as separators on every .NET platform, so /var/log/app.log
                // gives app.log.
                var fileName = Path.GetFileName(remotePath);



                // Wrap in a disposable stream that disconnects the SFTP client when disposed

                var resultStream = new SftpDownloadStream(sftpStream, client, keyFile);



                // On success nothing is disposed in this method: the SftpDownloadStream now holds
                // the client and key file, and the caller's disposal of the returned stream is
                // what closes the connection.
                return (resultStream as Stream, fileName, attrs.Size);

            }, ct);

        }

        catch

        {

            // If setup fails, clean up resources

            client.Dispose();

            keyFile?.Dispose();

            // The catch also covers cancellation, including a token cancelled before Task.Run
            // starts the lambda.
            throw;

        }

    }



    /// <summary>

    /// Upload a file to remote server via SFTP.

    /// When <paramref name="useSudo"/> is true, the file is uploaded to a temporary location

    /// as the SSH user, then copied to the destination path with sudo.

    /// </summary>

    public async Task<SftpFileInfo> SftpUploadAsync(string connectionId, string remotePath,

        Stream fileStream, string fileName, bool useSudo = false, CancellationToken ct = default)

    {

        ValidatePath(remotePath);

        var conn = GetConnectionOrThrow(connectionId);



        // The SFTP subsystem runs with the SSH user's rights, so a sudo write needs a staging file
        // plus a separate shell command.
        if (useSudo)

        {

            // Sudo upload: upload to temp file, then sudo cp to destination.

            var tmpPath = $"/tmp/.sftp-upload-{Guid.NewGuid():N}";

            // Phase 1 uses its own SFTP client, disposed in finally before phase 2 creates the SSH
            // client, so the two connections never overlap.
            var (client, keyFile) = CreateSftpClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    client.Connect();

                    ct.ThrowIfCancellationRequested();

                    // The temp file is created through CreateSecureTmpFile before UploadFile
                    // writes into it.
                    CreateSecureTmpFile(client, tmpPath);

                    client.UploadFile(fileStream, tmpPath);

                }, ct);

            }

            catch

            {

                // A failed or cancelled upload removes the temp file through
                // TryRemoveRemoteTmpFile, then rethrows the original exception.
                TryRemoveRemoteTmpFile(conn, tmpPath);

                throw;

            }

            finally

            {

                client.Dispose();

                keyFile?.Dispose();

            }



            // Step 2: Sudo cp from temp to destination

            var (sshClient, sshKeyFile) = CreateSshClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    sshClient.Connect();

                    ct.ThrowIfCancellationRequested();

                    // The connection's username is passed to BuildSudoCpCommand along with both
                    // paths; a nonzero exit status turns the command's stderr into the exception
                    // message.
                    var cmd = sshClient.RunCommand(BuildSudoCpCommand(tmpPath, remotePath, conn.Username));

                    if (cmd.ExitStatus != 0) throw new InvalidOperationException($"Sudo upload failed: {cmd.Error}");

                }, ct);

            }

            catch

            {

                // A failed copy removes the temp file in the same way as a failed upload.
                TryRemoveRemoteTmpFile(conn, tmpPath);

                throw;

            }

            finally

            {

                sshClient.Dispose();

                sshKeyFile?.Dispose();

            }



            try

            {

                // Metadata is read again over a new connection; the file is already in place at
                // this point, so a failure here must not fail the upload.
                return await GetSftpFileInfoAsync(conn, remotePath, ct);

            }

            catch

            {

                // The fallback is built locally: Size is the caller's stream length when the
                // stream can seek and 0 otherwise, LastModified is local UTC time rather than the
                // server's, and IsDirectory, IsSymbolicLink and Permissions keep their defaults.
                return new SftpFileInfo

                {

                    Name = Path.GetFileName(remotePath),

                    FullPath = remotePath,

                    Size = fileStream.CanSeek ? fileStream.Length : 0,

                    LastModified = DateTime.UtcNow

                };

            }

        }



        // Non-sudo upload

        {

            // Without sudo, the upload and the metadata read share one connection, so the returned
            // info is the server's view of the file just written.
            var (client, keyFile) = CreateSftpClient(conn);

            try

            {

                return await Task.Run(() =>

                {

                    client.Connect();

                    ct.ThrowIfCancellationRequested();

                    // The caller's stream is not disposed by this method; the caller still owns
                    // it.
                    client.UploadFile(fileStream, remotePath);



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

                keyFile?.Dispose();

            }

        }

    }



    /// <summary>

    /// Delete a file on remote server via SFTP

    /// </summary>

    public async Task SftpDeleteAsync(string connectionId, string path, bool useSudo = false,

        CancellationToken ct = default)

    {

        ValidatePath(path);

        var conn = GetConnectionOrThrow(connectionId);



        if (useSudo)

        {

            // Use sudo to delete - useful for protected paths

            var (client, keyFile) = CreateSshClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    client.Connect();

                    ct.ThrowIfCancellationRequested();

                    // Detect if path is a directory vs file for proper sudo command

                    var checkCmd = $"test -d '{ShellEscape(path)}' && echo DIR || echo FILE";

                    // The shell prints DIR only when test -d succeeds; any other output, including
                    // the output for a path that does not exist, selects rm -f, which exits 0 when
                    // nothing matches.
                    var checkResult = client.RunCommand(checkCmd);

                    // rmdir removes only empty directories, so a non-empty directory gives a
                    // nonzero exit and the exception below.
                    var deleteCmd = checkResult.Result.Trim() == "DIR"

                        ? $"sudo rmdir '{ShellEscape(path)}'"

                        : $"sudo rm -f '{ShellEscape(path)}'";

                    var cmd = client.RunCommand(deleteCmd);

                    if (cmd.ExitStatus != 0) throw new InvalidOperationException($"Delete failed: {cmd.Error}");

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

                    // Attributes choose between removing a directory and removing a file; a
                    // missing path throws from GetAttributes before anything is deleted.
                    var attrs = client.GetAttributes(path);

                    if (attrs.IsDirectory)

                    {

                        // Only an SshException from removing the directory is rewrapped with the
                        // path; other exceptions and errors from DeleteFile propagate unchanged.
                        try { client.DeleteDirectory(path); }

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



    /// <summary>

    /// Create a directory on remote server via SFTP

    /// </summary>

    public async Task SftpMkdirAsync(string connectionId, string path, bool useSudo = false,

        CancellationToken ct = default)

    {

        ValidatePath(path);

        var conn = GetConnectionOrThrow(connectionId);



        if (useSudo)

        {

            // Use SSH RunCommand to wrap in sudo - SFTP subsystem doesn't support sudo directly

            var (client, keyFile) = CreateSshClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    client.Connect();

                    ct.ThrowIfCancellationRequested();

                    // This is plain mkdir without -p: the parent must already exist, and a target
                    // that already exists gives a nonzero exit.
                    var cmd = client.RunCommand($"sudo mkdir '{ShellEscape(path)}'");

                    if (cmd.ExitStatus != 0) throw new InvalidOperationException($"Create directory failed: {cmd.Error}");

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

                    // CreateDirectory creates one level only, so a missing parent makes this call
                    // throw.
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



    /// <summary>

    /// Read a text file from remote server via SFTP.

    /// </summary>

    public async Task<(string Content, long FileSize)> SftpReadFileAsync(string connectionId, string path,

        CancellationToken ct = default)

    {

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

                // 10 * 1024 * 1024 = 10,485,760 bytes.
                const long MaxSize = 10 * 1024 * 1024;

                // The message uses integer division, so a 15,728,640-byte file reports 15 MB, and
                // an 11,000,000-byte file is rejected but reported as 10 MB.
                if (attrs.Size > MaxSize)

                    throw new InvalidOperationException(

                        $"File too large to read as text ({attrs.Size / 1024 / 1024} MB). Maximum is {MaxSize / 1024 / 1024} MB.");



                using var stream = client.OpenRead(path);

                using var ms = new MemoryStream();

                var buffer = new byte[81920];

                long totalRead = 0;

                int read;

                // The running total is checked again while reading because the file can grow after
                // its attributes were read. The check comes before ms.Write, so the memory stream
                // never holds more than MaxSize bytes.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)

                {

                    // Cancellation is checked once per 80 KB chunk, so a cancelled read stops
                    // within one more chunk.
                    ct.ThrowIfCancellationRequested();

                    totalRead += read;

                    if (totalRead > MaxSize)

                        throw new InvalidOperationException($"File exceeded {MaxSize / 1024 / 1024} MB during read.");

                    ms.Write(buffer, 0, read);

                }

                // GetBuffer avoids a copy but can be longer than the data written, so decoding is
                // bounded by ms.Length. The int cast fits because the length is capped at 10 MB,
                // and invalid UTF-8 sequences decode to replacement characters.
                var content = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);

                // FileSize is the number of bytes actually read, which can differ from the size in
                // the attributes read earlier.
                return (content, ms.Length);

            }, ct);

        }

        finally

        {

            client.Dispose();

            keyFile?.Dispose();

        }

    }



    /// <summary>

    /// Write a text file to remote server via SFTP.

    /// </summary>

    public async Task SftpWriteFileAsync(string connectionId, string path, string content,

        bool useSudo = false, CancellationToken ct = default)

    {

        ValidatePath(path);

        var conn = GetConnectionOrThrow(connectionId);



        if (useSudo)

        {

            // This follows the same two-phase flow as the sudo upload with its own temp-file
            // prefix: the text is staged in a random /tmp file as the SSH user, then copied into
            // place with sudo.
            var tmpPath = $"/tmp/.sftp-write-{Guid.NewGuid():N}";

            var (client, keyFile) = CreateSftpClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    client.Connect();

                    ct.ThrowIfCancellationRequested();

                    CreateSecureTmpFile(client, tmpPath);

                    // Encoding.UTF8.GetBytes emits no byte-order mark, so the remote file starts
                    // directly with the content.
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));

                    client.UploadFile(ms, tmpPath);

                }, ct);

            }

            catch

            {

                TryRemoveRemoteTmpFile(conn, tmpPath);

                throw;

            }

            finally

            {

                client.Dispose();

                keyFile?.Dispose();

            }



            var (sshClient, sshKeyFile) = CreateSshClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    sshClient.Connect();

                    ct.ThrowIfCancellationRequested();

                    // Unlike the upload, this returns no metadata, so no extra connection is
                    // opened after the copy.
                    var cmd = sshClient.RunCommand(BuildSudoCpCommand(tmpPath, path, conn.Username));

                    if (cmd.ExitStatus != 0)

                        throw new InvalidOperationException($"Sudo write failed: {cmd.Error}");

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

                    // The whole string is encoded in memory at once; no size limit is applied on
                    // this path.
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));

                    client.UploadFile(ms, path);

                }, ct);

            }

            finally

            {

                client.Dispose();

                keyFile?.Dispose();

            }

        }

    }



    /// <summary>

    /// Copy a file or directory on remote server via SSH cp -a.

    /// </summary>

    public async Task SftpCopyAsync(string connectionId, string source, string dest, bool useSudo = false,

        CancellationToken ct = default)

    {

        ValidatePath(source);

        ValidatePath(dest);

        var conn = GetConnectionOrThrow(connectionId);

        var (client, keyFile) = CreateSshClient(conn);

        try

        {

            await Task.Run(() =>

            {

                client.Connect();

                ct.ThrowIfCancellationRequested();

                // Both paths are escaped and single-quoted. cp -a copies directories recursively
                // and keeps modes and timestamps, and with sudo it also keeps ownership.
                var sudoPrefix = useSudo ? "sudo " : "";

                var cmd = client.RunCommand($"{sudoPrefix}cp -a '{ShellEscape(source)}' '{ShellEscape(dest)}'");

                if (cmd.ExitStatus != 0)

                    throw new InvalidOperationException($"Copy failed: {cmd.Error}");

            }, ct);

        }

        finally

        {

            client.Dispose();

            keyFile?.Dispose();

        }

    }



    /// <summary>

    /// Move a file or directory on remote server via SSH mv.

    /// </summary>

    public async Task SftpMoveAsync(string connectionId, string source, string dest, bool useSudo = false,

        CancellationToken ct = default)

    {

        ValidatePath(source);

        ValidatePath(dest);

        var conn = GetConnectionOrThrow(connectionId);

        var (client, keyFile) = CreateSshClient(conn);

        try

        {

            await Task.Run(() =>

            {

                client.Connect();

                ct.ThrowIfCancellationRequested();

                var sudoPrefix = useSudo ? "sudo " : "";

                // If dest is an existing directory, mv moves source inside it instead of renaming
                // it to dest.
                var cmd = client.RunCommand($"{sudoPrefix}mv '{ShellEscape(source)}' '{ShellEscape(dest)}'");

                if (cmd.ExitStatus != 0)

                    throw new InvalidOperationException($"Move failed: {cmd.Error}");

            }, ct);

        }

        finally

        {

            client.Dispose();

            keyFile?.Dispose();

        }

    }



    /// <summary>

    /// Download a file from remote server and write it directly to a local file (streaming).

    /// Used for large files where loading into memory would be excessive.

    /// </summary>

    public async Task SftpDownloadFileAsync(string connectionId, string remotePath, string localPath,

        IProgress<double>? progress = null, CancellationToken ct = default)

    {

        ValidatePath(remotePath);

        var conn = GetConnectionOrThrow(connectionId);

        var (client, keyFile) = CreateSftpClient(conn);

        // This flag is captured by the lambda so that the catch deletes the local file only if
        // this call created or truncated it. A failure before that point leaves any file already
        // at localPath untouched.
        var localFileOpened = false;

        try

        {

            await Task.Run(() =>

            {

                client.Connect();

                ct.ThrowIfCancellationRequested();



                var attrs = client.GetAttributes(remotePath);

                var totalSize = attrs.Size;



                using var sftpStream = client.OpenRead(remotePath);

                // FileMode.Create truncates an existing local file, and FileShare.None blocks
                // other openers until the transfer ends.
                using var fileOut = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);

                localFileOpened = true;



                var buffer = new byte[81920];

                long totalRead = 0;

                int read;



                while ((read = sftpStream.Read(buffer, 0, buffer.Length)) > 0)

                {

                    ct.ThrowIfCancellationRequested();

                    fileOut.Write(buffer, 0, read);

                    totalRead += read;



                    // Progress is a fraction from 0 to 1. With 163,840 bytes total, the second
                    // 81,920-byte chunk reports 1.0; a zero-size remote file skips this and gets
                    // only the final report.
                    if (totalSize > 0)

                        progress?.Report((double)totalRead / totalSize);

                }



                // The final 1.0 is reported even for empty files, so callers always see
                // completion.
                progress?.Report(1.0);

            }, ct);

        }

        catch

        {

            // Clean up partial file

            if (localFileOpened) { try { File.Delete(localPath); } catch { } }

            // The using declarations inside the lambda have closed both streams before this catch
            // runs, so File.Delete can succeed. Errors from the delete are swallowed so that the
            // original exception is the one rethrown.
            throw;

        }

        finally

        {

            client.Dispose();

            keyFile?.Dispose();

        }

    }



    /// <summary>

    /// Upload a file to remote server from a local stream (streaming).

    /// Used for large files where loading into memory would be excessive.

    /// </summary>

    public async Task SftpUploadFileAsync(string connectionId, string remotePath, Stream localStream,

        bool useSudo = false,

        IProgress<double>? progress = null, CancellationToken ct = default)

    {

        ValidatePath(remotePath);

        var conn = GetConnectionOrThrow(connectionId);

        // The total comes from the caller's stream only when it can seek; for a non-seekable
        // stream it is 0, and the caller then gets only the final progress report.
        var totalSize = localStream.CanSeek ? localStream.Length : 0L;



        if (useSudo)

        {

            var tmpPath = $"/tmp/.sftp-upload-{Guid.NewGuid():N}";

            var (client, keyFile) = CreateSftpClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    client.Connect();

                    ct.ThrowIfCancellationRequested();

                    CreateSecureTmpFile(client, tmpPath);

                    // The ProgressReportingStream wrapper is used only when a reporter exists and
                    // the total is known, because a fraction cannot be computed from a total of 0.
                    if (progress != null && totalSize > 0)

                    {

                        using var progressStream = new ProgressReportingStream(localStream, totalSize, progress);

                        client.UploadFile(progressStream, tmpPath);

                    }

                    else

                    {

                        client.UploadFile(localStream, tmpPath);

                    }

                }, ct);

            }

            catch

            {

                TryRemoveRemoteTmpFile(conn, tmpPath);

                throw;

            }

            finally

            {

                client.Dispose();

                keyFile?.Dispose();

            }



            var (sshClient, sshKeyFile) = CreateSshClient(conn);

            try

            {

                await Task.Run(() =>

                {

                    sshClient.Connect();

                    ct.ThrowIfCancellationRequested();

                    var cmd = sshClient.RunCommand(BuildSudoCpCommand(tmpPath, remotePath, conn.Username));

                    if (cmd.ExitStatus != 0) throw new InvalidOperationException($"Sudo upload failed: {cmd.Error}");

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

            // Completion is reported only after the sudo copy succeeds, not when the staging
            // upload ends.
            progress?.Report(1.0);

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

            // This is reached only after the upload returns, because exceptions skip it.
            progress?.Report(1.0);

        }

    }



    // ==================== SFTP FAVORITES OPERATIONS ====================



    public Task<List<SftpFavorite>> GetSftpFavoritesAsync(string connectionId)

    {

        // _lock guards _connections; every reader and writer of the list in this class takes it.
        lock (_lock)

        {

            // An unknown id throws synchronously from this non-async method, so the exception
            // reaches the caller directly rather than as a faulted task.
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId)

                ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");

            // The favorites are returned as new objects, so callers cannot change the shared list;
            // a connection with no list yields an empty one.
            return Task.FromResult((conn.SftpFavorites ?? new()).Select(f => new SftpFavorite

            {

                Path = f.Path,

                Label = f.Label

            }).ToList());

        }

    }



    public Task AddSftpFavoriteAsync(string connectionId, string path, string? label = null)

    {

        // Validation runs before Task.Run, so a bad path throws to the caller directly, while a
        // lookup failure inside the lambda faults the returned task.
        ValidatePath(path);

        return Task.Run(() =>

        {

            string json;

            lock (_lock)

            {

                var conn = _connections.FirstOrDefault(c => c.Id == connectionId)

                    ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");

                // A null list is created on the first add.
                conn.SftpFavorites ??= new List<SftpFavorite>();



                // Duplicates are matched by exact, case-sensitive path. A duplicate returns
                // without touching UpdatedAt and without writing to disk, and its label is not
                // updated.
                if (conn.SftpFavorites.Any(f => f.Path == path))

                    return; // already exists



                conn.SftpFavorites.Add(new SftpFavorite { Path = path, Label = label });

                conn.UpdatedAt = DateTime.UtcNow;

                // The JSON is produced inside the lock so that it reflects this change
                // consistently with other writers.
                SerializeConnections(out json);

            }

            // The disk write happens after the lock is released, so other callers of _lock are not
            // blocked by file I/O.
            FlushJson(ConnectionsPath, json);

        });

    }



    /// <summary>
    /// Unlike the add, this path is not validated; it is only compared against the stored
    /// favorites.
    /// </summary>
    public Task RemoveSftpFavoriteAsync(string connectionId, string path)

    {

        return Task.Run(() =>

        {

            string json;

            lock (_lock)

            {

                var conn = _connections.FirstOrDefault(c => c.Id == connectionId)

                    ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");

                // RemoveAll drops every favorite with a matching path, and a missing list counts
                // as 0 removed.
                var removed = conn.SftpFavorites?.RemoveAll(f => f.Path == path) ?? 0;

                // Nothing was removed, so the timestamp and the file on disk stay unchanged.
                if (removed == 0) return;

                conn.UpdatedAt = DateTime.UtcNow;

                SerializeConnections(out json);

            }

            FlushJson(ConnectionsPath, json);

        });

    }



    // ==================== FAVORITE FOLDERS (CRUD) OPERATIONS ====================



    public Task<List<SshFavoriteFolder>> GetFavoriteFoldersAsync(string connectionId)

    {

        lock (_lock)

        {

            var conn = _connections.FirstOrDefault(c => c.Id == connectionId)

                ?? throw new InvalidOperationException($"SSH connection '{connectionId}' not found");

            // Copies are made here as well, including SortOrder; the list keeps its stored order
            // and is not sorted by SortOrder.
            return Task.FromResult((conn.FavoriteFolders ?? new()).Select(f => new SshFavoriteFolder

            {

                Path = f.Path,

                Label = f.Label,

                SortOrder = f.SortOrder

            }).ToList());

        }

    }

}
