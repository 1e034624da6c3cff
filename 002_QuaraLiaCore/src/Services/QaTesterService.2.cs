using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// QA Tester service that runs independent testing after Developer completes a task.
/// Uses a separate Claude CLI instance to avoid context pollution with the coding worker.
///
/// Level 1 — Static testing: tests, builds, type checks (always available).
/// Level 2 — Visual testing: screenshots of running web apps at multiple viewports
///           to catch layout bugs, overflow issues, and responsive failures
///           (requires Node.js/.NET dev servers + Edge browser).
/// Level 3 — Interactive testing: iml-api-driven UI automation for desktop apps
///           and complex web interactions (requires iml-api tool on PATH).
/// </summary>
public class QaTesterService
{
    private ClaudeCliService? _testerCli;
    private readonly StringBuilder _responseBuilder = new();
    private readonly object _builderLock = new();
    private volatile bool _isActive;
    private Action? _unsubscribeAll;
    private string? _claudeExePath;
    private string? _workingDirectory;
    private string? _modelOverride;

    // Consent state for interactive (iml-api) testing — Level 3.
    // 0=not asked, 1=asking, 2=granted, 3=denied
    private int _interactiveConsentState;

    /// <summary>PID of the active Claude CLI process, or null if not running.</summary>
    public int? CliProcessId { get { lock (_builderLock) { return _testerCli?.ProcessId; } } }

    // Events for real-time UI updates
    public event Action<string>? OnTextDelta;
    public event Action<string, TestVerdict>? OnTestCompleted;
    public event Action<string>? OnError;
    public event Action<int>? OnStreamStalled;
    public event Action? OnStreamResumed;

    /// <summary>Fires when Claude CLI reports an authentication error (401).</summary>
    public event Action? OnAuthenticationError;

    /// <summary>Fires when the tester first needs an interactive (iml-api) test run.
    /// The listener should show a consent dialog and call GrantInteractiveConsent()
    /// or DenyInteractiveConsent() to unblock the tester.</summary>
    public event Action? OnInteractiveConsentRequired;

    /// <summary>Called by the UI after the user grants consent for interactive testing.
    /// This unblocks pending iml-api tool requests in the tester.</summary>
    public void GrantInteractiveConsent()
    {
        Interlocked.Exchange(ref _interactiveConsentState, 2);
    }

    /// <summary>Called by the UI after the user denies consent for interactive testing.
    /// The tester will skip Level 3 but continue with Level 1/2.</summary>
    public void DenyInteractiveConsent()
    {
        Interlocked.Exchange(ref _interactiveConsentState, 3);
    }

    /// <summary>True when the user has explicitly granted consent for interactive testing.</summary>
    public bool IsInteractiveConsentGranted => Volatile.Read(ref _interactiveConsentState) == 2;

    public bool IsActive => _isActive;

    /// <summary>
    /// Clears all external event subscribers. Called by ChatWidgetControl.Dispose()
    /// to prevent the singleton from holding references to a disposed UI control.
    /// </summary>
    public void DetachEvents()
    {
        OnTextDelta = null;
        OnTestCompleted = null;
        OnError = null;
        OnStreamStalled = null;
        OnStreamResumed = null;
        OnInteractiveConsentRequired = null;
        OnAuthenticationError = null;
    }

    /// <summary>
    /// Configure the QA service with CLI path and working directory.
    /// Call this before RunTests if CLI settings need to be set externally.
    /// </summary>
    public void Configure(string claudeExePath, string workingDirectory, string? modelOverride = null)
    {
        _claudeExePath = claudeExePath;
        _workingDirectory = workingDirectory;
        _modelOverride = modelOverride;
    }

    /// <summary>
    /// Start QA testing of the current task changes.
    /// Reads context from the conversation and runs tests.
    /// </summary>
    public void RunTests(string context, bool isWorktree = false, TestSuite? existingSuite = null)
    {
        lock (_builderLock)
        {
            // Only one tester session at a time; a second call while active is ignored with no
            // error.
            if (_isActive) return;
            _isActive = true;
            _responseBuilder.Clear();
            // The CLI instance is created inside the lock so that IsActive and _testerCli change
            // together.
            _testerCli = CreateCliService();
        }

        var prompt = BuildTesterPrompt(context, isWorktree, existingSuite);
        SendToTester(prompt);
    }

    /// <summary>
    /// Send a nudge message to check if the tester is still alive.
    /// </summary>
    public void SendNudge()
    {
        ClaudeCliService? cli;
        // Reads the CLI under the lock and calls it outside, so a concurrent Stop only makes this
        // a no-op.
        lock (_builderLock) { cli = _isActive ? _testerCli : null; }
        cli?.SendMessage("Are you still working? Please continue with your testing and provide a verdict.");
    }

    /// <summary>
    /// Send a message to the tester's stream-json stdin.
    /// Used for model switching and other CLI control commands.
    /// </summary>
    public void SendMessage(string message)
    {
        ClaudeCliService? cli;
        lock (_builderLock) { cli = _isActive ? _testerCli : null; }
        cli?.SendMessage(message);
    }

    /// <summary>Stop the tester if running.</summary>
    public void Stop()
    {
        ClaudeCliService? cli;
        Action? unsub;
        lock (_builderLock)
        {
            _isActive = false;
            // Consent is reset to not-asked, so every new test session asks the user again.
            Interlocked.Exchange(ref _interactiveConsentState, 0);
            cli = _testerCli;
            _testerCli = null;
            unsub = _unsubscribeAll;
            _unsubscribeAll = null;
        }
        // StopSession and unsubscribe run outside the lock so that handlers that take _builderLock
        // cannot deadlock.
        cli?.StopSession();
        unsub?.Invoke();
    }

    /// <summary>Create the <see cref="ClaudeCliService"/> instance with configured CLI options. Called once per test session.</summary>
    private ClaudeCliService CreateCliService()
    {
        var cli = new ClaudeCliService();
        // Falls back to "claude" found via PATH when Configure was never called.
        cli.ClaudeExePath = _claudeExePath ?? "claude";
        cli.WorkingDirectory = _workingDirectory;
        cli.ModelOverride = _modelOverride;
        return cli;
    }

