using QuaraLia.Core.Models;
using Renci.SshNet;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Services;

public partial class SshClientService : IDisposable
{
   // ── Connection CRUD ───────────────────────────────────────────────────

   public Task<SshConnection> CreateConnectionAsync(SshConnection request, string? password = null)
   {
      return Task.Run(() =>
      {
         if (string.IsNullOrWhiteSpace(request.Host))
            throw new ArgumentException("Host is required", nameof(request));
         ValidateHost(request.Host);
         if (string.IsNullOrWhiteSpace(request.Username))
            throw new ArgumentException("Username is required", nameof(request));
         ValidateUsername(request.Username);
         if (request.Port < 1 || request.Port > 65535)
            throw new ArgumentOutOfRangeException(nameof(request), "Port must be 1-65535");

         // Password-auth connections need a password at creation time — validate upfront
         if (request.AuthMethod == SshAuthMethod.Password && string.IsNullOrEmpty(password))
            throw new ArgumentException("Password is required for password-based authentication", nameof(password));

         // A shallow copy is enough here because only scalar fields are set on it below.
         var conn = CloneConnection(request, deep: false);
         var now = DateTime.UtcNow;
         conn.CreatedAt = now;
         conn.UpdatedAt = now;

         // Include cloud-auth ownership
         var auth = _cloudAuth;
         if (auth != null && auth.IsAuthenticated)
         {
            // ??= keeps any owner the request already set. The signed-in cloud user is filled in
            // only where the request left the owner null.
            conn.OwnerUserId ??= auth.UserId;
            conn.OwnerEmail ??= auth.UserEmail;
         }

         string json;
         lock (_lock)
         {
            // Generate a unique ID
            string id;
            // Retry until the new ID matches no stored connection. A GUID clash is not expected,
            // but this keeps IDs unique within _connections.
            do { id = Guid.NewGuid().ToString("N"); }
            while (_connections.Any(c => c.Id == id));
            conn.Id = id;

            // Validate SSH key association
            if (conn.AuthMethod == SshAuthMethod.Key
               && (string.IsNullOrEmpty(conn.SshKeyId) || !_keys.Any(k => k.Id == conn.SshKeyId)))
               throw new ArgumentException($"SSH key '{conn.SshKeyId}' not found");

            // Store password vault entry if provided
            if (conn.AuthMethod == SshAuthMethod.Password && !string.IsNullOrEmpty(password))
            {
               var secretName = $"ssh-conn-password-{conn.Id}";
               _vault.AddOrUpdate(new VaultEntry
               {
                  Name = secretName,
                  Category = VaultCategory.Ssh,
                  ValueProtected = SettingsService.Protect(password),
                  Tags = ["ssh-password"],
               });
               conn.PasswordSecretName = secretName;
            }

            _connections.Add(conn);
            // Serialize while holding the lock so the JSON is a consistent snapshot. The file
            // write happens after the lock is released so other callers are not blocked on disk
            // I/O.
            SerializeConnections(out json);
         }
         FlushJson(ConnectionsPath, json);

         // Optimistic push for the new connection
         OptimisticPushConnection(conn.Id);

         // Return a copy so the caller cannot change the object held in _connections.
         return CloneConnection(conn, deep: false);
      });
   }

