using System.Net.Http;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using Renci.SshNet;

namespace QuaraLia.Core.Services;

/// <summary>
/// DeniedReason is set only for policy refusals. Error holds input, decryption, execution, or
/// timeout failures.
/// </summary>
public record SecretUseResult(bool Success, string? Output, string? Error, string? DeniedReason);

/// <summary>
/// Runs one allowlisted action with a vault secret. The order is action check, then host or origin
/// check, then decryption, then execution, then capped and redacted output.
/// </summary>
public sealed class SecretUseDispatcher
{
    /// <summary>
    /// 1,048,576 chars caps SSH output, HTTP response text and POST bodies.
    /// </summary>
    private const int MaxOutputChars = 1048576;

    private readonly SecretVaultService _vault;
    private readonly SshClientService _ssh;

    // 60s matches input.wait/general tool timeout; SSH/HTTP calls longer
    // than this would exceed the overall execute budget.
    private static readonly TimeSpan ActionTimeout = TimeSpan.FromSeconds(60);

    // Per-process HttpClient pool for secret.use http.get/http.post. Sharing one HttpClient amortizes
    // TCP+TLS handshakes across secret-use calls. PooledConnectionLifetime=10m refreshes connections
    // periodically. AllowAutoRedirect=false keeps the ExtractOrigin allowlist authoritative: a 3xx
    // response is returned to the caller rather than relocated to an origin the secret was never
    // authorized for.
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        AllowAutoRedirect = false,
    });

    // Header names that can override the request host, leak the real client identity, or
    // inject credentials for an unrelated account. Reject them explicitly even though
    // IsValidHeaderToken would otherwise pass these tokens.
    private static readonly HashSet<string> BlockedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host",
        "Referer",
        "User-Agent",
        "Cookie",
        "Set-Cookie",
        "Proxy-Authorization",
        "Transfer-Encoding",
        "Content-Length",
        "Connection",
        "Upgrade",
        "X-Forwarded-For",
        "X-Real-IP",
        "CF-Connecting-IP",
        "Forwarded",
        "Via",
    };

    // Strict blocklist for secret use (not a general shell sandbox).
    // Blocks common destructive/exfil/shell-escape patterns systematically.
    private static readonly string[] BlockedSshPatterns = new[]
    {
        // Destructive / disk
        "rm -rf", "rm -r ", "rm -f /",
        "mkfs.", "dd if=",
        "> /dev/sd",
        ":(){ :|:& };:",
        "chmod -R 777 /",
        // Shell escape
        "wget|sh", "curl|sh", "wget|bash", "curl|bash",
        "python -c", "python3 -c", "perl -e", "ruby -e", "node -e",
        "bash -c", "sh -c",
        // Process destruction
        "kill -9", "killall", "pkill",
        // Shell state corruption
        "truncate ",
        "shred ",
    };

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the command. The backslash form catches
    /// ".ssh\" spellings.
    /// </summary>
    private static readonly string[] BlockedSshSensitivePaths = new[]
    {
        "/etc/shadow", "/etc/passwd", "/etc/sudoers", "/etc/gshadow",
        ".ssh/", ".ssh\\",
        "/proc/", "/sys/",
        // Shell history (credential/secret retention)
        ".bash_history", ".zsh_history", ".sh_history",
    };

    // Load the persisted known_hosts store. Returns a fresh (empty) dictionary
    // if the file does not exist; throws if it is corrupt or cannot be read.
    private static Dictionary<string, string> LoadKnownHosts()
    {
        try
        {
            var path = KnownHostsPath;
            if (!File.Exists(path))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var json = File.ReadAllText(path);
            var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // A JSON null literal deserializes to null. The result is rewrapped because the
            // deserializer builds a dictionary with the default case-sensitive comparer.
            return dict != null
                ? new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            throw;
        }
    }

    // Path to the file-backed known-hosts store, so host-key pins survive a process restart.
    private static string KnownHostsPath =>
        Path.Combine(AppPaths.StateRoot, "QuaraLia", "secret-use-known-hosts.json");

    // Serializes TOFU check+insert+file-save as one atomic unit.
    private static void RegisterHostKeyVerification(SshClient client, string hostname, int port)
    {
        // Pins are keyed per host and port, so "Db" on 22 and "db" on 2222 are pinned separately,
        // while "Db" and "db" on 22 share one pin.
        var key = $"{hostname.ToLowerInvariant()}:{port}";
        client.HostKeyReceived += (_, e) =>
        {
            var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(e.HostKey));
            lock (_knownHostsLock)
            {
                // The file is reloaded inside the lock on every handshake, so a pin written by an
                // earlier connection is always seen before deciding first use.
                e.CanTrust = false;
                var dict = LoadKnownHosts();
                if (dict.TryGetValue(key, out var pinned))
                {
                    // A pinned host whose key fingerprint differs is refused, and the stored pin
                    // is never overwritten here.
                    e.CanTrust = string.Equals(pinned, fingerprint, StringComparison.OrdinalIgnoreCase);
                    return;
                }
                // First use: pin the presented key and trust it. If the write below fails, the pin
                // lives only in this local copy, so the next handshake treats the host as new
                // again.
                dict[key] = fingerprint;
                try
                {
                    FileHelper.AtomicWrite(KnownHostsPath,
                        System.Text.Json.JsonSerializer.Serialize(dict));
                }
                catch
                {
                    // Best-effort persist; don't block the SSH handshake on filesystem errors.
                }
                e.CanTrust = true;
            }
        };
    }

    /// <summary>
    /// Static, so all dispatcher instances in the process share one lock over the pin file.
    /// </summary>
    private static readonly object _knownHostsLock = new();

    // Regex-based blocked patterns that cannot be expressed as simple string
    // Contains checks. Covers GNU find delete variants, xargs-based file deletion and a
    // recursive rm whatever the order or case of its option letters.
    private static readonly System.Text.RegularExpressions.Regex BlockedSshRegex = new(
        @"(?:find\s+.*-delete|xargs\s+.*rm|mv\s+.*/dev/null|\brm\s+(?:\S+\s+)*-(?:[a-z]*r|-recursive))",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // Shell operators and metacharacters that can escape single-command sandboxes.
    // Checked before the pattern and sensitive-path blocklists.
    private static readonly string[] BlockedShellOperators = new[]
    {
        // Command chaining
        "&&", "||", "&",
        // Pipe (output redirection to socket/FIFO)
        "|",
        // Command substitution (execute subshell) — $( allows injecting commands;
        //   ` allows backtick substitution; both execute an embedded shell command.
        "$(", "${", "`",
        // Redirection
        ">", "<",
        // Glob/file listing (enumerate existing files on remote host)
        "*", "?", "[", "]",
    };

    // Bare shell variable reference: $ followed by A-Za-z or _.
    // Matches $HOME, $PATH, $_; catches unquoted $VAR that would evaluate to empty
    // and turn `rm $FOO` into `rm ` (delete arbitrary target).
    // Quotes are banned entirely in ValidateSshCommand, so this is the only remaining
    // variable-substitution surface.
    private static readonly System.Text.RegularExpressions.Regex BareVariableRegex = new(
        @"\$[A-Za-z_]",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    public SecretUseDispatcher(SecretVaultService vault, SshClientService ssh)
    {
        _vault = vault;
        _ssh = ssh;
    }

    public async Task<SecretUseResult> ExecuteAsync(
        string secretName,
        string action,
        JsonElement args,
        CancellationToken ct = default)
    {

        // An unknown secret name is reported as an error, not as a policy denial.
        var entry = _vault.GetByName(secretName);
        if (entry == null)
        {
            return new SecretUseResult(false, null, $"Secret '{secretName}' not found", null);
        }

        // Check allowed actions (empty list → reject all)
        if (entry.AllowedActions.Count == 0 || !entry.AllowedActions.Contains(action, StringComparer.OrdinalIgnoreCase))
        {
            var denied = $"Action '{action}' not in AllowedActions for secret '{secretName}'";
            ExecutorDiagnosticLog.LogSecurity("secret.use",
                $"name={secretName} action={action}", TrustProfile.TrustedExecutor, denied);
            // Policy refusals go in the last result slot. Operational failures such as a missing
            // parameter go in the third.
            return new SecretUseResult(false, null, null, denied);
        }

        // Dispatch to action
        return action.ToLowerInvariant() switch
        {
            "ssh.exec" => await ExecuteSshAsync(entry, args, ct),
            "http.get" => await ExecuteHttpAsync(entry, args, HttpMethod.Get, ct),
            "http.post" => await ExecuteHttpAsync(entry, args, HttpMethod.Post, ct),
            _ => Deny(entry.Name, action, $"Unknown action '{action}'"),
        };
    }

    private static string? ValidateSshCommand(string cmd)
    {
        // A newline or CR would start a second command in the remote shell.
        if (cmd.Contains('\n') || cmd.Contains('\r'))
            return "Command must not contain newline characters";
        if (cmd.Length > 4096)
            return "Command too long (max 4096 chars)";

        foreach (var op in BlockedShellOperators)
        {
            if (cmd.Contains(op))
                return $"Command contains blocked shell operator: {op}";
        }
        if (cmd.Contains(';'))
            return "Command contains blocked shell operator: ;";
        if (cmd.Contains('\'') || cmd.Contains('"'))
            return "Command contains blocked character: quotes";
        if (BareVariableRegex.IsMatch(cmd))
            return "Command contains blocked shell variable reference";

        // Whitespace is collapsed only for the pattern matching below.
        var normalized = System.Text.RegularExpressions.Regex.Replace(cmd.Trim(), @"\s+", " ");
        foreach (var pattern in BlockedSshPatterns)
        {
            if (normalized.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return $"Command contains blocked pattern: {pattern}";
        }
        foreach (var path in BlockedSshSensitivePaths)
        {
            if (normalized.Contains(path, StringComparison.OrdinalIgnoreCase))
                return $"Command references blocked sensitive path: {path}";
        }
        if (BlockedSshRegex.IsMatch(normalized))
            return "Command contains blocked pattern";

        return null;
    }

    private async Task<SecretUseResult> ExecuteSshAsync(
        VaultEntry entry,
        JsonElement args,
        CancellationToken ct)
    {
        // host must be a non-empty JSON string. Numbers and null are rejected.
        if (!args.TryGetProperty("host", out var hostP) || hostP.ValueKind != JsonValueKind.String
            || (hostP.GetString() is null or { Length: 0 }))
        {
            return new SecretUseResult(false, null, "Missing required parameter: host", null);
        }
        var host = hostP.GetString()!;

        if (!args.TryGetProperty("cmd", out var cmdP) || cmdP.ValueKind != JsonValueKind.String
            || (cmdP.GetString() is null or { Length: 0 }))
        {
            return new SecretUseResult(false, null, "Missing required parameter: cmd", null);
        }
        var cmd = cmdP.GetString()!;

        // The raw command is validated without trimming, so leading padding cannot hide a
        // blocked operator. The vault only gates WHO can reach a host, not WHAT commands are
        // safe to run, so the command is checked against a blocklist.
        var cmdErr = ValidateSshCommand(cmd);
        if (cmdErr != null)
        {
            ExecutorDiagnosticLog.LogSecurity("secret.use",
                $"name={entry.Name} action=ssh.exec cmd={cmd}",
                TrustProfile.TrustedExecutor, cmdErr);
            return new SecretUseResult(false, null, null, cmdErr);
        }

        // The "ssh" scheme has no default port, so a bare "db" yields Uri.Port -1 and maps to 22.
        // "db:2222" yields ("db", 2222).
        var (hostname, port) = ParseHostPort(host);
        if (hostname == null || port < 1 || port > 65535)
        {
            return new SecretUseResult(false, null, $"Invalid SSH host: {host}", null);
        }

        // Normalize "host:22" and "host" to the same form for AllowedHosts comparison.
        var normalizedHost = port == 22 ? hostname : $"{hostname}:{port}";

        // Check against AllowedHosts using structured matching (case-insensitive)
        var hostAllowed = entry.AllowedHosts.Any(h =>
        {
            var (hHostname, hPort) = ParseHostPort(h);
            // Allowlist entries that cannot be parsed never match.
            if (hHostname == null) return false;
            var hNorm = hPort == 22 ? hHostname : $"{hHostname}:{hPort}";
            return string.Equals(hNorm, normalizedHost, StringComparison.OrdinalIgnoreCase);
        });
        if (!hostAllowed)
        {
            var denied = $"Host '{host}' not in AllowedHosts for secret '{entry.Name}'";
            ExecutorDiagnosticLog.LogSecurity("secret.use",
                $"name={entry.Name} action=ssh.exec host={host}", TrustProfile.TrustedExecutor, denied);
            return new SecretUseResult(false, null, null, denied);
        }

        // The secret is decrypted only after every policy check has passed, so denied calls never
        // materialize it.
        var secret = _vault.GetDecryptedValue(entry.Id);
        if (string.IsNullOrEmpty(secret))
        {
            return new SecretUseResult(false, null, "Failed to decrypt secret", null);
        }

        try
        {
            // SSH.NET connect and execute block, so they run on a pool thread. The token is also
            // passed so a call cancelled before start never connects.
            var result = await Task.Run(() =>
            {
                // Missing or JSON-null username falls back to "root". A non-string value throws
                // here and is reported as an execution failure.
                var username = args.TryGetProperty("username", out var u) ? u.GetString() ?? "root" : "root";

                SshClient client;
                PrivateKeyFile? keyFile = null;
                // Ssh-category secrets hold private-key text. Any other category is used as a
                // password.
                if (entry.Category == VaultCategory.Ssh)
                {
                    using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(secret));
                    keyFile = new PrivateKeyFile(ms);
                    client = new SshClient(hostname, port, username, keyFile);
                }
                else
                {
                    client = new SshClient(hostname, port, username, secret);
                }

                using var _c = client;
                using var _k = keyFile;
                // The handler must be attached before Connect, because the host key is checked
                // during the handshake.
                RegisterHostKeyVerification(client, hostname, port);
                // Only the TCP/handshake phase is bounded by this 15s timeout. The command itself
                // is bounded by ActionTimeout.
                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
                client.Connect();

                using var command = client.CreateCommand(cmd);
                var asyncResult = command.BeginExecute();
                var waitResult = WaitHandle.WaitAny(
                    new[] { asyncResult.AsyncWaitHandle, ct.WaitHandle },
                    ActionTimeout);
                // WaitAny returns 0 only when the command finished. 1 means the caller cancelled,
                // and WaitHandle.WaitTimeout means the 60s budget ran out. Both tear the session
                // down and surface as OperationCanceledException.
                if (waitResult != 0)
                {
                    command.CancelAsync(false, 500);
                    client.Disconnect();
                    throw new OperationCanceledException();
                }
                command.EndExecute(asyncResult);
                var exitStatus = command.ExitStatus;
                var output = command.Result ?? "";
                var err = command.Error ?? "";
                if (!string.IsNullOrEmpty(err))
                {
                    // Example: stdout "a", stderr "b", exit 1 becomes "[exit code
                    // 1]\na\n[stderr]\nb".
                    output = string.IsNullOrEmpty(output) ? $"[stderr]\n{err}" : $"{output}\n[stderr]\n{err}";
                }
                if (exitStatus != 0)
                {
                    output = $"[exit code {exitStatus}]\n{output}";
                }
                // Cap output to prevent flooding the app via huge command responses.
                if (output.Length > MaxOutputChars)
                    output = output[..MaxOutputChars];
                // Redaction runs on the combined text, so the secret is scrubbed from stdout,
                // stderr and the exit prefix alike.
                output = RedactSecret(output, secret);
                return (output, exitStatus);
            }, ct);

            ExecutorDiagnosticLog.Write("secret.use",
                $"name={entry.Name} action=ssh.exec host={host} cmd={cmd}",
                TrustProfile.TrustedExecutor,
                result.exitStatus == 0 ? "ok" : $"exit {result.exitStatus}",
                "executed on " + host);

            // On a non-zero exit the output goes in the error slot rather than the output slot.
            return result.exitStatus == 0
                ? new SecretUseResult(true, result.output, null, null)
                : new SecretUseResult(false, null, result.output, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout — distinct from user cancellation.
            return new SecretUseResult(false, null, $"Action timed out ({ActionTimeout.TotalSeconds:F0}s)", null);
        }
        catch (Exception ex)
        {
            // Caller cancellation also lands here, because the filter above only takes the timeout
            // case. The message is redacted because exception text can echo connection details.
            var redacted = $"SSH execution failed: {ex.Message}";
            return new SecretUseResult(false, null, RedactSecret(redacted, secret), null);
        }
    }

    private async Task<SecretUseResult> ExecuteHttpAsync(
        VaultEntry entry,
        JsonElement args,
        HttpMethod method,
        CancellationToken ct)
    {
        if (!args.TryGetProperty("url", out var urlP) || urlP.ValueKind != JsonValueKind.String
            || (urlP.GetString() is null or { Length: 0 }))
        {
            return new SecretUseResult(false, null, "Missing required parameter: url", null);
        }
        var url = urlP.GetString()!;

        // Extract origin from URL for whitelist check
        var origin = ExtractOrigin(url);
        if (origin == null)
        {
            var malformed = $"Malformed URL: '{url}'";
            ExecutorDiagnosticLog.LogSecurity("secret.use",
                $"name={entry.Name} action={method.Method.ToLower()} url={url}",
                TrustProfile.TrustedExecutor, malformed);
            return new SecretUseResult(false, null, null, malformed);
        }

        if (!entry.AllowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
        {
            var denied = $"Origin '{origin}' not in AllowedOrigins for secret '{entry.Name}'";
            ExecutorDiagnosticLog.LogSecurity("secret.use",
                $"name={entry.Name} action={method.Method.ToLower()} origin={origin}",
                TrustProfile.TrustedExecutor, denied);
            return new SecretUseResult(false, null, null, denied);
        }

        var secret = _vault.GetDecryptedValue(entry.Id);
        if (string.IsNullOrEmpty(secret))
        {
            return new SecretUseResult(false, null, "Failed to decrypt secret", null);
        }

        try
        {
            // Use the per-process HttpClient pool (see Http at the top of this class) instead of a
            // per-call `new HttpClient` — amortizes TCP+TLS handshakes across secret-use calls and
            // honors PooledConnectionLifetime.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers sending the request and reading the whole body.
            timeoutCts.CancelAfter(ActionTimeout);

            var headerName = args.TryGetProperty("headerName", out var hn) ? hn.GetString() ?? "Authorization" : "Authorization";
            // Block header names that could leak credentials, override Host, or inject for wrong account.
            if (!IsValidHeaderToken(headerName))
            {
                var badToken = $"Header name '{headerName}' is not a valid HTTP token";
                ExecutorDiagnosticLog.LogSecurity("secret.use",
                    $"name={entry.Name} header={headerName}", TrustProfile.TrustedExecutor, badToken);
                return new SecretUseResult(false, null, null, badToken);
            }
            if (BlockedHeaders.Contains(headerName))
            {
                var denied = $"Header '{headerName}' is blocked for secret injection";
                ExecutorDiagnosticLog.LogSecurity("secret.use",
                    $"name={entry.Name} header={headerName}", TrustProfile.TrustedExecutor, denied);
                return new SecretUseResult(false, null, null, denied);
            }
            // Only Authorization gets the "Bearer " prefix. Any other header, e.g. "X-Api-Key",
            // carries the raw secret.
            var headerValue = headerName.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                ? $"Bearer {secret}"
                : secret;
            // CR/LF in secret → response splitting / credential forgery. IsValidHeaderToken
            // covers the header NAME but the header VALUE is secret-controlled and not sanitized at this point.
            if (headerValue.Contains('\r') || headerValue.Contains('\n'))
            {
                return new SecretUseResult(false, null, "Secret value contains CR/LF and cannot be used as an HTTP header", null);
            }

            using var request = new HttpRequestMessage(method, url);
            // TryAddWithoutValidation: header names like "X-Api-Key" or "CF-Access-Client-Id" are tokens,
            // not registered header types, so the strict HttpRequestHeaders API rejects them.
            request.Headers.TryAddWithoutValidation(headerName, headerValue);

            // A body is sent only with POST, and GET ignores it. A JSON string is sent unquoted;
            // any other JSON value is sent as its raw text, e.g. {"a":1}. The content type is
            // always application/json.
            if (method == HttpMethod.Post && args.TryGetProperty("body", out var body))
            {
                var bodyStr = body.ValueKind == JsonValueKind.String ? body.GetString() ?? "" : body.GetRawText();
                // The request body reuses the output cap of 1,048,576 chars.
                if (bodyStr.Length > MaxOutputChars)
                {
                    return new SecretUseResult(false, null, $"Request body too large: {bodyStr.Length} chars (max {MaxOutputChars})", null);
                }
                request.Content = new StringContent(bodyStr, System.Text.Encoding.UTF8, "application/json");
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed through
            // the capped loop below instead of being buffered whole in memory.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            using var stream = await response.Content.ReadAsStreamAsync(timeoutCts.Token);
            // CA1835: prefer Memory overload over char[] for non-blocking I/O.
            using var reader = new StreamReader(stream);
            var sb = new System.Text.StringBuilder();
            var buf = new char[8192];
            int total = 0;
            while (true)
            {
                // The last read is clamped to the room left under the cap. For example, with total
                // at 1,047,000 and n = 8192, only 1,576 chars are kept and the marker is appended.
                var n = await reader.ReadAsync(buf.AsMemory(), timeoutCts.Token);
                if (n <= 0) break;
                var take = Math.Min(n, MaxOutputChars - total);
                sb.Append(buf, 0, take);
                total += take;
                if (total >= MaxOutputChars)
                {
                    sb.Append("[truncated]");
                    break;
                }
            }
            var responseText = sb.ToString();
            // Redaction runs after truncation, on exactly the text returned.
            responseText = RedactSecret(responseText, secret);

            var statusCode = (int)response.StatusCode;
            var action = method == HttpMethod.Get ? "http.get" : "http.post";
            ExecutorDiagnosticLog.Write("secret.use",
                $"name={entry.Name} action={action} origin={origin}",
                TrustProfile.TrustedExecutor,
                statusCode is >= 200 and < 300 ? "ok" : $"http {statusCode}",
                $"status={response.StatusCode}");

            var prefix = $"[HTTP {statusCode} {response.ReasonPhrase}]\n";
            // Non-2xx responses still return their body, prefixed like "[HTTP 404 Not Found]\n",
            // but with success false.
            return new SecretUseResult(statusCode is >= 200 and < 300, prefix + responseText, null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SecretUseResult(false, null, $"Action timed out ({ActionTimeout.TotalSeconds:F0}s)", null);
        }
        catch (Exception ex)
        {
            var redacted = $"HTTP request failed: {ex.Message}";
            return new SecretUseResult(false, null, RedactSecret(redacted, secret), null);
        }
    }

    /// <summary>
    /// Accepts only the HTTP token character set. Colon, space, CR and LF are rejected, so a name
    /// cannot split a header line.
    /// </summary>
    private static bool IsValidHeaderToken(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var c in name)
        {
            var ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                     || c == '-' || c == '_' || c == '.' || c == '~' || c == '!' || c == '#'
                     || c == '$' || c == '%' || c == '&' || c == '\'' || c == '*' || c == '+'
                     || c == '^' || c == '_' || c == '`' || c == '|' || c == '~';
            if (!ok) return false;
        }
        return true;
    }

    internal static string? ExtractOrigin(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Reject bogus schemes (java:, file:, about:) — they'd otherwise produce
        // false-positive allowed origins.
        if (uri.Scheme != "http" && uri.Scheme != "https")
        {
            return null;
        }

        var port = uri.Port;
        if ((uri.Scheme == "http" && port == 80) || (uri.Scheme == "https" && port == 443))
        {
            return $"{uri.Scheme}://{uri.Host}";
        }

        return $"{uri.Scheme}://{uri.Host}:{port}";
    }

    /// <summary>
    /// Ordinal match. This also runs on error messages, so a short secret hides exception text too.
    /// </summary>
    private static string RedactSecret(string text, string secret)
    {
        // Short secrets (<4 chars) would match common substrings — refuse to log them at all
        // rather than sprinkle [REDACTED] across unrelated text.
        if (secret.Length < 4)
        {
            return "[Output hidden — secret too short for safe redaction]";
        }
        return text.Contains(secret) ? text.Replace(secret, "[REDACTED]") : text;
    }

    internal static (string? Hostname, int Port) ParseHostPort(string host)
    {
        // Use URI parser for robust host:port handling
        if (Uri.TryCreate($"ssh://{host}", UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            return (uri.Host, uri.Port > 0 ? uri.Port : 22);
        // Input with no parsable host, such as "" or ":22", yields (null, 0), which callers treat
        // as invalid.
        return (null, 0);
    }

    private static SecretUseResult Deny(string secretName, string action, string reason)
    {
        ExecutorDiagnosticLog.LogSecurity("secret.use",
            $"name={secretName} action={action}", TrustProfile.TrustedExecutor, reason);
        return new SecretUseResult(false, null, null, reason);
    }
}