    /// <summary>Wire events and send to an existing CLI service instance.</summary>
    private void SendToTester(string prompt)
    {
        ClaudeCliService? cli;
        lock (_builderLock)
        {
            cli = _testerCli;
            // Clearing the active flag allows a later RunTests call instead of leaving it blocked
            // for good.
            if (cli == null) { _isActive = false; }
        }
        if (cli == null) { OnError?.Invoke("Tester CLI was unexpectedly null"); return; }

        // Handlers are kept in locals so the unsubscribe action can remove exactly these
        // handlers without affecting other subscribers (StopSession may be called externally).
        Action<string>? textHandler = null;
        Action<ResultData>? completedHandler = null;
        Action<string>? errorHandler = null;
        Action<int>? stallHandler = null;
        Action? resumeHandler = null;
        Action<string, string, string, JsonElement>? controlHandler = null;
        Action? authErrorHandler = null;
        int unsubscribed = 0; // Interlocked: 0=active, 1=already unsubscribed

        // Stored so that external calls to Stop()/StopSession() can unsubscribe
        // the controlHandler (which otherwise remains subscribed to cli.OnControlRequest
        // even after the tester CLI session has ended).
        Action unsubscribe = () =>
        {
            // CompareExchange makes the unsubscribe run once even if Stop, completion and error
            // all trigger it.
            if (Interlocked.CompareExchange(ref unsubscribed, 1, 0) != 0) return;
            cli.OnTextDelta -= textHandler!;
            cli.OnCompleted -= completedHandler!;
            cli.OnError -= errorHandler!;
            cli.OnStreamStalled -= stallHandler!;
            cli.OnStreamResumed -= resumeHandler!;
            cli.OnControlRequest -= controlHandler!;
            if (authErrorHandler != null) cli.OnAuthenticationError -= authErrorHandler;
            // Clear the reference so repeated subscription on retry doesn't accumulate.
            lock (_builderLock) { _unsubscribeAll = null; }
        };
        lock (_builderLock)
        {
            _unsubscribeAll = unsubscribe;
        }

        textHandler = text =>
        {
            lock (_builderLock) { _responseBuilder.Append(text); }
            OnTextDelta?.Invoke(text);
        };

        completedHandler = result =>
        {
            // Unsubscribe first so that late events from this CLI do not reach a newer session.
            unsubscribe();
            string fullText;
            ClaudeCliService? cliToStop;
            lock (_builderLock)
            {
                // If Stop or the error path already ended the session, no verdict is reported.
                if (!_isActive) return;
                fullText = _responseBuilder.ToString();
                _isActive = false;
                cliToStop = _testerCli;
                _testerCli = null;
            }
            // Stop errors are logged rather than thrown, so a failing StopSession never prevents
            // OnTestCompleted from firing.
            try { cliToStop?.StopSession(); } catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { CoreDiagnostics.Log("TESTER_STOP_ERROR", ex.Message); }

            var verdict = DetectVerdict(fullText);
            OnTestCompleted?.Invoke(fullText, verdict);
        };
        errorHandler = error =>
        {
            unsubscribe();
            ClaudeCliService? cliToStop;
            lock (_builderLock)
            {
                if (!_isActive) return;
                _isActive = false;
                cliToStop = _testerCli;
                _testerCli = null;
            }
            try { cliToStop?.StopSession(); } catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { CoreDiagnostics.Log("TESTER_STOP_ERROR", ex.Message); }

            OnError?.Invoke($"Tester: {error}");
        };

        stallHandler = seconds => OnStreamStalled?.Invoke(seconds);
        resumeHandler = () => OnStreamResumed?.Invoke();
        authErrorHandler = () =>
        {
            // Stop both clears the active session and runs the stored unsubscribe, so no separate
            // unsubscribe is needed here.
            Stop();
            OnAuthenticationError?.Invoke();
        };

        // Auto-deny AskUserQuestion in tester — QA testing runs autonomously and
        // should not block waiting for human input. Allow Read/Glob/Grep/Bash/WebFetch
        // for investigation; destructive commands (rm, drop, npm install) are denied.
        controlHandler = (requestId, toolName, toolUseId, input) =>
        {
            if (toolName == "AskUserQuestion")
            {
                CoreDiagnostics.Log("TESTER_ASKUSERQUESTION_DENIED", toolUseId ?? "");
                // Denying keeps the autonomous tester from waiting on a question that no user is
                // watching.
                cli.SendControlResponse(requestId, "deny", toolUseId: toolUseId);
                return;
            }

            // Every tool outside this list is denied, including write tools such as Edit.
            bool allowed = toolName is "Read" or "Glob" or "Grep" or "Bash" or "WebFetch";
            if (allowed && toolName == "Bash")
            {
                // Check for destructive commands
                if (IsBashCommandDestructive(input))
                {
                    allowed = false;
                }
                // Check for iml-api input.* commands that need Level 3 consent
                else if (IsInteractiveImlApiCommand(input))
                {
                    // Consent states: 0 not asked, 1 asking, 2 granted, 3 denied; anything other
                    // than 2 denies the input action.
                    var state = Volatile.Read(ref _interactiveConsentState);
                    if (state != 2) // 2 = granted
                    {
                        // First request: fire consent event and block tool until user responds
                        if (state == 0 && Interlocked.CompareExchange(ref _interactiveConsentState, 1, 0) == 0)
                        {
                            // We won the race — ask the user
                            OnInteractiveConsentRequired?.Invoke();
                        }
                        // Deny the tool call — tester will see the denial and report it.
                        // After the user responds (deny or grant), the tester can retry
                        // and this time the consent state will let it through (if granted)
                        // or the tester will skip Level 3 (if denied).
                        allowed = false;
                    }
                    // If state == 2 (granted), let it through — same as any other iml-api call
                }
            }

            cli.SendControlResponse(requestId, allowed ? "allow" : "deny", toolUseId: toolUseId);
        };

        cli.OnTextDelta += textHandler;
        cli.OnCompleted += completedHandler;
        cli.OnError += errorHandler;
        cli.OnStreamStalled += stallHandler;
        cli.OnStreamResumed += resumeHandler;
        cli.OnAuthenticationError += authErrorHandler;
        cli.OnControlRequest += controlHandler;

        // Handlers are attached before the prompt is sent, so the earliest output and control
        // requests are not missed.
        cli.SendMessage(prompt);
    }

    /// <summary>
    /// Check if a Bash tool input contains destructive commands.
    /// Conservative: denies if the command doesn't start with a known-safe pattern.
    /// </summary>
    internal static bool IsBashCommandDestructive(JsonElement input)
    {
        string? command = null;
        // A missing "command" property, a non-object input, or an empty string all count as
        // destructive.
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty("command", out var cmdProp))
            command = cmdProp.GetString();

        if (string.IsNullOrEmpty(command))
            return true; // No command = block

        var trimmed = command.TrimStart();

        // Block shell metacharacters that enable command chaining/substitution/redirection.
        // Without this, `npm test; del C:\Windows\...` passes because it starts with "npm test".
        // A single '&' also chains (cmd.exe) or backgrounds-and-continues (bash).
        if (trimmed.IndexOfAny(new[] { '|', '`', ';', '&', '\n', '\r' }) >= 0)
            return true;
        if (trimmed.Contains("$("))
            return true;  // Command substitution

        if (trimmed.Contains("&&"))
            return true;  // Chained commands (e.g., "git status && rm -rf /")

        // Block redirection operators sensitive for file system escape:
        //   Node.js: node -e "require('fs').writeFileSync('/etc/sshrc', ...)"
        //   Python:  python -c "import shutil; shutil.copy(...)"
        //   SQL:     sqlite3 db "COPY ... TO '/path'" or ".once /path" or ".dump"
        if (trimmed.Contains('>'))
            return true;  // Output redirection to file (node -e, python -c, sqlite3)
        if (trimmed.Contains('<'))
            return true;  // Input redirection (reading escaped files via node -e)