   public Task UpdateConnectionAsync(string id, SshConnection request, string? password = null)
   {
      return Task.Run(() =>
      {
         if (string.IsNullOrWhiteSpace(request.Host))
            throw new ArgumentException("Host is required", nameof(request));
         ValidateHost(request.Host);
         if (string.IsNullOrWhiteSpace(request.Username))
            throw new ArgumentException("Username is required", nameof(request));
         ValidateUsername(request.Username);
         if (request.Port < 1 || request.Port > 65535)
            throw new ArgumentOutOfRangeException(nameof(request), "Port must be 1-65535");

         string json;
         lock (_lock)
         {
            var conn = _connections.FirstOrDefault(c => c.Id == id)
               ?? throw new InvalidOperationException($"SSH connection '{id}' not found");

            // Validate SSH key association when switching to key auth
            if (request.AuthMethod == SshAuthMethod.Key
               && (string.IsNullOrEmpty(request.SshKeyId) || !_keys.Any(k => k.Id == request.SshKeyId)))
               throw new ArgumentException($"SSH key '{request.SshKeyId}' not found");

            // Update password vault entry if provided
            var existingSecret = conn.PasswordSecretName;

            // Switching to password auth without a password — error (connection may never be usable otherwise)
            if (request.AuthMethod == SshAuthMethod.Password
               && string.IsNullOrEmpty(password)
               && existingSecret == null)
               throw new ArgumentException("Password is required when switching to password-based authentication", nameof(password));

            // With password auth and no new password, the existing vault entry and
            // PasswordSecretName stay as they are.
            if (request.AuthMethod == SshAuthMethod.Password && !string.IsNullOrEmpty(password))
            {
               // Reuse the existing secret name so the vault entry is overwritten in place. A
               // second entry for the same connection is never created.
               var secretName = existingSecret ?? $"ssh-conn-password-{id}";
               _vault.AddOrUpdate(new VaultEntry
               {
                  Name = secretName,
                  Category = VaultCategory.Ssh,
                  ValueProtected = SettingsService.Protect(password),
                  Tags = ["ssh-password"],
               });
               conn.PasswordSecretName = secretName;
            }
            // Switching away from password — clean up vault entry + drop stored secret pointer
            else if (request.AuthMethod != SshAuthMethod.Password && existingSecret != null)
            {
               var oldEntry = _vault.GetByName(existingSecret);
               // The entry may already be gone from the vault. The pointer is cleared either way.
               if (oldEntry != null) _vault.Remove(oldEntry.Id);
               conn.PasswordSecretName = null;
            }

            conn.Name = request.Name;
            // When host or port changes, clear the pinned host key fingerprint so the
            // new host gets TOFU'd on next connect instead of being silently trusted.
            if (!string.Equals(conn.Host, request.Host, StringComparison.OrdinalIgnoreCase)
               || conn.Port != request.Port)
            {
               // A stale fingerprint would otherwise reject the new server's key or wrongly match
               // it. Host names are compared ignoring case, so "Server" and "server" count as the
               // same host.
               conn.KnownHostFingerprint = null;
            }
            conn.Host = request.Host;
            conn.Port = request.Port;
            conn.Username = request.Username;
            conn.AuthMethod = request.AuthMethod;
            conn.SshKeyId = request.SshKeyId;
            // Copy the lists so the stored connection never shares list instances with the
            // request. A null list becomes an empty one.
            conn.FavoriteFolders = (request.FavoriteFolders ?? []).ToList();
            conn.SftpFavorites = (request.SftpFavorites ?? []).ToList();
            conn.SharedWithUserIds = (request.SharedWithUserIds ?? []).ToList();
            conn.OwnerUserId = request.OwnerUserId;
            conn.OwnerEmail = request.OwnerEmail;
            // A full edit is taken to resolve a sync warning and any pending credential setup, so
            // both flags are reset.
            conn.SyncWarning = null;
            conn.NeedsCredentialSetup = false;
            conn.UpdatedAt = DateTime.UtcNow;

            SerializeConnections(out json);
         }
         FlushJson(ConnectionsPath, json);

         OptimisticPushConnection(id);
      });
   }

   // ── Lightweight metadata update (no password/key changes) ────────────

   public Task UpdateConnectionMetadataAsync(string id, string name, string host, int port, string username)
   {
      return Task.Run(() =>
      {
         if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Host is required", nameof(host));
         ValidateHost(host);
         if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("Username is required", nameof(username));
         ValidateUsername(username);
         if (port < 1 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be 1-65535");

         string json;
         lock (_lock)
         {
            var conn = _connections.FirstOrDefault(c => c.Id == id)
               ?? throw new InvalidOperationException($"SSH connection '{id}' not found");
            conn.Name = name;
            // Host/port change → reset pinned fingerprint (TOFU will re-capture on next connect)
            if (!string.Equals(conn.Host, host, StringComparison.OrdinalIgnoreCase)
               || conn.Port != port)
            {
               // Same rule as in UpdateConnectionAsync: a new host or port forgets the pinned key,
               // so the next connect pins it again.
               conn.KnownHostFingerprint = null;
            }
            conn.Host = host;
            conn.Port = port;
            conn.Username = username;
            conn.UpdatedAt = DateTime.UtcNow;
            SerializeConnections(out json);
         }
         FlushJson(ConnectionsPath, json);

         OptimisticPushConnection(id);
      });
   }

   public Task DeleteConnectionAsync(string id)
   {
      return Task.Run(() =>
      {
         string? passwordSecretName;
         int? serverConnId;
         string json;
         lock (_lock)
         {
            var conn = _connections.FirstOrDefault(c => c.Id == id)
               ?? throw new InvalidOperationException($"SSH connection '{id}' not found");
            passwordSecretName = conn.PasswordSecretName;
            // Capture these values inside the lock, because the connection object is removed from
            // the list just below.
            serverConnId = conn.ServerSshConnectionId;
            _connections.Remove(conn);
            SerializeConnections(out json);
         }
         FlushJson(ConnectionsPath, json);

         // Optimistic push: remove row on server
         if (serverConnId is not null)
            OptimisticDeleteConnection(serverConnId.Value);

         // Delete vault entry if password was linked
         if (passwordSecretName != null)
         {
            try
            {
               var entry = _vault.GetByName(passwordSecretName);
               if (entry != null) _vault.Remove(entry.Id);
            }
            catch (Exception)
            {
               // Vault key may be rotated or unavailable; JSON already cleaned
            }
         }

         // Dispose the TOFU lock semaphore for this connection
         if (_tofuLocks.TryRemove(id, out SemaphoreSlim? sem))
            sem.Dispose();
      });
   }

   // ── Connection testing ─────────────────────────────────────────────

   public async Task<SshTestResult> TestConnectionAsync(string id, CancellationToken ct = default)
   {
      SshConnection conn;
      lock (_lock)
      {
         conn = _connections.FirstOrDefault(c => c.Id == id)
            ?? throw new InvalidOperationException($"SSH connection '{id}' not found");
         // Clone so later changes to the stored connection don't affect this test
         conn = CloneConnection(conn, deep: true);
      }

      // Unlike GetConnectionOrThrow, this reports the missing credentials as a failed result
      // instead of throwing.
      if (conn.NeedsCredentialSetup)
         return new SshTestResult(false, "Connection requires password — configure it in Infrastructure before connecting.");

      try
      {
         var (client, keyFile) = CreateSshClient(conn);
         try
         {
            // A test uses a 10-second timeout instead of DefaultConnectionTimeout, so an
            // unreachable host fails sooner.
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
            // SshClient.Connect() is blocking, so run it on the thread pool
            await Task.Run(() =>
            {
               client.Connect();
            }, ct);
            var serverVersion = client.ConnectionInfo.ServerVersion ?? "unknown";
            client.Disconnect();

            // Update LastConnectedAt
            string json = "";
            lock (_lock)
            {
               // The connection may have been deleted during the test. In that case json stays
               // empty and nothing is written.
               var existing = _connections.FirstOrDefault(c => c.Id == id);
               if (existing != null)
               {
                  existing.LastConnectedAt = DateTime.UtcNow;
                  existing.UpdatedAt = DateTime.UtcNow;
                  SerializeConnections(out json);
               }
            }
            if (!string.IsNullOrEmpty(json))
               FlushJson(ConnectionsPath, json);

            return new SshTestResult(true, $"Connected successfully to {conn.Host}:{conn.Port} (server: {serverVersion})");
         }
         finally
         {
            client.Dispose();
            keyFile?.Dispose();
         }
      }
      catch (OperationCanceledException)
      {
         // Cancellation is rethrown so callers can tell it apart from a connection failure, which
         // is returned as a result.
         throw;
      }
      catch (Exception ex)
      {
         // Any other error, including auth resolution and host key rejection, becomes a failed
         // result carrying the exception message.
         return new SshTestResult(false, $"Connection failed: {ex.Message}");
      }
   }

   // ── Auth resolution ──────────────────────────────────────────────────

   private (string? password, PrivateKeyFile? keyFile) ResolveAuth(SshConnection conn)
   {
      if (conn.AuthMethod == SshAuthMethod.Password)
      {
         // A password connection with no secret name has no usable credentials, so it cannot
         // authenticate.
         if (conn.PasswordSecretName == null)
            throw new InvalidOperationException("No password configured — this connection was synced from another device. Please set the password via Edit connection.");

         var entry = _vault.GetByName(conn.PasswordSecretName)
            ?? throw new InvalidOperationException("Password vault entry not found");
         var password = _vault.GetDecryptedValue(entry.Id);
         if (string.IsNullOrEmpty(password))
            throw new InvalidOperationException("Failed to decrypt SSH password — the vault entry may be corrupted. Try re-entering the password.");
         return (password, null);
      }

      // Key-based auth
      if (string.IsNullOrEmpty(conn.SshKeyId))
         throw new InvalidOperationException("No SSH key specified for key-based authentication");

      string privKeySecretName;
      bool hasPassphrase;
      string? passphraseSecretName;
      lock (_lock)
      {
         var key = _keys.FirstOrDefault(k => k.Id == conn.SshKeyId)
            ?? throw new InvalidOperationException($"SSH key '{conn.SshKeyId}' not found");
         privKeySecretName = key.PrivateKeySecretName;
         hasPassphrase = key.HasPassphrase;
         passphraseSecretName = key.PassphraseSecretName;
      }

      if (string.IsNullOrEmpty(privKeySecretName))
         throw new InvalidOperationException("Private key vault entry not found");

      var keyEntry = _vault.GetByName(privKeySecretName)
         ?? throw new InvalidOperationException("Private key vault entry not found");
      var privateKeyPem = _vault.GetDecryptedValue(keyEntry.Id);
      if (string.IsNullOrEmpty(privateKeyPem))
         throw new InvalidOperationException("Failed to decrypt SSH private key — the vault entry may be corrupted. Try re-importing the key.");

      string? passphrase = null;
      // A passphrase entry that is missing or unreadable is not an error here. The key is then
      // loaded without a passphrase.
      if (hasPassphrase && passphraseSecretName != null)
      {
         var passphraseEntry = _vault.GetByName(passphraseSecretName);
         if (passphraseEntry != null)
            passphrase = _vault.GetDecryptedValue(passphraseEntry.Id);
      }

      // The PEM is read from memory, so the decrypted key is never written to a file.
      var keyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(privateKeyPem));
      // An empty passphrase is treated the same as having no passphrase.
      var keyFile = !string.IsNullOrEmpty(passphrase)
         ? new PrivateKeyFile(keyStream, passphrase)
         : new PrivateKeyFile(keyStream);
      return (null, keyFile);
   }