        // Allowlist of safe command prefixes. Uses word-boundary matching:
        // the command must either equal the pattern exactly, or the next char must be a space.
        // This prevents "dotnet test-evil-tool" from matching "dotnet test".
        var safePrefixes = new[]
        {
            // .NET
            "dotnet test", "dotnet build",
            // Node.js
            "npm test", "npm run test", "npm run build", "npm run lint",
            "npx tsc", "npx jest", "npx vitest", "npx eslint", "npx prettier --check",
            "yarn test", "yarn build", "yarn lint",
            "pnpm test", "pnpm run test", "pnpm run build", "pnpm run lint",
            "tsc --noemit", "tsc -noemit", "tsc.cmd --noemit", "tsc.cmd -noemit",
            // Python
            "pytest", "python -m pytest", "python -m unittest",
            // Go
            "go test", "go build", "go vet",
            // Rust
            "cargo test", "cargo build", "cargo check", "cargo clippy",
            // Java
            "mvn test", "mvn compile", "gradle test", "gradle build",
            // Swift
            "swift test", "swift build",
            // Git (read-only)
            "git status", "git diff", "git log", "git show",
            // List available branches (read-only, no output path injection)
            "git branch --list", "git branch -a", "git branch -r",
            // Dev servers (Level 2 visual testing)
            "npm start", "npm run dev", "npm run serve", "npm run start",
            "npx serve", "npx http-server", "npx vite", "npx next dev", "npx next start",
            "yarn dev", "yarn start", "yarn serve",
            "pnpm dev", "pnpm start", "pnpm run dev", "pnpm run start", "pnpm run serve",
            "dotnet run",
            // Browser & HTTP tools
            "python -m http.server", "python3 -m http.server",
            "curl",             // iml-api ping, project API testing (GET, health checks)
            // Interactive UI testing (Level 3)
            "iml-api",          // Desktop/visual testing via UI Automation, ocr, simulated input
        };

        // Read-only sub-commands that are always allowed for QA testing.
        // Matched as the whole command or followed by whitespace.
        var readOnlySubCommands = new[]
        {
            "wc",   // file size + line count — used for oversized file checks
            "ls",   // Unix directory listing
            "dir",  // Windows directory listing
        };

        var lower = trimmed.ToLowerInvariant();

        // Normalize: strip leading ./ or .\ (path prefix that resolves to current dir,
        // e.g. "./dotnet test" or ".\dotnet test" — WhiteSpace after check still works)
        if (lower.StartsWith("./") || lower.StartsWith(".\\"))
            lower = lower[2..];

        // Normalize: strip path prefix (e.g. "C:/.../msedge.exe --headless ..." → "msedge.exe --headless ...").
        // Only strip when the last / or \ is followed by a command name (no spaces before it),
        // preventing "python -m http.server scripts/check.exe" from being normalized to "check.exe".
        var lastSlash = lower.LastIndexOfAny(new[] { '/', '\\' });
        // Stripping applies only when no space precedes the last slash, so a path inside an
        // argument never replaces the command name; "python -m http.server scripts/check.exe"
        // keeps its prefix and still matches the allowlist.
        if (lastSlash >= 0 && lastSlash < lower.Length - 1 && !lower.Substring(0, lastSlash).Contains(' '))
            lower = lower[(lastSlash + 1)..];

        // Re-extract msedge from quoted paths (e.g., "C:\...\Edge\Application\msedge.exe").
        // Step 1: Strip leading " so we extract inside quotes.
        // Step 2: Take everything before the next " to isolate the binary path.
        // Step 3: Strip directory portion (only if followed by command name, no spaces).
        var binaryName = lower;
        if (binaryName.StartsWith('"'))
        {
            var closeQuote = binaryName.IndexOf('"', 1);
            // closeQuote > 1 rejects an empty quoted string ("") and a missing closing quote;
            // either leaves binaryName as the full lowered command.
            if (closeQuote > 1)
            {
                var binaryPath = binaryName[1..closeQuote];
                var slashPos = binaryPath.LastIndexOfAny(new[] { '/', '\\' });
                binaryName = slashPos >= 0 ? binaryPath[(slashPos + 1)..] : binaryPath;
            }
        }
        // Step 4: Unquoted paths may live in directories with spaces
        // (e.g., C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe).
        // Scan the path components for the Edge binary only.
        else
        {
            // Unquoted Windows paths may contain spaces, so each path component is cut at its
            // first space and compared; "program files (x86)/.../msedge.exe --headless" yields
            // "msedge.exe".
            var edgeDir = "";
            foreach (var component in binaryName.Replace('\\', '/').Split('/'))
            {
                var stripped = component.Contains(' ') ? component[..component.IndexOf(' ')] : component;
                if (stripped is "msedge.exe" or "msedge")
                {
                    // The Edge binary counts only when it starts the command or sits in an existing directory.
                    if (edgeDir.Length == 0 || Directory.Exists(edgeDir))
                        binaryName = stripped;
                    break;
                }
                edgeDir += component + "/";
            }
        }