   private (SshClient client, PrivateKeyFile? keyFile) CreateSshClient(SshConnection conn)
   {
      var (password, keyFile) = ResolveAuth(conn);
      SshClient client;
      if (password != null)
      {
         client = new SshClient(conn.Host, conn.Port, conn.Username, password);
      }
      else
      {
         client = new SshClient(conn.Host, conn.Port, conn.Username, keyFile!);
      }
      client.ConnectionInfo.Timeout = DefaultConnectionTimeout;
      RegisterHostKeyVerification(client, conn);
      // The key file is returned only for key auth, and the caller must dispose it after the
      // client.
      return (client, password != null ? null : keyFile);
   }

   private (SftpClient client, PrivateKeyFile? keyFile) CreateSftpClient(SshConnection conn)
   {
      var (password, keyFile) = ResolveAuth(conn);
      SftpClient client;
      if (password != null)
      {
         client = new SftpClient(conn.Host, conn.Port, conn.Username, password);
      }
      else
      {
         client = new SftpClient(conn.Host, conn.Port, conn.Username, keyFile!);
      }
      client.ConnectionInfo.Timeout = DefaultConnectionTimeout;
      // SFTP operations get 5 minutes, which is separate from the connect timeout set above.
      client.OperationTimeout = TimeSpan.FromMinutes(5);
      RegisterHostKeyVerification(client, conn);
      // The same ownership rule as CreateSshClient applies: the caller disposes both the client
      // and any returned key file.
      return (client, password != null ? null : keyFile);
   }