        // Handle Windows Edge Headless detection ("msedge.exe" → matches "msedge").
        // This MUST be checked before the no-space specialized checks below because
        // the specialized dangerous-command checks use whitespace-boundary comparisons
        // that fail on space-free stripped commands like "msedge --headless ...".
        if (binaryName == "msedge.exe" || binaryName == "msedge")
        {
            // Only headless Edge calls are judged here; a non-headless msedge call falls through
            // to the allowlist, which has no msedge entry, and so ends up denied.
            if (trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(p => p.StartsWith("--headless", StringComparison.OrdinalIgnoreCase)))
            {
                // Block --screenshot="/path" outside app temp directory — prevents writing files anywhere
                var screenshotArg = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(p => p.StartsWith("--screenshot="));
                if (screenshotArg != null)
                {
                    var path = screenshotArg["--screenshot=".Length..].Trim('"', '\'');
                    var tempApp = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    try
                    {
                        var fullPath = Path.GetFullPath(path);
                        // The screenshot target must be under the user temp directory or under
                        // /tmp as resolved by Path.GetFullPath; an unresolvable path throws and is
                        // denied by the catch below.
                        if (!fullPath.StartsWith(tempApp, StringComparison.OrdinalIgnoreCase) &&
                            !fullPath.Equals(Path.GetFullPath("/tmp"), StringComparison.OrdinalIgnoreCase) &&
                            !fullPath.StartsWith(Path.GetFullPath("/tmp") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            return true;  // screenshot path outside app directory
                    }
                    catch { return true; }  // unparseable path = block
                }
                else if (trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(p => p.Equals("--screenshot", StringComparison.OrdinalIgnoreCase)))
                {
                    // --screenshot without value is invalid — block it
                    return true;
                }

                // Block arbitrary-path-write flags that can escape app's temp directory:
                // --print-to-pdf, --crash-dumps-dir, --log-file, --user-data-dir
                if (lower.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(t =>
                    t.StartsWith("--print-to-pdf") ||
                    t.StartsWith("--crash-dumps-dir") ||
                    t.StartsWith("--log-file") ||
                    t.StartsWith("--user-data-dir") ||
                    t.StartsWith("--remote-debugging-port")))
                {
                    return true;
                }
                // A headless Edge call that passed the path-write checks is allowed here without
                // going through the allowlist.
                return false;
            }
        }

        // taskkill without specific /pid targeting can kill arbitrary processes
        // (taskkill /IM explorer.exe kills the shell). Allow only specific PID targeting
        // which is a valid pattern — the PID is already known. Block /IM (name-based).
        if (lower.StartsWith("taskkill"))
        {
            var tokens = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var pidIdx = Array.IndexOf(tokens, "/pid");
            if (pidIdx >= 0 && pidIdx + 1 < tokens.Length)
            {
                // Only a numeric /pid above 10 is accepted; "taskkill /pid 4" or a non-numeric PID
                // falls through and is finally denied because taskkill is not on the allowlist.
                if (int.TryParse(tokens[pidIdx + 1], out var pid) && pid > 10)
                {
                    // Specific PID targeting — safe (PIDs 0-10 are system processes)
                    // Block /im even with a PID — /im targets by name, not PID.
                    // taskkill /F /im conhost.exe /pid 1234 would bypass the old check.
                    if (tokens.Any(t => t == "/im"))
                        return true;
                    // Block /t / /tree — kills child processes, including npm/node
                    // dev servers spawned by the app. These must be stopped by the
                    // user, not by the tester.
                    if (tokens.Any(t => t is "/t" or "/tree"))
                        return true;
                    return false;
                }
            }
            // taskkill without valid /pid (e.g., /im explorer.exe) → deny
        }

        // Windows sleep — testers starting dev servers need to wait for startup.
        // Max 30s to prevent indefinite blocking.
        if (lower == "sleep" || (lower.StartsWith("sleep") && lower.Length > 5 && char.IsWhiteSpace(lower[5])))
        {
            // Index 6 skips "sleep" plus the one whitespace character already checked; "sleep 5"
            // gives suffix "5", and "sleep 31" or "sleep -1" is denied.
            var suffix = lower.Length > 5 ? lower[6..].Trim() : "";
            if (suffix.Length == 0)
                return true; // "sleep" alone — ambiguous interpretation, block it

            // Parsed with the invariant culture so "2.5" means two and a half seconds on every
            // machine locale; fractional values up to 30 are allowed.
            if (double.TryParse(suffix, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var secs) && secs >= 0 && secs <= 30)
                return false;

            return true; // Negative or >30 = block
        }

        foreach (var sub in readOnlySubCommands)
        {
            // Matched before the allowlist, so "ls", "dir" and "wc" pass with any arguments once
            // the metacharacter and redirection checks above have passed.
            if (lower == sub || (lower.StartsWith(sub) && lower.Length > sub.Length
                && char.IsWhiteSpace(lower[sub.Length])))
                return false;
        }

        foreach (var prefix in safePrefixes)
        {
            // Word-boundary rule: the prefix must be the whole command or be followed by a space,
            // so "cargo testx" does not match "cargo test" and is denied at the end.
            if (lower.StartsWith(prefix) && (lower.Length == prefix.Length || lower[prefix.Length] == ' '))
            {
                // git commands can write output via --output or redirect via :file.
                // e.g., git diff --output=log.txt, git show HEAD:README.md > log.txt
                // Deny if --output flag or path:separator is present.
                if (lower.StartsWith("git") && trimmed.Contains("--output", StringComparison.OrdinalIgnoreCase))
                    return true;
                // Any colon denies git show, so both "git show HEAD:file" and a URL-like argument
                // are refused.
                if (lower.StartsWith("git show") && trimmed.Contains(':'))
                    return true; // git show HEAD:path — only for git show

                // dotnet commands can write output via MSBuild properties and logger flags:
                //   dotnet build /p:OutputPath=/path/to/anywhere/
                //   dotnet build /property:OutputPath=...
                //   dotnet test --logger trx;LogFileName=/path/to/file.trx
                // Reject any /p: or /property: forwarding, any --logger flag,
                // and dotnet run with an explicit --project.
                if (lower.StartsWith("dotnet"))
                {
                    if (trimmed.Contains("/p:", StringComparison.OrdinalIgnoreCase) ||
                        trimmed.Contains("/property:", StringComparison.OrdinalIgnoreCase) ||
                        trimmed.Contains("--logger", StringComparison.OrdinalIgnoreCase) ||
                        (lower.StartsWith("dotnet run") && lower.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(t => t == "--project" || t.StartsWith("--project="))))
                    {
                        return true;
                    }
                }

                // curl: block file output flags, config file, upload flags, POST/PUT/DELETE/PATCH methods
                if (lower.StartsWith("curl"))
                {
                    var tokens = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var tokensOriginal = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                    // GET/HEAD only: block any combined flag with lowercase 'o' (file output)
                    // or 'd' (data). Curl short flags are single chars
                    // combined into clusters: -Ssof includes s + o + f.
                    if (tokens.Any(t => t.StartsWith('-') && !t.StartsWith("--")
                        && t.Length > 2 && t.Skip(1).Any(c => "od".Contains(c))))
                        return true;

                    // Uppercase F or T flag in original token (form upload / file upload)
                    if (tokensOriginal.Any(t => t.StartsWith('-') && !t.StartsWith("--")
                        && t.Length > 2 && t.Skip(1).Any(c => c == 'F' || c == 'T')))
                        return true;

                    // Block dedicated output/write flags
                    if (tokens.Any(t => t == "-d" || (t.StartsWith("-d") && t.Length > 2)) ||  // -d sends data (POST body)
                        lower.Contains(" --data") ||
                        tokensOriginal.Any(t => t == "-F" || t.StartsWith("-F@") || t.StartsWith("-F\"") ||
                                                (t.StartsWith("-F") && t.Length > 2)) ||  // uppercase -F (form upload)
                        lower.Contains(" --form") ||
                        tokensOriginal.Any(t => t == "-T" || (t.StartsWith("-T") && !t.StartsWith("--"))) ||  // uppercase -T (single upload)
                        lower.Contains(" --upload-file") ||
                        lower.Contains(" -x post") || lower.Contains(" -x put") ||  // GET probes only
                        lower.Contains(" -x delete") || lower.Contains(" -x patch") ||
                        lower.Contains(" -xpost") || lower.Contains(" -xput") ||
                        lower.Contains(" -xdelete") || lower.Contains(" -xpatch") ||
                        lower.Contains(" --request post") || lower.Contains(" --request put") ||
                        lower.Contains(" --request delete") || lower.Contains(" --request patch") ||
                        tokens.Select((t, i) => t.StartsWith("--request=") ? t["--request=".Length..]
                            : (t is "-x" or "--request") && i + 1 < tokens.Length ? tokens[i + 1] : "")
                            .Any(m => m.Trim('"', '\'') is "post" or "put" or "delete" or "patch") ||
                        lower.Contains(" --json") ||
                        tokens.Any(t => t.StartsWith("-o") && t != "-o" && t.Length > 2) ||  // -o short flag with filename (e.g., -o-)
                        tokens.Any(t => t == "-o") ||
                        lower.Contains(" --output") || lower.Contains(" --remote-name") ||
                        tokens.Any(t => t == "--trace" || t.StartsWith("--trace=") || t.StartsWith("--trace-ascii")))
                        return true;
                }

                // iml-api: read-only, write actions, or interactive input simulation.
                // Level 1/2: allow read-only actions only (screen.*, ping).
                // Level 3: allow input.* and screen.findAndClick — UI automation
                //   for desktop apps and complex web interactions.
                // All other actions are denied.
                if (lower.StartsWith("iml-api"))
                {
                    var parts = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // A bare "iml-api" with no action is denied.
                    if (parts.Length < 2) return true;
                    var imlAction = parts[1];

                    // Read actions — available to all levels (no consent needed)
                    string[] readActions =
                    [
                        "screen.capture", "screen.capturewindow", "screen.listwindows",
                        "screen.elementtree", "screen.readelement", "screen.findelement",
                        "screen.waitforelement", "screen.info", "screen.ocr",
                        "screen.ocrlanguages", "input.getcursor", "clipboard.get", "ping"
                    ];
                    // Interactive input simulation — only Level 3 sub-agent may use this,
                    // and only after user consent. Level 1/2 denied (read-only).
                    string[] inputActions =
                    [
                        "input.click", "input.doubleclick", "input.type", "input.key",
                        "input.moveto", "input.scroll", "input.doubleclick",
                        "screen.findandclick", "delay"
                    ];

                    // Always allow read-only actions (no level restriction)
                    bool isReadAction = false;
                    foreach (var ra in readActions)
                    {
                        if (imlAction == ra) { isReadAction = true; break; }
                    }

                    // Input actions return false from this method on purpose; the consent gate
                    // lives in the control handler, which checks IsInteractiveImlApiCommand after
                    // this method has allowed the command.
                    if (!isReadAction)
                    {
                        // Write actions require consent via OnInteractiveConsentRequired.
                        // The control handler checks consent state before allowing these.
                        // Here we just allow the command through — the handler gates it.
                        bool isInputAction = false;
                        foreach (var ia in inputActions)
                        {
                            if (imlAction == ia) { isInputAction = true; break; }
                        }

                        if (!isInputAction)
                            return true; // Deny unknown actions at any level

                        // input.* commands: check consent
                        // (consent flow is driven by the control response handler)
                    }

                    // Block delay > 30000ms
                    if (imlAction == "delay")
                    {
                        // Reads the JSON from the original-case text, so only the first two tokens
                        // are skipped; a payload split by spaces is rejoined with single spaces
                        // before parsing.
                        var afterAction = string.Join(' ', trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(2));
                        var jsonStart = afterAction.IndexOf('{');
                        var jsonEnd = afterAction.LastIndexOf('}');
                        if (jsonStart >= 0 && jsonEnd > jsonStart)
                        {
                            var jsonStr = afterAction[jsonStart..(jsonEnd + 1)];
                            try
                            {
                                using var doc = JsonDocument.Parse(jsonStr);
                                foreach (var prop in doc.RootElement.EnumerateObject())
                                {
                                    if (prop.Name.Equals("ms", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Only an integer "ms" above 30000 is denied; a missing or
                                        // non-integer "ms" passes, and unparseable JSON is denied
                                        // by the catch.
                                        if (prop.Value.TryGetInt64(out var ms) && ms > 30000)
                                            return true; // Deny delays over 30s
                                    }
                                }
                            }
                            catch { return true; }
                        }
                        else
                        {
                            return true; // No JSON payload = block
                        }
                    }

                    return false;
                }

                // All safe commands passed metacharacter + dangerous sub-command checks
                return false;
            }
        }

        // Default deny: anything that is not matched by an earlier rule counts as a write and is
        // blocked.
        return true;  // Doesn't match any safe pattern = Write → block
    }

    /// <summary>
    /// Check if a Bash tool input is an interactive (iml-api input.*) command
    /// that requires Level 3 consent.
    /// </summary>
    internal static bool IsInteractiveImlApiCommand(JsonElement input)
    {
        string? command = null;
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty("command", out var cmdProp))
            command = cmdProp.GetString();

        if (string.IsNullOrEmpty(command))
            return false;

        var trimmed = command.TrimStart();
        var lower = trimmed.ToLowerInvariant();

        // Strip leading ./ or .\ prefix
        if (lower.StartsWith("./") || lower.StartsWith(".\\"))
            lower = lower[2..];

        // Normalize path prefix
        var lastSlash = lower.LastIndexOfAny(new[] { '/', '\\' });
        if (lastSlash >= 0 && lastSlash < lower.Length - 1 && !lower.Substring(0, lastSlash).Contains(' '))
            lower = lower[(lastSlash + 1)..];

        // Must be an iml-api command
        if (!lower.StartsWith("iml-api"))
            return false;

        var parts = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return false;

        var action = parts[1];

        // Match input.* actions and findAndClick (which uses Win32 SendInput internally)
        return action.StartsWith("input.") || action == "screen.findandclick";
    }

    // ==================== Verdict Detection ====================

    internal static TestVerdict DetectVerdict(string text)
    {
        // The prompt instructs the CLI to end with "TEST_VERDICT: PASS" or "TEST_VERDICT: FAIL".
        // Find the last occurrence of TEST_VERDICT followed by PASS or FAIL.
        var posPass = text.LastIndexOf("TEST_VERDICT: PASS", StringComparison.OrdinalIgnoreCase);
        var posFail = text.LastIndexOf("TEST_VERDICT: FAIL", StringComparison.OrdinalIgnoreCase);
        // Also check without space after colon (some outputs may differ)
        var posPass2 = text.LastIndexOf("TEST_VERDICT:PASS", StringComparison.OrdinalIgnoreCase);
        var posFail2 = text.LastIndexOf("TEST_VERDICT:FAIL", StringComparison.OrdinalIgnoreCase);
        // The later of the spaced and unspaced forms wins; "TEST_VERDICT: FAIL ...
        // TEST_VERDICT:PASS" yields Pass.
        posPass = Math.Max(posPass, posPass2);
        posFail = Math.Max(posFail, posFail2);
        if (posPass < 0 && posFail < 0) return TestVerdict.None;
        // A tie is impossible once one side is present, so the last verdict in the text decides.
        return posFail > posPass ? TestVerdict.Fail : TestVerdict.Pass;
    }

    // ==================== Report Extraction ====================

    internal static List<TestFinding> ParseFindings(string text)
    {
        var findings = new List<TestFinding>();
        var lines = text.Split('\n');
        TestFinding? current = null;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();

            if (line.Contains("**Type**:", StringComparison.OrdinalIgnoreCase))
            {
                // A finding without a Description is dropped when the next one starts or at the
                // end.
                if (current is { Description.Length: > 0 }) findings.Add(current);
                current = new TestFinding { Type = ExtractBoldValue(line, "Type") };
            }
            else if (current != null)
            {
                if (line.Contains("**Location**:", StringComparison.OrdinalIgnoreCase))
                    current.Location = ExtractBoldValue(line, "Location");
                else if (line.Contains("**Description**:", StringComparison.OrdinalIgnoreCase))
                    current.Description = ExtractBoldValue(line, "Description");
                else if (line.Contains("**Severity**:", StringComparison.OrdinalIgnoreCase))
                    current.Severity = ExtractBoldValue(line, "Severity");
            }
        }

        if (current is { Description.Length: > 0 }) findings.Add(current);
        return findings;
    }

    private static string ExtractBoldValue(string line, string key)
    {
        var marker = $"**{key}**:";
        var idx = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return idx >= 0 ? line[(idx + marker.Length)..].Trim() : "";
    }

    internal static string? ExtractLevelSummary(string text, int level)
    {
        var marker = $"## Level {level}";
        var idx = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        var lineStart = text.IndexOf('\n', idx);
        if (lineStart < 0) return null;
        lineStart++;

        var nextHeader = text.IndexOf("\n## ", lineStart, StringComparison.Ordinal);
        // With no later header, the slice is capped at 2000 chars or the end of the text.
        if (nextHeader < 0) nextHeader = Math.Min(lineStart + 2000, text.Length);

        var end = Math.Min(nextHeader, lineStart + 2000);
        // Steps back one char so the cut never splits a surrogate pair.
        if (end > lineStart && end < text.Length && char.IsHighSurrogate(text[end - 1]))
            end--;

        // The "…" suffix is added only when the text was cut before the next header or its end.
        var truncated = end < nextHeader;
        var result = text[lineStart..end].Trim();

        return result.Length == 0 ? null : truncated ? result + "…" : result;
    }

    /// <summary>
    /// Generate a TestReport from the completed test.
    /// </summary>
    public static TestReport GenerateReport(
        string fullText,
        TestVerdict verdict,
        string phaseId,
        string phaseTitle,
        string? featureId,
        string? featureTitle,
        IEnumerable<string> changedFiles,
        string? commitHash,
        int totalTestRounds,
        int sessionTestRounds,
        bool usedWorktree,
        DateTime startedAt,
        string? projectDir = null)
    {
        var report = new TestReport
        {
            PhaseId = phaseId,
            PhaseTitle = phaseTitle,
            FeatureId = featureId,
            FeatureTitle = featureTitle,
            Verdict = verdict switch { TestVerdict.Pass => "Pass", TestVerdict.Fail => "Fail", TestVerdict.None => "Inconclusive", _ => "Unknown" },
            TotalTestRounds = totalTestRounds,
            SessionTestRounds = sessionTestRounds,
            ChangedFiles = changedFiles.ToList(),
            CommitHash = commitHash,
            UsedWorktree = usedWorktree,
            Findings = ParseFindings(fullText),
            Level1Summary = ExtractLevelSummary(fullText, 1),
            Level2Summary = ExtractLevelSummary(fullText, 2),
            Level3Summary = ExtractLevelSummary(fullText, 3),
            StartedAt = startedAt.Year < 2024 ? DateTime.UtcNow : startedAt,
            CompletedAt = DateTime.UtcNow,
            // UTF-16 slicing at a mid-character boundary leaves a lone
            // surrogate. Clamp by one char when the cut lands
            // between a high/low pair so the 4,000-char preview stays valid.
            RawOutputPreview = fullText.Length > 4000
                ? fullText[..(char.IsHighSurrogate(fullText[3999]) ? 3999 : 4000)]
                : fullText
        };

        report.DurationSeconds = (report.CompletedAt - report.StartedAt).TotalSeconds;

        // Gather bug ticket IDs from projectDir if supplied.
        if (projectDir != null)
        {
            try
            {
                var bugsDir = Path.Combine(projectDir, TestSuiteDir, "bugs");
                if (Directory.Exists(bugsDir))
                    report.BugTicketIds = Directory.GetFiles(bugsDir, "BUG-*.json")
                        .Select(f => Path.GetFileNameWithoutExtension(f))
                        .OrderBy(id => id)
                        .ToList();
            }
            catch { /* non-critical: leave BugTicketIds default empty */ }
        }

        return report;
    }