   /// <summary>
   /// Wires up host key fingerprint verification against the server connection.
   /// If a fingerprint is already stored for this connection, the client will reject
   /// the server key if it doesn't match (MITM protection). If no fingerprint is stored,
   /// the first connection's fingerprint is saved (trust-on-first-use).
   /// </summary>
   private void RegisterHostKeyVerification(BaseClient client, SshConnection conn)
   {
      client.HostKeyReceived += (_, e) =>
      {
         // Compute SHA-256 fingerprint of the server's host key
         var sha = SHA256.HashData(e.HostKey);
         // ToHexString produces upper-case hex. Comparisons below ignore case, so a fingerprint
         // stored in lower case still matches.
         var fingerprint = Convert.ToHexString(sha);

         // Re-read the latest fingerprint from _connections under lock — the connection
         // object passed in may be a stale copy.
         string? knownFingerprint;
         lock (_lock)
         {
            // If the connection was deleted meanwhile, fall back to the fingerprint on the copy
            // the client was built from.
            knownFingerprint = _connections.FirstOrDefault(c => c.Id == conn.Id)?.KnownHostFingerprint
               ?? conn.KnownHostFingerprint;
         }

         if (string.IsNullOrEmpty(knownFingerprint))
         {
            // Trust on first use — save this fingerprint.
            // The semaphore in SaveKnownHostFingerprint guards against two simultaneous
            // connections both finding no stored fingerprint.
            SaveKnownHostFingerprint(conn.Id, fingerprint);
            // Trust is granted only after SaveKnownHostFingerprint returns. A conflicting
            // concurrent save throws out of this handler before CanTrust is set.
            e.CanTrust = true;
         }
         else
         {
            // Once a fingerprint is pinned, only an exact match, ignoring case, is trusted.
            e.CanTrust = string.Equals(knownFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase);
         }
      };
   }