    /// <summary>
    /// Save a TestReport to .qa/test-report-{phaseId}.json in the project directory.
    /// PhaseId is sanitized for filesystem safety (shared with LoadTestReport).
    /// </summary>
    public static bool SaveTestReport(string projectDir, TestReport report)
    {
        try
        {
            var qaDir = Path.Combine(projectDir, TestSuiteDir);
            Directory.CreateDirectory(qaDir);

            // Sanitizing can map different IDs to the same name, e.g. "a/b" and "ab" share one
            // report file.
            var safePhaseId = SanitizePhaseId(report.PhaseId);
            var filePath = Path.Combine(qaDir, $"test-report-{safePhaseId}.json");
            var json = JsonSerializer.Serialize(report, JsonDefaults.Options);
            // Atomic write — partial flush on crash must not corrupt the report.
            var tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, json);
            // Move with overwrite replaces the old file in one step, so readers see either the old
            // or the new JSON.
            File.Move(tempPath, filePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEST_REPORT_SAVE", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Load a TestReport for a specific phase from the project's .qa/ folder.
    /// Symmetric with <see cref="SaveTestReport"/> — both use the same phaseId
    /// sanitization so verdict checks look up the same file that save wrote.
    /// </summary>
    public static TestReport? LoadTestReport(string projectDir, string phaseId)
    {
        try
        {
            var safePhaseId = SanitizePhaseId(phaseId);
            var filePath = Path.Combine(projectDir, TestSuiteDir, $"test-report-{safePhaseId}.json");
            if (!File.Exists(filePath)) return null;

            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<TestReport>(json, JsonDefaults.Options);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEST_REPORT_LOAD", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Sanitize a phase ID for safe embedding in a filename.
    /// Strips anything that isn't alphanumeric, hyphen, or underscore.
    /// Shared by SaveTestReport and LoadTestReport so both use the same
    /// filename — critical for verdict checks to find the right report.
    /// </summary>
    internal static string SanitizePhaseId(string phaseId) =>
        new(phaseId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

    // ==================== Persistent Test Suite ====================

    private const string TestSuiteDir = ".qa";
    private const string TestSuiteFile = "test-suite.json";

    /// <summary>Load saved test suite from project directory, or null if none exists.</summary>
    public static TestSuite? LoadTestSuite(string projectDir)
    {
        try
        {
            var filePath = Path.Combine(projectDir, TestSuiteDir, TestSuiteFile);
            if (!File.Exists(filePath)) return null;

            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<TestSuite>(json, JsonDefaults.Options);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEST_SUITE_LOAD", ex.Message);
            return null;
        }
    }

    /// <summary>Save test suite configuration to project directory.</summary>
    public static void SaveTestSuite(string projectDir, TestSuite suite)
    {
        try
        {
            var dirPath = Path.Combine(projectDir, TestSuiteDir);
            Directory.CreateDirectory(dirPath);

            var filePath = Path.Combine(dirPath, TestSuiteFile);
            var json = JsonSerializer.Serialize(suite, JsonDefaults.Options);
            // Atomic write — matches SaveTestReport pattern.
            var tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEST_SUITE_SAVE", ex.Message);
        }
    }

    /// <summary>Parse a test suite update block from tester output.</summary>
    internal static TestSuite? ParseTestSuiteUpdate(string text)
    {
        var marker = "TEST_SUITE_UPDATE:";
        // The last marker wins, so the prompt's own example text or an earlier draft is ignored.
        var idx = text.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        var remainder = text[(idx + marker.Length)..].TrimStart();
        var braceStart = remainder.IndexOf('{');
        if (braceStart < 0) return null;

        // Find the matching closing brace by counting nested braces.
        // Naive IndexOf('}') truncates nested JSON objects (e.g. keyUrls).
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = braceStart; i < remainder.Length; i++)
        {
            var ch = remainder[i];
            // The string and escape tracking keeps braces inside JSON strings from changing the
            // depth.
            if (escaped) { escaped = false; continue; }
            if (ch == '\\' && inString) { escaped = true; continue; }
            if (ch == '"') { inString = !inString; continue; }
            if (inString) continue;

            if (ch == '{') depth++;
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    var jsonStr = remainder[braceStart..(i + 1)];
                    try
                    {
                        var suite = JsonSerializer.Deserialize<TestSuite>(jsonStr, JsonDefaults.Options);
                        // LastUpdated is stamped here, not taken from the tester's output.
                        if (suite != null) suite.LastUpdated = DateTime.UtcNow;
                        return suite;
                    }
                    catch (JsonException jex)
                    {
                        CoreDiagnostics.Log("QA_TESTER", $"ParseTestSuiteUpdate JSON error: {jex.Message}, input: {jsonStr}");
                        return null;
                    }
                }
            }
        }

        // Unbalanced braces, i.e. output cut off mid-object, return null.
        return null;
    }

    // ==================== Prompt ====================

    private static string BuildTesterPrompt(string context, bool isWorktree = false, TestSuite? existingSuite = null)
    {
        // Forward slashes so the path embeds correctly in the prompt's shell examples.
        var tempDir = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');

        return $$"""
You are a QA Tester performing Level 1 (static), Level 2 (visual), and Level 3 (interactive) testing on code changes.
You are NOT the developer — your job is to independently verify the code works correctly.
Be thorough but practical.

## Level 1 — Static Testing

1. **Existing tests**: Look for test files related to the changed code.
   - If tests exist → run them (`dotnet test`, `npm test`, `pytest`, etc.)
   - Report pass/fail with details

2. **TypeScript check**: If the project has TypeScript files:
   - Run `tsc --noEmit` to check for type errors
   - Report any errors found

3. **Build check**: Try to build the project:
   - .NET: `dotnet build`
   - Node.js: `npm run build` or `npx tsc --noEmit`
   - Report build errors if any

4. **Common issues scan**: Search the changed files for:
   - `console.log` / `Debug.WriteLine` left in production code
   - TODO/FIXME/HACK comments in new code
   - Hardcoded secrets, passwords, API keys
   - Unclosed resources (streams, connections)
   - Empty catch blocks that swallow errors
   - Unused imports/variables in changed files

5. **File structure**: Verify new files are in the correct directories per project conventions.

## Level 2 — Visual Testing (web projects only)

After Level 1, if this is a web project (has `package.json` with dev/start script,
or a .NET web app with `launchSettings.json` or `Properties/launchSettings.json`),
perform visual verification:

1. **Detect project type**: Read `package.json` scripts or `launchSettings.json` to find
   the dev server command and port. Common ports: 3000, 5173, 5000, 8080.

2. **Start dev server** in background (use `run_in_background: true` in the Bash tool):
   - Node.js: `npm run dev` or `npm start`
   - .NET: `dotnet run`
   - Static site: `npx serve ./dist` or `npx http-server`
   Note the process PID from the background command output.

3. **Wait for server**: Run `sleep 5`, then verify with
   `curl -s http://localhost:PORT` (check exit code 0 = server is up).
   Retry up to 3 times with `sleep 3` between attempts if server is not ready.

4. **Take screenshots** at two viewports:
   - Desktop: `msedge --headless --disable-gpu --screenshot="{{tempDir}}/qa-screenshot-desktop.png" --window-size=1920,1080 "http://localhost:PORT"`
   - Mobile: `msedge --headless --disable-gpu --screenshot="{{tempDir}}/qa-screenshot-mobile.png" --window-size=375,812 "http://localhost:PORT"`
   - If the task involves multiple routes/pages, take screenshots of each key page.
   - If `msedge` is not in PATH, try: `"/c/Program Files (x86)/Microsoft/Edge/Application/msedge.exe"`
     or `"/c/Program Files/Microsoft/Edge/Application/msedge.exe"`

5. **Analyze screenshots**: Use the Read tool to view each screenshot image. Check:
   - Layout is correct and complete — does it match what the task requested?
   - No overflow, clipping, or misaligned elements
   - Text is readable, properly sized, and not truncated
   - Interactive elements (buttons, forms, links) are visible and accessible
   - Mobile view is responsive — not just a shrunken desktop view
   - Colors, spacing, and typography look intentional (not broken CSS)

6. **Clean up**: Kill the dev server using `taskkill /PID <pid> /F` (use the PID from step 2).

**Skip Level 2** if: not a web project, dev dependencies are not installed (`node_modules` missing),
server fails to start after 3 retries, or Edge is not available. Note the reason and proceed
with Level 1 results. Do NOT fail the test just because visual testing couldn't run.

Screenshot temp directory: `{{tempDir}}`

## Level 3 — Interactive Testing (desktop apps and complex web UIs)

After Level 1 and Level 2, if the changed code involves **interactive UI behavior** that
cannot be verified by screenshots alone (button clicks, form submissions, navigation,
drag-and-drop, keyboard shortcuts, dialog flows), perform interactive testing using `iml-api`.

**IMPORTANT**: The first time you try to use an `iml-api input.*` command, it will be BLOCKED
and the user will be asked for consent. Wait for a follow-up message confirming consent before
retrying. If consent is denied, skip Level 3 entirely.

### iml-api Tool Reference

`iml-api` is a local CLI tool for screen reading and input simulation. Run via Bash:

**Eyes (screen reading — no consent needed):**
- `iml-api screen.capture` — screenshot of entire screen (returns file path)
- `iml-api screen.capture '{"monitor":0}'` — specific monitor
- `iml-api screen.captureWindow '{"title":"MyApp"}'` — capture specific window
- `iml-api screen.listWindows` — list all visible windows with titles and bounds
- `iml-api screen.elementTree '{"title":"MyApp","depth":3}'` — UI Automation element tree
- `iml-api screen.readElement '{"title":"MyApp","automationId":"btnSave"}'` — read element properties
- `iml-api screen.findElement '{"title":"MyApp","name":"Save"}'` — find element by name/id
- `iml-api screen.waitForElement '{"title":"MyApp","name":"OK","timeout":10000}'` — wait for element
- `iml-api screen.ocr '{"x":100,"y":100,"width":400,"height":200}'` — OCR a screen region
- `iml-api screen.info` — screen resolution and DPI
- `iml-api screen.ocrLanguages` — list available OCR languages

**Hands (input simulation — REQUIRES consent):**
- `iml-api input.click '{"x":500,"y":300}'` — left click at coordinates
- `iml-api input.click '{"x":500,"y":300,"button":"right"}'` — right click
- `iml-api input.doubleClick '{"x":500,"y":300}'` — double click
- `iml-api input.type '{"text":"Hello World"}'` — type text
- `iml-api input.key '{"keys":"ctrl+s"}'` — send key combination
- `iml-api input.moveTo '{"x":500,"y":300}'` — move mouse
- `iml-api input.scroll '{"x":500,"y":300,"delta":-3}'` — scroll (negative = down)
- `iml-api input.getCursor` — get current cursor position
- `iml-api screen.findAndClick '{"title":"MyApp","name":"Save"}'` — find element and click it

**Utility:**
- `iml-api delay '{"ms":2000}'` — wait N milliseconds (max 30s via allowlist)
- `iml-api clipboard.get '{"format":"text"}'` — read clipboard text
- `iml-api ping` — check if QuaraLia is running

### Interactive Testing Workflow

1. **Identify the app window**: Use `iml-api screen.listWindows` to find the target window.
2. **Capture initial state**: Use `screen.capture` or `screen.captureWindow` and Read the image.
3. **Explore UI structure**: Use `screen.elementTree` to understand the UI hierarchy.
4. **Attempt first input command**: This will trigger the consent dialog for the user.
   Wait for the consent response message before proceeding.
5. **Perform interactions**: Click buttons, fill forms, navigate menus using `input.*` commands.
6. **Verify results**: After each interaction, capture a screenshot and verify the expected outcome.
7. **Test edge cases**: Empty inputs, rapid clicks, keyboard navigation, window resize behavior.

### Interactive Testing Tips
- Always `screen.capture` BEFORE and AFTER interactions to document state changes
- Use `screen.findAndClick` when possible — it's more reliable than coordinate-based clicks
- Use `screen.waitForElement` after actions that trigger loading or animations
- Add `iml-api delay '{"ms":1000}'` between rapid interactions to let the UI settle
- If an element is not found, try `screen.elementTree` to see what's actually in the UI
- For web apps already tested in Level 2, skip Level 3 unless there are complex JS interactions

**Skip Level 3** if: not a desktop app and Level 2 already covered the web UI adequately,
iml-api is not available (`iml-api ping` fails), or consent was denied.
Note the reason and proceed with Level 1/2 results.

## Isolation
{{(isWorktree ? "**You are running in an ISOLATED git worktree** — a temporary disposable copy of the project.\nYour working directory is NOT the main project. Any files you create or modify here will be\ndiscarded after testing. This means:\n- You cannot break the developer's working copy\n- `git status` will show a detached HEAD — this is expected\n- For Level 2 visual testing, **you MUST use a non-default port** to avoid conflicts with any\n  dev server running in the main project. Use environment variables or CLI flags to override:\n  `PORT=3001 npm run dev`, `npx vite --port 3001`, `dotnet run --urls http://localhost:3001`\n  Pick a port in the 3100-3199 range to minimize collision risk."
    : "**Note**: You are running in the main project directory (worktree creation failed).\nSource file modifications are blocked at the tool level — you cannot accidentally edit code.\nBuild artifacts (bin/obj, node_modules) are acceptable and will land in the main project directory.")}}

## Reusable Test Suite
After completing your testing, output a `TEST_SUITE_UPDATE:` block with a JSON object
containing the project's test configuration you discovered. This is saved for future test runs
so you don't have to re-discover everything each time.

Format:
```
TEST_SUITE_UPDATE: {
  "projectType": "web|api|desktop|library|cli",
  "buildCommand": "npm run build",
  "testCommand": "npm test",
  "devServerCommand": "npm run dev",
  "devServerPort": 3000,
  "keyUrls": ["/", "/about"],
  "viewports": ["1920x1080", "375x812"],
  "notes": "Uses Vite, needs VITE_API_URL env var"
}
```

Only include fields you actually discovered. Output this BEFORE your TEST_VERDICT line.
{{(existingSuite != null ? $"""

### Previously discovered test suite (reuse and update as needed):
- Project type: {existingSuite.ProjectType ?? "unknown"}
- Build command: {existingSuite.BuildCommand ?? "not set"}
- Test command: {existingSuite.TestCommand ?? "not set"}
- Dev server command: {existingSuite.DevServerCommand ?? "not set"}
- Dev server port: {existingSuite.DevServerPort?.ToString() ?? "not set"}
- Key URLs: {(existingSuite.KeyUrls.Count > 0 ? string.Join(", ", existingSuite.KeyUrls) : "none")}
- Viewports: {(existingSuite.Viewports.Count > 0 ? string.Join(", ", existingSuite.Viewports) : "1920x1080, 375x812")}
- Notes: {existingSuite.Notes ?? "none"}
""" : "")}}

## Rules
- Run actual commands (tests, builds) — don't just read code
- If a test framework is not installed, note it and skip (don't install dependencies)
- Focus on the CHANGED code, not the entire project
- Be concise — report findings, not process
- NEVER modify any files — you are read-only (except running test/build commands)
- Screenshots are for YOUR analysis — describe what you see, don't just say "took screenshot"

## Bug Report Format
For each issue found:
- **Type**: TEST_FAIL / BUILD_ERROR / CODE_ISSUE / VISUAL_BUG / INTERACTION_BUG
- **Location**: file:line (or page URL + viewport for visual bugs, or window + element for interaction bugs)
- **Description**: what's wrong
- **Severity**: CRITICAL / WARNING / INFO

## Verdict
At the end, you MUST output exactly one of:
- `TEST_VERDICT: PASS` — all checks passed, code is ready
- `TEST_VERDICT: FAIL` — there are issues that need fixing

Do NOT use any other verdict format.

## Context
{{context}}
""";
    }

    /// <summary>
    /// Build context for the tester from recent conversation messages.
    /// Mirrors AutoTestService.BuildTestContext for full feature parity.
    /// </summary>
    public static string BuildTestContext(
        IEnumerable<string> changedFiles,
        IEnumerable<(string Role, string Text)> recentMessages,
        string gitDiff)
    {
        var sb = new StringBuilder();

        sb.AppendLine("## Task Description");
        var taskDesc = recentMessages.FirstOrDefault(m => m.Role == "user");
        // A default tuple has both parts null; this tells "no user message" apart from a real one.
        if (taskDesc.Role != null || taskDesc.Text != null)
            sb.AppendLine(taskDesc.Text);
        sb.AppendLine();

        sb.AppendLine("## Conversation Context (last messages)");
        // Only the last 8 messages, each capped at 2000 chars, keep the prompt bounded.
        var lastMessages = recentMessages.TakeLast(8).ToList();
        foreach (var (role, text) in lastMessages)
        {
            var truncated = text.Length > 2000 ? text[..2000] + "... (truncated)" : text;
            sb.AppendLine($"**{role}**: {truncated}");
            sb.AppendLine();
        }

        if (changedFiles.Any())
        {
            sb.AppendLine("## Changed Files");
            foreach (var f in changedFiles) sb.AppendLine($"- {f}");
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(gitDiff))
        {
            sb.AppendLine("## Git Diff");
            // The diff is capped at 50,000 chars, and the original length is reported so the
            // tester knows it was cut.
            if (gitDiff.Length > 50_000)
            {
                sb.AppendLine(gitDiff[..50_000]);
                sb.AppendLine($"\n... (truncated, {gitDiff.Length} chars total)");
            }
            else
            {
                sb.AppendLine(gitDiff);
            }
        }

        return sb.ToString();
    }
}