   /// <summary>
   /// Saves the known host fingerprint for a connection under <c>_lock</c>,
   /// protected by a per-connection semaphore. This prevents the TOCTOU race where two
   /// concurrent connections (e.g., opening a terminal while the SFTP browser also connects)
   /// both find no stored fingerprint and one writes a fingerprint that <i>mismatches</i> the
   /// other's key.
   /// </summary>
   private void SaveKnownHostFingerprint(string connectionId, string fingerprint)
   {
      // GetOrAdd gives every caller for the same ID the same semaphore, so saves for one
      // connection run one at a time.
      var sem = _tofuLocks.GetOrAdd(connectionId, _ => new SemaphoreSlim(1, 1));
      sem.Wait();
      try
      {
         string json;
         lock (_lock)
         {
            var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
            // The connection was deleted, so nothing is pinned and nothing is written. The finally
            // block still releases the semaphore.
            if (conn == null) return;

            if (!string.IsNullOrEmpty(conn.KnownHostFingerprint))
            {
               // Fingerprint was stored (e.g., by a concurrent connection just now).
               // Verify this connection's fingerprint matches the stored one.
               if (!string.Equals(conn.KnownHostFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
               {
                  throw new InvalidOperationException(
                     $"Host key fingerprint conflict for connection '{connectionId}'. " +
                     $"Expected: {conn.KnownHostFingerprint}, Got: {fingerprint}. Possible MITM attack.");
               }
               // The stored value matches, so there is nothing to write.
               return;
            }

            conn.KnownHostFingerprint = fingerprint;
            SerializeConnections(out json);
         }
         // Flush outside the lock to avoid blocking reads; the semaphore ensures no concurrent writes.
         FlushJson(ConnectionsPath, json);
      }
      finally
      {
         sem.Release();
      }
   }

   private SshConnection GetConnectionOrThrow(string id)
   {
      lock (_lock)
      {
         var conn = _connections.FirstOrDefault(c => c.Id == id)
            ?? throw new InvalidOperationException($"SSH connection '{id}' not found");
         if (conn.NeedsCredentialSetup)
            throw new InvalidOperationException("Connection requires password — configure it in Infrastructure before connecting.");
         return CloneConnection(conn, deep: true);  // Clone so callers can't mutate the stored object
      }
   }

   // ── Input validation ──────────────────────────────────────────────

   private static void ValidateHost(string host)
   {
      // The regex check runs first. The explicit check for line breaks below still rejects \r and
      // \n even if the pattern lets them through.
      if (!ValidHostRegex.IsMatch(host))
         throw new ArgumentException("Host contains invalid characters", nameof(host));
      // Reject line breaks in the host
      if (host.Contains('\n') || host.Contains('\r'))
         throw new ArgumentException("Host contains invalid characters", nameof(host));
   }

   private static void ValidateUsername(string username)
   {
      if (!ValidUsernameRegex.IsMatch(username))
         throw new ArgumentException("Username contains invalid characters (only alphanumeric, dot, dash, underscore allowed)", nameof(username));
   }

   private static void ValidatePath(string path)
   {
      if (string.IsNullOrEmpty(path))
         throw new ArgumentException("Path cannot be null or empty", nameof(path));
      if (!path.StartsWith('/'))
         throw new ArgumentException("Path must be absolute", nameof(path));
      // Only a whole ".." segment is rejected. "/a/..b" and "/a/b.." pass this check.
      if (path.Split('/').Any(seg => seg == ".."))
         throw new ArgumentException("Path traversal ('..') is not allowed", nameof(path));
      // Block characters that could be interpreted by the remote shell as command-separators
      // or variable expansions.
      if (DangerousPathRegex.IsMatch(path))
      {
         // Give tilde-specific guidance when the path contains a tilde shortcut.
         if (path.Contains('~'))
            throw new ArgumentException(
               $"The '~' shortcut is not supported in SFTP paths. " +
               $"Please use the full absolute path (e.g. /home/user/Documents).", nameof(path));
         throw new ArgumentException("Path contains characters that are not allowed", nameof(path));
      }
   }

   /// <summary>
   /// Shell-safe escaping for use inside single quotes.
   /// Escapes embedded single quotes with the POSIX '\'' sequence.
   /// </summary>
   private static string ShellEscape(string s)
   {
      // For example, it's becomes it'\''s. The result is only safe when wrapped in single quotes,
      // which BuildSudoCpCommand does.
      return s.Replace("'", "'\\''");
   }

   /// <summary>
   /// Maps server auth_method string ("key" or "password") to SshAuthMethod enum.
   /// </summary>
   private static SshAuthMethod ParseAuthMethod(string? serverAuthMethod)
   {
      // Any value other than "password", including null or an unknown string, maps to Key.
      return string.Equals(serverAuthMethod, "password", StringComparison.OrdinalIgnoreCase)
         ? SshAuthMethod.Password
         : SshAuthMethod.Key;
   }

   /// <summary>
   /// Strips control characters, path separators, and null bytes from remote-controlled
   /// names to prevent injection via crafted filenames or connection names.
   /// </summary>
   private static string SanitizeSyncName(string? name)
   {
      if (string.IsNullOrWhiteSpace(name)) return "Unnamed";
      // Remove control chars, path separators, null bytes
      var cleaned = new string(name.Where(c => !char.IsControl(c) && c != '/' && c != '\\').ToArray());
      // Remove .. segments
      cleaned = cleaned.Replace("..", "");
      // Truncate to MaxSyncNameLength
      if (cleaned.Length > MaxSyncNameLength)
         cleaned = cleaned[..MaxSyncNameLength];
      // Cleaning can leave only whitespace or nothing, so the fallback check is repeated after
      // cleaning.
      return string.IsNullOrWhiteSpace(cleaned) ? "Unnamed" : cleaned;
   }

   /// <summary>
   /// Builds a shell command that captures the destination file's owner BEFORE writing,
   /// runs cp as sudo, then restores the original owner AFTER. This prevents sudo cp
   /// from leaving root ownership on the target file.
   ///
   /// If the destination is new (stat fails), uses the SSH user's uid:gid as fallback.
   /// </summary>
   private static string BuildSudoCpCommand(string tmpPath, string destPath, string sshUsername)
   {
      var srcEsc = ShellEscape(tmpPath);
      var destEsc = ShellEscape(destPath);
      var userEsc = ShellEscape(sshUsername);
      // If stat fails, the owner becomes user:group from id -gn. If that also fails, it becomes
      // user:user.
      return
         $"owner=$(stat -c '%u:%g' '{destEsc}' 2>/dev/null || echo \"{userEsc}:$(id -gn '{userEsc}' 2>/dev/null || echo '{userEsc}')\"); " +
         $"sudo cp '{srcEsc}' '{destEsc}'; rc=$?; " +
         $"if [ $rc -eq 0 ]; then sudo chown \"$owner\" '{destEsc}'; fi; " +
         $"sudo rm -f '{srcEsc}'; exit $rc";
   }

   // ── Terminal session creation (returns raw ShellStream) ───────────

   public async Task<(SshClient client, ShellStream stream, PrivateKeyFile? keyFile)> CreateTerminalSessionAsync(string connectionId, uint cols, uint rows, CancellationToken ct = default)
   {
      var conn = GetConnectionOrThrow(connectionId);
      var (client, keyFile) = CreateSshClient(conn);
      try
      {
         await Task.Run(() => { client.Connect(); }, ct);
         // cols and rows are also passed as the width and height arguments, with a 4096-byte
         // buffer.
         var stream = client.CreateShellStream("xterm", cols, rows, cols, rows, 4096);
         UpdateLastConnected(connectionId);
         // The caller owns the client, stream and key file from here on, and must dispose them.
         return (client, stream, keyFile);
      }
      catch
      {
         // On failure, including cancellation, dispose everything here, because the caller never
         // receives these objects.
         client.Dispose();
         keyFile?.Dispose();
         throw;
      }
   }

   // ── File transfer ──────────────────────────────────────────────────

   public async Task<List<SftpFileInfo>> SftpListAsync(string connectionId, string path, CancellationToken ct = default)
   {
      ValidatePath(path);

      var conn = GetConnectionOrThrow(connectionId);
      var (client, keyFile) = CreateSftpClient(conn);
      try
      {
         return await Task.Run(() =>
         {
            client.Connect();
            // Cancellation is checked only once the connection is made. ListDirectory itself is
            // not cancelled.
            ct.ThrowIfCancellationRequested();
            var items = client.ListDirectory(path);
            var results = new List<SftpFileInfo>();
            foreach (var item in items)
            {
               // "." and ".." are dropped so callers see only real entries.
               if (item.Name is "." or "..") continue; // skip self/parent refs
               results.Add(new SftpFileInfo
               {
                  Name = item.Name,
                  FullPath = item.FullName,
                  IsDirectory = item.IsDirectory,
                  IsSymbolicLink = item.IsSymbolicLink,
                  Size = item.Attributes.Size,
                  LastModified = item.Attributes.LastWriteTime,
                  Permissions = item.Attributes.GetPermissionsString(),
               });
            }
            return results;
         }, ct);
      }
      finally
      {
         client.Dispose();
         keyFile?.Dispose();
      }
   }
}
