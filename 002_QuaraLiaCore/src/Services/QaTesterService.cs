using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Manages an independent Claude CLI session for QA/testing.
/// The QA Tester is a separate persona (not the developer's Claude) that reviews
/// code changes for bugs, type errors, and security issues before the developer proceeds.
/// </summary>
public class QaTesterService
{
    /// <summary>
    /// _testerCli, _responseBuilder, _unsubscribeAll and every write to _isActive are guarded by
    /// _builderLock. _isActive is volatile so IsActive can be read without the lock.
    /// </summary>
    private ClaudeCliService? _testerCli;
    private readonly StringBuilder _responseBuilder = new();
    private readonly object _builderLock = new();
    private volatile bool _isActive;
    private Action? _unsubscribeAll;
    private string? _claudeExePath;
    private string? _workingDirectory;
    private string? _modelOverride;

    /// <summary>
    /// Reports, the suite file and bug tickets all live under this directory of the project.
    /// </summary>
    private const string TestSuiteDir = ".qa";
    private const string TestSuiteFile = "test-suite.json";

    public event Action<string>? OnTextDelta;
    public event Action<string, TestVerdict>? OnTestCompleted; // full text, verdict
    public event Action<string>? OnError;
    public event Action<CliTransportFault>? OnTransportFault;
    public event Action<int>? OnStreamStalled;
    public event Action? OnStreamResumed;
    public event Action? OnAuthenticationError;

    /// <summary>
    /// Raised the first time in a session the QA Tester attempts an interactive
    /// (iml-api input.*) command before consent has been granted.
    /// </summary>
    public event Action? OnInteractiveConsentRequired;

    /// <summary>
    /// Consent moves from unknown to requested on the first blocked input command, and to granted
    /// or denied only through the two public methods. Stop returns it to unknown.
    /// </summary>
    private const int ConsentUnknown = 0;
    private const int ConsentRequested = 1;
    private const int ConsentGranted = 2;
    private const int ConsentDenied = 3;

    private int _interactiveConsentState = ConsentUnknown;

    /// <summary>
    /// Called when the user grants interactive consent. Subsequent iml-api input
    /// requests are allowed for the rest of this QA session.
    /// </summary>
    public void GrantInteractiveConsent()
    {
        // Only Stop resets the state, so a grant made while no run is active carries into the next
        // RunTests.
        Interlocked.Exchange(ref _interactiveConsentState, ConsentGranted);
    }

    /// <summary>
    /// Called when the user denies interactive consent. Subsequent iml-api input
    /// requests stay denied for the rest of this QA session.
    /// </summary>
    public void DenyInteractiveConsent()
    {
        Interlocked.Exchange(ref _interactiveConsentState, ConsentDenied);
    }

    public bool IsInteractiveConsentGranted => Volatile.Read(in _interactiveConsentState) == ConsentGranted;

    /// <summary>
    /// Process id of the live tester CLI subprocess, or null if no run is active.
    /// Read under the same lock the rest of the tester uses around _testerCli.
    /// </summary>
    public int? CliProcessId
    {
        get { lock (_builderLock) { return _testerCli?.ProcessId; } }
    }

    public bool IsActive => _isActive;

    /// <summary>
    /// Clear all event subscribers. Called during owner cleanup to break reference chains.
    /// </summary>
    public void DetachEvents()
    {
        // Only this service's subscribers are cleared. Handlers attached to a running CLI stay
        // until Stop, completion or error detaches them.
        OnTextDelta = null;
        OnTestCompleted = null;
        OnError = null;
        OnTransportFault = null;
        OnStreamStalled = null;
        OnStreamResumed = null;
        OnInteractiveConsentRequired = null;
        OnAuthenticationError = null;
    }

    /// <summary>
    /// These values are read when RunTests creates the CLI, so a run already in progress keeps its
    /// old settings.
    /// </summary>
    public void Configure(string? claudeExePath, string? workingDirectory, string? modelOverride = null)
    {
        _claudeExePath = claudeExePath;
        _workingDirectory = workingDirectory;
        _modelOverride = modelOverride;
    }

    /// <summary>
    /// Start a QA test round. Sends the change context to a fresh Claude session
    /// with the QA Tester system prompt, which reviews the changes independently.
    /// If existingSuite is provided, discovered build/test commands and port info are injected
    /// into the prompt to skip redundant discovery.
    /// </summary>
    public void RunTests(string context, bool isWorktree = false, TestSuite? existingSuite = null)
    {
        // Check-and-set must be atomic under _builderLock. Two concurrent callers
        // would otherwise both pass the IsActive guard, both call CreateCliService,
        // and orphan the second CLI process.
        lock (_builderLock)
        {
            // A second call while a run is active returns without error and drops its context and
            // suite.
            if (_isActive)
                return;
            _isActive = true;
            _responseBuilder.Clear();
            // The CLI is created inside the same lock as the _isActive check, so only the caller
            // that flipped the flag gets one.
            _testerCli = CreateCliService();
        }

        // The prompt is built and sent outside the lock.
        var prompt = BuildTesterPrompt(context, isWorktree, existingSuite);
        SendToTester(prompt);
    }

    /// <summary>
    /// Send a nudge to the running tester when it appears to have gone idle.
    /// Unlike RunTests, this does NOT create a new CLI — it pokes the existing one.
    /// </summary>
    public void SendNudge()
    {
        ClaudeCliService? cli;
        // The CLI reference is read under the lock and used outside it, so the send does not hold
        // _builderLock. When no run is active the nudge is dropped.
        lock (_builderLock) { cli = _isActive ? _testerCli : null; }
        cli?.SendMessage("Are you still working? Please continue with your testing and provide a verdict.", null, true);
    }

    /// <summary>
    /// Forward a message to the running tester CLI without dropping the
    /// in-flight session state.
    /// </summary>
    public void SendMessage(string message)
    {
        ClaudeCliService? cli;
        // This uses the same snapshot pattern as SendNudge; the message is dropped when no run is
        // active.
        lock (_builderLock) { cli = _isActive ? _testerCli : null; }
        cli?.SendMessage(message, null, true);
    }

    public void Stop()
    {
        ClaudeCliService? cliToStop;
        Action? unsubscribe;
        lock (_builderLock)
        {
            _isActive = false;
            // Reset interactive consent for the next session.
            Interlocked.Exchange(ref _interactiveConsentState, ConsentUnknown);
            // The fields are swapped out under the lock and acted on afterwards. StopSession and
            // the detach therefore run without holding _builderLock, and any handler running at
            // the same time already sees the session as inactive.
            cliToStop = _testerCli;
            _testerCli = null;
            unsubscribe = _unsubscribeAll;
            _unsubscribeAll = null;
        }

        // Stop the CLI, then detach the local handlers so the CLI's events
        // don't retain this stopped service instance.
        cliToStop?.StopSession();
        // _unsubscribeAll is null when SendToTester never published it, or when a completion or
        // error handler already detached.
        unsubscribe?.Invoke();
    }

    private ClaudeCliService CreateCliService()
    {
        return new ClaudeCliService
        {
            ClaudeExePath = _claudeExePath ?? "claude",
            WorkingDirectory = _workingDirectory,
            ModelOverride = _modelOverride
        };
    }

    private void SendToTester(string prompt)
    {
        ClaudeCliService? cli;
        lock (_builderLock)
        {
            cli = _testerCli;
            // With no CLI, _isActive is cleared here so that a later RunTests is not blocked by a
            // session that never started.
            if (cli == null) _isActive = false;
        }
        if (cli == null)
        {
            OnError?.Invoke("Tester CLI was unexpectedly null");
            return;
        }

        // Local handlers so they can be individually unsubscribed.
        Action<string>? textHandler = null;
        Action<QuaraLia.Core.Models.ResultData>? completedHandler = null;
        Action<string>? errorHandler = null;
        Action<int>? stallHandler = null;
        Action? resumeHandler = null;
        Action<string, string, string, JsonElement>? controlHandler = null;
        Action? authErrorHandler = null;
        var unsubscribed = 0;

        // Guarded unsubscribe: whichever of Completed / Error / Stop() fires first
        // becomes the sole remover.
        void Unsubscribe()
        {
            // The compare-exchange makes removal run once even when completion, error and Stop
            // race; later callers return immediately.
            if (Interlocked.CompareExchange(ref unsubscribed, 1, 0) != 0)
                return;
            cli.OnTextDelta -= textHandler!;
            cli.OnCompleted -= completedHandler!;
            cli.OnError -= errorHandler!;
            cli.OnStreamStalled -= stallHandler!;
            cli.OnStreamResumed -= resumeHandler!;
            cli.OnControlRequest -= controlHandler!;
            cli.OnAuthenticationError -= authErrorHandler!;
            lock (_builderLock)
            {
                // Clearing _unsubscribeAll here keeps a later Stop from invoking this delegate
                // again. If Stop already took it, this only stores null again.
                _unsubscribeAll = null;
            }
        }

        lock (_builderLock)
        {
            // This is published under the lock before any handler is attached, so a Stop arriving
            // during subscription still finds the detach delegate.
            _unsubscribeAll = Unsubscribe;
        }

        // Appends take the same lock that the completion handler uses for ToString, so the final
        // text is read as one consistent snapshot.
        textHandler = text =>
        {
            lock (_builderLock)
                _responseBuilder.Append(text);
            OnTextDelta?.Invoke(text);
        };

        completedHandler = result =>
        {
            // Unsubscribing comes first so that nothing more from the CLI reaches this session.
            // The _isActive check then decides ownership: if Stop or the error handler already
            // cleared it, this handler returns without raising OnTestCompleted.
            Unsubscribe();
            string fullText;
            ClaudeCliService? cliToStop;
            lock (_builderLock)
            {
                // Reading the text, clearing _isActive and taking _testerCli happen under one
                // lock, so exactly one of completion, error and Stop tears the session down.
                if (!_isActive) return;
                fullText = _responseBuilder.ToString();
                _isActive = false;
                cliToStop = _testerCli;
                _testerCli = null;
            }
            // StopSession failures are only logged, so the verdict is still computed and reported.
            try { cliToStop?.StopSession(); }
            catch (Exception ex) when (ex is not OutOfMemoryException && ex is not StackOverflowException) { CoreDiagnostics.Log("TESTER_STOP_ERROR", ex.Message); }

            var verdict = DetectVerdict(fullText);
            OnTestCompleted?.Invoke(fullText, verdict);
        };

        errorHandler = error =>
        {
            // This follows the same order as the completion handler: detach first, then only the
            // caller that still finds _isActive set stops the CLI and raises OnError.
            Unsubscribe();
            ClaudeCliService? cliToStop;
            lock (_builderLock)
            {
                if (!_isActive) return;
                _isActive = false;
                cliToStop = _testerCli;
                _testerCli = null;
            }
            try { cliToStop?.StopSession(); }
            catch (Exception ex) when (ex is not OutOfMemoryException && ex is not StackOverflowException) { CoreDiagnostics.Log("TESTER_STOP_ERROR", ex.Message); }
            OnError?.Invoke($"Tester: {error}");
        };

        stallHandler = sec => OnStreamStalled?.Invoke(sec);
        resumeHandler = () => OnStreamResumed?.Invoke();
        // Stop runs before the event so subscribers already see IsActive as false. Because Stop
        // clears _isActive, a completion or error that follows returns without reporting.
        authErrorHandler = () =>
        {
            // Propagate auth failure immediately instead of letting the tester continue.
            Stop();
            OnAuthenticationError?.Invoke();
        };

        cli.OnTextDelta += textHandler;
        cli.OnCompleted += completedHandler;
        cli.OnError += errorHandler;
        cli.OnStreamStalled += stallHandler;
        cli.OnStreamResumed += resumeHandler;
        cli.OnAuthenticationError += authErrorHandler;

        // Mechanical safety net:
        // - Read/Glob/Grep/WebFetch allowed unconditionally
        // - Bash allowed if command is not destructive (passes destructive pattern check)
        // The tester uses Bash for running tests, builds, git status, curl, screenshots, etc.
        controlHandler = (requestId, toolName, toolUseId, input) =>
        {
            // AskUserQuestion is refused before the allowlist is consulted. It is logged with its
            // tool-use id, or an empty string when that id is null.
            if (toolName == "AskUserQuestion")
            {
                CoreDiagnostics.Log("TESTER_ASKUSERQUESTION_DENIED", toolUseId ?? "");
                cli.SendControlResponse(requestId, "deny", toolUseId: toolUseId);
                return;
            }
            var allow = toolName is "Read" or "Glob" or "Grep" or "Bash" or "WebFetch";
            // Only Bash gets further inspection. Read, Glob, Grep and WebFetch are allowed as they
            // arrive, and any other tool name is denied by the response below.
            if (allow && toolName == "Bash")
            {
                // The destructive check runs before the consent check. An input command that fails
                // the allowlist is therefore denied outright and never triggers a consent request.
                if (IsBashCommandDestructive(input))
                    allow = false;
                else if (IsInteractiveImlApiCommand(input) && Volatile.Read(in _interactiveConsentState) != ConsentGranted)
                {
                    // Only the caller whose compare-exchange moves the state from unknown to
                    // requested raises OnInteractiveConsentRequired, so concurrent input requests
                    // produce one prompt per session. In the requested and denied states the
                    // command is refused without another prompt. It stays refused until
                    // GrantInteractiveConsent is called.
                    if (Volatile.Read(in _interactiveConsentState) == ConsentUnknown
                        && Interlocked.CompareExchange(
                            ref _interactiveConsentState,
                            ConsentRequested,
                            ConsentUnknown) == ConsentUnknown)
                        OnInteractiveConsentRequired?.Invoke();
                    allow = false;
                }
                // Edit/Write/Agent stay denied — testers are read-only auditors
            }
            // Every control request gets exactly one response, allow or deny. No path returns
            // without answering.
            cli.SendControlResponse(requestId, allow ? "allow" : "deny", toolUseId: toolUseId);
        };
        // Every handler is attached before the prompt is sent, so nothing raised by the first
        // reply arrives unhandled.
        cli.OnControlRequest += controlHandler;

        cli.SendMessage(prompt, null, true);
    }

    /// <summary>
    /// Returns true if the Bash tool input looks destructive/mutating.
    /// Testers must not run arbitrary write operations — file deletion,
    /// permission changes, git mutations, package installs, process kills, etc.
    /// Read-only and test/build verification commands are allowed.
    /// </summary>
    internal static bool IsBashCommandDestructive(JsonElement input)
    {
        string? command = null;
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty("command", out var cmdEl))
            command = cmdEl.ValueKind == JsonValueKind.String ? cmdEl.GetString() : null;
        // A missing, non-string or empty command property all count as destructive.
        if (string.IsNullOrEmpty(command))
            return true; // deny if we can't read the command

        var cmd = command.TrimStart();

        // Shell injection: compound operators chain allowed commands with unrestricted ones.
        // Pipes, semicolons, backticks, && and || could all sneak destructive commands.
        if (cmd.IndexOfAny(new[] { '|', '`', ';', '&', '\n', '\r' }) >= 0)
            return true;

        // Command substitution
        if (cmd.Contains("$("))
            return true;

        // Output redirect — can overwrite/delete files (echo "" > important-file.txt)
        if (cmd.Contains('>'))
            return true;
        // Input redirect included for completeness
        if (cmd.Contains('<'))
            return true;

        // Read-only / test / build command prefixes
        // These are the ONLY commands a QA tester needs to verify code correctness
        var allowedPrefixes = new[]
        {
            // Test runners (run existing tests read-only)
            "dotnet test", "dotnet build", "npm test", "npm run test", "npm run build",
            "npm run lint", "npx tsc", "npx jest", "npx vitest", "npx eslint", "npx prettier --check",
            "yarn test", "yarn build", "yarn lint", "pnpm test", "pnpm run test", "pnpm run build", "pnpm run lint",
            "tsc --noemit", "tsc -noemit", "tsc.cmd --noemit", "tsc.cmd -noemit", "pytest", "python -m pytest", "python -m unittest",
            "go test", "go build", "go vet",
            "cargo test", "cargo build", "cargo check", "cargo clippy",
            "mvn test", "mvn compile", "gradle test", "gradle build",
            "swift test", "swift build",

            // Read-only git commands (NO write/branch/push/reset)
            "git status", "git diff", "git log", "git show",
            "git branch --list", "git branch -a", "git branch -r",

            // Dev server start (Level 2 screenshots need a running server)
            // Port isolation in worktree mode prevents conflicts with main project's server
            "npm start", "npm run dev", "npm run serve", "npm run start",
            "npx serve", "npx http-server", "npx vite", "npx next dev", "npx next start",
            "yarn dev", "yarn start", "yarn serve",
            "pnpm dev", "pnpm start", "pnpm run dev", "pnpm run start", "pnpm run serve",
            "dotnet run",
            "python -m http.server", "python3 -m http.server", "curl",

            // iml-api (QuaraLia screen reader + input simulation)
            "iml-api"
        };

        // Matching from here on uses the lowered text, which is why every allowed prefix is
        // written in lower case. For example, "tsc --noEmit" from the prompt lowers to "tsc
        // --noemit".
        var cmdLower = cmd.ToLowerInvariant();

        // Strip a leading path from the executable.
        // Handles: "./msedge.exe" → "msedge.exe", "/usr/bin/curl" → "curl",
        //          "C:\Program Files\Microsoft\Edge\Application\msedge.exe" → "msedge.exe",
        //          "\"C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe\"" → "msedge.exe"
        if (cmdLower.StartsWith("./") || cmdLower.StartsWith(".\\"))
            cmdLower = cmdLower[2..];
        // A separator counts only when nothing before it contains a space. "/usr/bin/curl" becomes
        // "curl", but in "git diff src/a.cs" the text before the last slash is "git diff src", so
        // the command is left whole.
        var lastSlash = cmdLower.LastIndexOfAny(new[] { '/', '\\' });
        // The length test keeps a trailing separator from reducing the command to an empty string.
        if (lastSlash >= 0 && lastSlash < cmdLower.Length - 1)
        {
            // Only treat as path separator if no spaces before it (it's a command path, not argument)
            var beforePath = cmdLower[..lastSlash];
            if (!beforePath.Contains(' '))
                cmdLower = cmdLower[(lastSlash + 1)..];
        }
        // firstWord is consulted only by the browser check below; every later check uses cmdLower.
        var firstWord = cmdLower;
        // Handle quoted paths with spaces: "C:\Program Files\...\msedge.exe" --headless
        // The path is between quotes; extract it, then take the filename from the path
        if (firstWord.StartsWith('"'))
        {
            // A quoted path with spaces survives the stripping above because of the space rule,
            // e.g. "\"/c/program files/microsoft/edge/application/msedge.exe\" --headless". Here
            // the quoted text is cut out and reduced to "msedge.exe". A quote that closes
            // immediately or never closes leaves firstWord unchanged.
            var closeQuote = firstWord.IndexOf('"', 1);
            if (closeQuote > 1)
            {
                var quotedPath = firstWord[1..closeQuote];
                // Take filename from the path
                var pathSep = quotedPath.LastIndexOfAny(new[] { '/', '\\' });
                firstWord = pathSep >= 0 ? quotedPath[(pathSep + 1)..] : quotedPath;
            }
        }
        // Otherwise the executable is the first space-separated word, e.g. "msedge.exe --headless"
        else
        {
            var spaceIdx = firstWord.IndexOf(' ');
            var execPart = spaceIdx >= 0 ? firstWord[..spaceIdx] : firstWord;
            var pathSep = execPart.LastIndexOfAny(new[] { '/', '\\' });
            firstWord = pathSep >= 0 ? execPart[(pathSep + 1)..] : execPart;
        }

        // Browser guard: allow msedge for screenshots, but block dangerous switches
        if (firstWord == "msedge.exe" || firstWord == "msedge")
        {
            // msedge without --headless falls through to the prefix list, which has no msedge
            // entry, so it ends in denial. The --headless test reads the original text, so its
            // case does not matter.
            if (cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(p => p.StartsWith("--headless", StringComparison.OrdinalIgnoreCase)))
            {
                // Strip quotes from each token before checking
                var parts = cmdLower.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim('"', '\''))
                    .ToArray();
                // Only allow --screenshot to a path under temp (safe artifact location)
                var screenshotArg = parts.FirstOrDefault(p => p.StartsWith("--screenshot="));
                if (parts.Count(p => p.StartsWith("--screenshot=")) > 1)
                    return true; // more than one screenshot path is not allowed
                if (screenshotArg != null)
                {
                    // Tokens were trimmed only at their ends, so --screenshot="c:/temp/qa.png"
                    // arrives as --screenshot="c:/temp/qa.png with the quote still after '='. The
                    // second trim removes that quote.
                    var screenPath = screenshotArg["--screenshot=".Length..].Trim('"', '\'');
                    // Trailing separators are removed so that the check below can append exactly
                    // one and still match the directory itself.
                    var tempDir = System.IO.Path.GetTempPath().TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                    try
                    {
                        // GetFullPath resolves a relative path against this process's current
                        // directory. On Windows it turns forward slashes into backslashes, so the
                        // "c:/temp/..." form the prompt produces compares against the backslashed
                        // temp path. Invalid paths throw and are denied by the catch.
                        var fullPath = System.IO.Path.GetFullPath(screenPath);
                        // Appending the separator keeps a sibling such as "c:\temp2\x.png" from
                        // matching a temp directory of "c:\temp". Accepted locations are the temp
                        // directory or anything beneath it, and /tmp or anything beneath it, all
                        // compared without case.
                        if (!fullPath.Equals(tempDir, StringComparison.OrdinalIgnoreCase)
                            && !fullPath.StartsWith(tempDir + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                            && !fullPath.StartsWith(System.IO.Path.GetFullPath("/tmp") + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                            && !fullPath.Equals(System.IO.Path.GetFullPath("/tmp"), StringComparison.OrdinalIgnoreCase))
                            return true; // screenshot outside temp dir — suspicious
                    }
                    catch { return true; } // malformed path
                }
                else if (parts.Any(p => p.Equals("--screenshot", StringComparison.OrdinalIgnoreCase)))
                    return true; // --screenshot without a path is suspicious
                // Block dangerous msedge switches that can read/write local files
                if (parts.Any(p =>
                    p.StartsWith("--print-to-pdf") ||      // print arbitrary local files
                    p.StartsWith("--crash-dumps-dir") ||    // dump memory to arbitrary dir
                    p.StartsWith("--log-file") ||           // write logs to arbitrary path
                    p.StartsWith("--user-data-dir") ||      // redirect browser profile/cache
                    p.StartsWith("--remote-debugging-port")))  // enable remote debug protocol
                {
                    return true;
                }
                // A headless msedge call that passes these checks is allowed at once, without
                // reaching the prefix list.
                return false;
            }
        }

        // taskkill is allowed ONLY for a single known PID:
        //   taskkill /PID <pid> /F          — well-formed
        //   taskkill /PID <10+>             — never a low system PID
        //   (NO /im, NO /t, NO /tree)       — never kills by name or a process tree
        // This lets the tester clean up its own `npm start` / `npx vite` etc. after
        // starting it in background, without granting access to unrelated processes.
        var tkParts = cmdLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tkParts.Length > 0 && tkParts[0] == "taskkill")
        {
            // Tokens are lowered, so "/PID" and "/pid" both match. A taskkill without a parsable
            // PID above 10 skips this block and is denied at the end, since no allowed prefix
            // begins with "taskkill".
            var pidIdx = Array.IndexOf(tkParts, "/pid");
            if (pidIdx >= 0 && pidIdx + 1 < tkParts.Length && int.TryParse(tkParts[pidIdx + 1], out var killPid) && killPid > 10)
            {
                // Must NOT use /im (by-name match) or /t (tree-kill) — only the single PID we know we started.
                if (tkParts.Any(t => t == "/im"))
                    return true;
                if (tkParts.Any(t => t is "/t" or "/tree"))
                    return true; // never kill a process tree
                // Only /im, /t and /tree are rejected; other switches such as /f pass along with
                // the PID.
                return false; // /pid + /F alone = specific PID force-kill, allowed for dev server cleanup
            }
        }

        // sleep is allowed for Level 2 waiting between server start and health check.
        // Only `sleep N` with 0 <= N <= 30 is allowed.
        if (cmdLower == "sleep" || (cmdLower.StartsWith("sleep") && cmdLower.Length > 5 && char.IsWhiteSpace(cmdLower[5])))
        {
            // The test above guarantees whitespace at index 5, so slicing from 6 cannot run past
            // the end. A plain "sleep" yields the empty argument.
            var sleepArg = cmdLower.Length > 5 ? cmdLower[6..].Trim() : "";
            if (sleepArg.Length == 0)
                return true; // bare sleep — indefinite pause, can block the tester forever
            // Parsing uses the invariant culture with float style. "sleep 5" and "sleep 2.5" pass,
            // while "sleep 31" and "sleep 5s" fall through to denial.
            if (double.TryParse(sleepArg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sleepSeconds)
                && sleepSeconds >= 0 && sleepSeconds <= 30)
                return false; // allow sleep 0-30s for server wait
            return true;
        }

        // Bare words have no subcommand, so they must match exactly or be followed by whitespace.
        var bareWords = new[] { "wc", "ls", "dir" };
        foreach (var bw in bareWords)
        {
            // The whitespace test keeps longer names such as "lsof" from matching. Any arguments
            // after the bare word are accepted.
            if (cmdLower == bw || (cmdLower.StartsWith(bw) && cmdLower.Length > bw.Length && char.IsWhiteSpace(cmdLower[bw.Length])))
                return false;
        }

        // Check if the command starts with any allowed read-only prefix
        foreach (var prefix in allowedPrefixes)
        {
            // Only a literal space counts as the boundary after a prefix. A tab there matches no
            // prefix, and the command ends in denial.
            if (cmdLower.StartsWith(prefix))
            {
                // Must be exact match or followed by a space (prevent "git show" matching "git showx")
                if (cmdLower.Length == prefix.Length || cmdLower[prefix.Length] == ' ')
                {
                    // Block file writes, redirects disguised as tools
                    if (cmdLower.StartsWith("git") && command.Contains("--output", StringComparison.OrdinalIgnoreCase))
                        return true;
                    // Block git show with ref:path arguments
                    if (cmdLower.StartsWith("git show") && command.Contains(':'))
                        return true;
                    // Block linters and formatters from rewriting source files
                    if ((cmdLower.StartsWith("npx eslint") || cmdLower.StartsWith("npx prettier"))
                        && cmdLower.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(t => t == "--fix" || t.StartsWith("--fix=") || t == "--write"
                            || (cmdLower.StartsWith("npx prettier") && t == "-w")))
                        return true;
                    // Any dotnet command carrying /p:, /property: or --logger is denied. dotnet
                    // run is also denied when it names a project with --project or --project=.
                    if (cmdLower.StartsWith("dotnet"))
                    {
                        // Build without property overrides or loggers is safe
                        if (command.Contains("/p:", StringComparison.OrdinalIgnoreCase)
                            || command.Contains("/property:", StringComparison.OrdinalIgnoreCase)
                            || command.Contains("--logger", StringComparison.OrdinalIgnoreCase)
                            || cmdLower.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(t => t.StartsWith("-p:") || t.StartsWith("-property:") || t.StartsWith("--property:")
                                || t == "-l" || t.StartsWith("-l:") || t.StartsWith("-logger")
                                || t.StartsWith("-fl") || t.StartsWith("-filelogger")
                                || t == "-bl" || t.StartsWith("-bl:") || t.StartsWith("-binarylogger"))
                            || (cmdLower.StartsWith("dotnet run") && cmdLower.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(t => t == "--project" || t.StartsWith("--project="))))
                            return true; // loggers can write arbitrary files
                    }
                    // Block curl writes (-o, -O, --output, -d, -F with file path, -T)
                    if (cmdLower.StartsWith("curl"))
                    {
                        // The lowered tokens let one test catch both cases of a letter: -o and -O,
                        // -d and -D. A combined short flag is caught when any letter after the
                        // dash is one of these, e.g. "-sO" or "-kd", while "-sS" passes.
                        var curlParts = cmdLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // F and T are checked in the original case so that lowercase -f and -t do
                        // not trip the check. For example, "-sf" passes and "-sF" is denied.
                        var rawCurlParts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Check for -o/-O flags (can appear alone or combined with other flags)
                        if (curlParts.Any(t => t.StartsWith('-') && !t.StartsWith("--") && t.Length > 2
                            && t.Skip(1).Any(c => "od".Contains(c))))
                            return true; // combined short flags like -sO or -ko
                        // For -d, -F, -T: check the RAW (original-case) parts so attached values
                        // like -dpayload, -d@file, -F@file, -T@file are caught correctly.
                        if (rawCurlParts.Any(t => t.StartsWith('-') && !t.StartsWith("--") && t.Length > 2
                            && t.Skip(1).Any(c => c is 'F' or 'T' or 'c')))
                            return true; // combined short flags like -gFfile or -sTglob
                        // The long-option checks search the whole command without case and with a
                        // leading space. They match those words anywhere after the first token,
                        // including inside a quoted argument.
                        if (curlParts.Any(t => t == "-d" || (t.StartsWith("-d") && t.Length > 2))
                            || cmd.Contains(" --data", StringComparison.OrdinalIgnoreCase)
                            || rawCurlParts.Any(t => t == "-F" || t.StartsWith("-F@") || t.StartsWith("-F\"") || (t.StartsWith("-F") && t.Length > 2))
                            || cmd.Contains(" --form", StringComparison.OrdinalIgnoreCase)
                            || rawCurlParts.Any(t => t == "-T" || (t.StartsWith("-T") && !t.StartsWith("--")))
                            || cmd.Contains(" --upload-file", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -x post", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -x put", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -x delete", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -x patch", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -xpost", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -xput", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -xdelete", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" -xpatch", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" --request post", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" --request put", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" --request delete", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" --request patch", StringComparison.OrdinalIgnoreCase)
                            || curlParts.Select((t, i) => t.StartsWith("--request=") ? t["--request=".Length..]
                                : (t is "-x" or "--request") && i + 1 < curlParts.Length ? curlParts[i + 1] : "")
                                .Any(m => m.Trim('"', '\'') is "post" or "put" or "delete" or "patch")
                            // --json is a curl 7.78+ alias for `-d '<json>' -H 'Content-Type:…' -H 'Accept:…'`
                            || cmd.Contains(" --json", StringComparison.OrdinalIgnoreCase)
                            || curlParts.Any(t => t.StartsWith("-o") && t != "-o" && t.Length > 2)
                            || curlParts.Any(t => t == "-o")
                            || cmd.Contains(" --output", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" --remote-name", StringComparison.OrdinalIgnoreCase)
                            || rawCurlParts.Any(t => t == "-c")
                            || cmd.Contains(" --cookie-jar", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" --dump-header", StringComparison.OrdinalIgnoreCase)
                            || cmd.Contains(" --stderr", StringComparison.OrdinalIgnoreCase)
                            || curlParts.Any(t => t == "--trace" || t.StartsWith("--trace=") || t.StartsWith("--trace-ascii")))
                            return true; // can write arbitrary files
                    }
                    // Validate iml-api subcommands: only the screen-read, input-sim and
                    // utility subcommands below are allowed.
                    if (cmdLower.StartsWith("iml-api"))
                    {
                        // The subcommand is compared in lower case, so camel-cased names from the
                        // prompt such as screen.captureWindow match entries written as
                        // screen.capturewindow.
                        var imlParts = cmdLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (imlParts.Length < 2)
                            return true; // bare `iml-api` has no subcommand — deny
                        var imlSub = imlParts[1];
                        string[] imlAllowedSubs =
                        {
                            "screen.capture", "screen.capturewindow", "screen.listwindows",
                            "screen.elementtree", "screen.readelement", "screen.findelement",
                            "screen.waitforelement", "screen.info", "screen.ocr", "screen.ocrlanguages",
                            "input.click", "input.doubleclick", "input.type", "input.key",
                            "input.moveto", "input.scroll", "input.getcursor",
                            "clipboard.get",
                            "ping",
                            // Compound: find element by name/automation-id then click it.
                            // Treated as interactive by IsInteractiveImlApiCommand.
                            "screen.findandclick",
                            // Bounded wait, capped at 30s like `sleep <=30`.
                            "delay"
                        };
                        // Membership is exact, so an unknown subcommand is denied before the
                        // consent check sees it.
                        if (!imlAllowedSubs.Contains(imlSub))
                            return true; // not in allowlist — deny

                        // `iml-api delay '{"ms":31000}'` must be rejected. Mirrors
                        // the raw `sleep <= 30` cap.
                        if (imlSub == "delay")
                        {
                            // Reject --stdin / -- variants that could pipe large payloads
                            if (imlParts.Select(t => t.Trim('"', '\'')).Any(t => t == "--stdin" || t == "-" || t == "--json-file" || t == "--b64" || t.StartsWith("--arg")))
                                return true;
                            // Extract JSON body from original command
                            var imlRaw = string.Join(' ', cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(2));
                            // The payload runs from the first '{' to the last '}' of the arguments
                            // after "iml-api delay", in original case; text outside that span is
                            // ignored.
                            var imlStart = imlRaw.IndexOf('{');
                            var imlEnd = imlRaw.LastIndexOf('}');
                            if (imlStart < 0 || imlEnd <= imlStart)
                                return true; // no valid JSON object
                            var imlJson = imlRaw[imlStart..(imlEnd + 1)];
                            try
                            {
                                using var doc = System.Text.Json.JsonDocument.Parse(imlJson);
                                foreach (var prop in doc.RootElement.EnumerateObject())
                                {
                                    // Only an integer "ms" above 30000 is refused, and other
                                    // properties are not inspected. A string value makes
                                    // TryGetInt64 throw, and a non-object root makes
                                    // EnumerateObject throw; the catch turns both into a denial.
                                    if (prop.Name.Equals("ms", StringComparison.OrdinalIgnoreCase)
                                        && prop.Value.TryGetInt64(out var iMsValue)
                                        && iMsValue > 30000) return true; // deny > 30s
                                }
                            }
                            catch { return true; } // unparseable payload → deny
                        }
                    }
                    // Reaching here means the prefix and every sub-check passed; later prefixes
                    // are not consulted.
                    return false;
                }
            }
        }

        // Everything else is denied — no destructive commands allowed
        return true;
    }

    /// <summary>
    /// Returns true if the Bash tool input targets the interactive (input.*) portion
    /// of the iml-api allowlist, including screen.findAndClick. These commands
    /// require user consent before they are allowed.
    /// </summary>
    internal static bool IsInteractiveImlApiCommand(JsonElement input)
    {
        string? command = null;
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty("command", out var cmdEl))
            command = cmdEl.ValueKind == JsonValueKind.String ? cmdEl.GetString() : null;
        // An unreadable command returns false here, but the control handler runs the destructive
        // check first and that check already denies it.
        if (string.IsNullOrEmpty(command)) return false;

        var cmd = command.TrimStart().ToLowerInvariant();

        // Normalize path prefix — same logic as IsBashCommandDestructive
        if (cmd.StartsWith("./") || cmd.StartsWith(".\\"))
            cmd = cmd[2..];
        var lastSlash = cmd.LastIndexOfAny(new[] { '/', '\\' });
        // This repeats the path stripping in IsBashCommandDestructive so both methods see the same
        // first word; a change to one needs the same change in the other.
        if (lastSlash >= 0 && lastSlash < cmd.Length - 1 && !cmd[..lastSlash].Contains(' '))
            cmd = cmd[(lastSlash + 1)..];

        if (!cmd.StartsWith("iml-api"))
            return false;

        var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        var sub = parts[1];
        // The test is by prefix, so input.getcursor, which only reads the cursor, still needs
        // consent. So does screen.findandclick.
        return sub.StartsWith("input.") || sub == "screen.findandclick";
    }

    /// <summary>
    /// Parse the tester's response for TEST_VERDICT: PASS or TEST_VERDICT: FAIL.
    /// Uses the LAST verdict found (tester's final summary overrides intermediate reports).
    /// </summary>
    internal static TestVerdict DetectVerdict(string text)
    {
        // Both spellings, with and without a space after the colon, are searched without case, and
        // the later position is kept.
        var lastPass = Math.Max(
            text.LastIndexOf("TEST_VERDICT: PASS", StringComparison.OrdinalIgnoreCase),
            text.LastIndexOf("TEST_VERDICT:PASS", StringComparison.OrdinalIgnoreCase));
        var lastFail = Math.Max(
            text.LastIndexOf("TEST_VERDICT: FAIL", StringComparison.OrdinalIgnoreCase),
            text.LastIndexOf("TEST_VERDICT:FAIL", StringComparison.OrdinalIgnoreCase));
        if (lastPass < 0 && lastFail < 0)
            return TestVerdict.None;
        // Whichever marker appears last wins: "TEST_VERDICT: FAIL … TEST_VERDICT: PASS" gives
        // Pass. A text with only a PASS marker leaves lastFail at -1 and also gives Pass. The
        // markers are substrings, so "TEST_VERDICT: PASSED" counts as a pass.
        return lastFail > lastPass ? TestVerdict.Fail : TestVerdict.Pass;
    }

    /// <summary>
    /// Parse structured bug findings from the tester's response.
    /// Looks for patterns like:
    /// - **Type**: TEST_FAIL
    /// - **Location**: file:line
    /// - **Description**: what's wrong
    /// - **Severity**: CRITICAL
    /// </summary>
    internal static List<TestFinding> ParseFindings(string text)
    {
        var findings = new List<TestFinding>();
        // Lines are split on '\n' and then trimmed, which also removes the '\r' left by CRLF text.
        var lines = text.Split('\n');

        TestFinding? current = null;
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();

            // Detect start of a finding
            if (line.Contains("**Type**:", StringComparison.OrdinalIgnoreCase))
            {
                // Save previous finding if it has content
                if (current != null && current.Description is { Length: > 0 })
                    findings.Add(current);

                // A **Type** line always starts a new finding. The previous finding is kept only
                // if it has a non-empty description.
                current = new TestFinding { Type = ExtractBoldValue(line, "Type") };
                continue;
            }

            // Field lines before the first **Type** line are ignored.
            if (current == null) continue;

            // A repeated field overwrites the earlier value. A line holding several markers sets
            // only the first that matches, in the order Location, Description, Severity.
            if (line.Contains("**Location**:", StringComparison.OrdinalIgnoreCase))
            {
                current.Location = ExtractBoldValue(line, "Location");
            }
            else if (line.Contains("**Description**:", StringComparison.OrdinalIgnoreCase))
            {
                current.Description = ExtractBoldValue(line, "Description");
            }
            else if (line.Contains("**Severity**:", StringComparison.OrdinalIgnoreCase))
            {
                current.Severity = ExtractBoldValue(line, "Severity");
            }
        }

        // Don't forget the last finding
        if (current != null && current.Description is { Length: > 0 })
            findings.Add(current);

        return findings;
    }

    /// <summary>
    /// Returns the trimmed text after the first case-insensitive "**key**:", or an empty string
    /// when it is absent; "- **Severity**: CRITICAL" yields "CRITICAL".
    /// </summary>
    private static string ExtractBoldValue(string line, string key)
    {
        var prefix = $"**{key}**:";
        var idx = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        return line[(idx + prefix.Length)..].Trim();
    }

    /// <summary>
    /// Extract the per-level Summary section from the tester's markdown.
    /// The tester is instructed to begin each level with a "## Level N — Title" heading.
    /// Returns the body of the "## Level N" section (everything between this heading
    /// and the next "## " heading), trimmed, capped at 2000 chars to stay
    /// reasonable on disk and in the UI tooltip.
    /// </summary>
    internal static string? ExtractLevelSummary(string text, int level)
    {
        var heading = $"## Level {level}";
        var start = text.IndexOf(heading, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;

        // Skip past the heading line itself
        var headingEnd = text.IndexOf('\n', start);
        // A heading on the last line, with no newline after it, yields null.
        if (headingEnd < 0) return null;
        headingEnd++;

        // Find the next heading (or end of text)
        var nextHeading = text.IndexOf("\n## ", headingEnd, StringComparison.Ordinal);
        // Without a later heading the section runs to the end of the text. The search only finds
        // "## " at the start of a line.
        if (nextHeading < 0)
            nextHeading = text.Length;

        const int MaxSummaryChars = 2000;
        // Example: a heading line ending at 100 with the next heading at 5000 gives sectionEnd
        // 2100. The body is marked truncated and gets "…" appended.
        var sectionEnd = Math.Min(nextHeading, headingEnd + MaxSummaryChars);
        // Pulling the end back one char avoids cutting between a high and a low surrogate. At the
        // end of the text there is no pair to split.
        if (sectionEnd > headingEnd && sectionEnd < text.Length && char.IsHighSurrogate(text[sectionEnd - 1]))
            sectionEnd--;
        var truncated = sectionEnd < nextHeading;

        var body = text[headingEnd..sectionEnd].Trim();
        // A section that is only whitespace returns null rather than an empty summary.
        if (body.Length == 0) return null;
        if (truncated)
            body = body + "…";

        return body;
    }

    /// <summary>
    /// Generate a TestReport from the tester's response text and metadata.
    /// </summary>
    public static TestReport GenerateReport(
        string fullText,
        TestVerdict verdict,
        string phaseId,
        string phaseTitle,
        string featureId,
        string featureTitle,
        IEnumerable<string> changedFiles,
        string? commitHash,
        int totalTestRounds,
        int sessionTestRounds,
        bool usedWorktree,
        DateTime startedAt,
        string? projectDir = null)
    {
        // TestVerdict.None maps to "Inconclusive" and any undefined value to "Unknown". The
        // preview keeps 4000 chars, or 3999 when char 3999 is a high surrogate, so it never ends
        // mid-pair.
        var report = new TestReport
        {
            PhaseId = phaseId,
            PhaseTitle = phaseTitle,
            FeatureId = featureId,
            FeatureTitle = featureTitle,
            Verdict = verdict switch
            {
                TestVerdict.Pass => "Pass",
                TestVerdict.Fail => "Fail",
                TestVerdict.None => "Inconclusive",
                _ => "Unknown"
            },
            TotalTestRounds = totalTestRounds,
            SessionTestRounds = sessionTestRounds,
            ChangedFiles = changedFiles.ToList(),
            CommitHash = commitHash,
            UsedWorktree = usedWorktree,
            Findings = ParseFindings(fullText),
            Level1Summary = ExtractLevelSummary(fullText, 1),
            Level2Summary = ExtractLevelSummary(fullText, 2),
            Level3Summary = ExtractLevelSummary(fullText, 3),
            // Guard against DateTime.MinValue or other implausible start times so
            // duration arithmetic never sees year-1 timestamps.
            StartedAt = startedAt.Year < 2024 ? DateTime.UtcNow : startedAt,
            CompletedAt = DateTime.UtcNow,
            RawOutputPreview = fullText.Length > 4000
                ? fullText[..(char.IsHighSurrogate(fullText[3999]) ? 3999 : 4000)]
                : fullText
        };
        // This is computed after both timestamps are set. A start time replaced by UtcNow gives a
        // duration near zero.
        report.DurationSeconds = (report.CompletedAt - report.StartedAt).TotalSeconds;

        // Attach the IDs of bug tickets stored under .qa/bugs (BUG-*.json).
        // Only done when the caller supplied the projectDir.
        if (projectDir != null)
        {
            // Any failure while reading bug files is swallowed, leaving BugTicketIds at its
            // TestReport default.
            try
            {
                var bugsDir = Path.Combine(projectDir, TestSuiteDir, "bugs");
                if (Directory.Exists(bugsDir))
                {
                    // IDs are the file names without extension. They are sorted so the list order
                    // does not depend on directory enumeration order.
                    report.BugTicketIds = Directory.GetFiles(bugsDir, "BUG-*.json")
                        .Select(f => Path.GetFileNameWithoutExtension(f))
                        .OrderBy(id => id)
                        .ToList();
                }
            }
            catch { /* enrichment only — never throw from report generation */ }
        }

        return report;
    }

    /// <summary>
    /// Returns false and logs on any failure instead of throwing.
    /// </summary>
    public static bool SaveTestReport(string projectDir, TestReport report)
    {
        try
        {
            var dir = Path.Combine(projectDir, TestSuiteDir);
            Directory.CreateDirectory(dir);
            // Allow letters and digits (including non-ASCII), '-' and '_' so
            // Cyrillic / Chinese / accented feature IDs sanitize to useful filenames.
            var sanitized = SanitizePhaseId(report.PhaseId);
            // Phase IDs that reduce to the same sanitized string share one file, and a later save
            // replaces the earlier report.
            var path = Path.Combine(dir, $"test-report-{sanitized}.json");
            var json = JsonSerializer.Serialize(report, JsonDefaults.Options);
            // Writing to a .tmp file and moving it over the target means a reader sees either the
            // old file or the complete new one. A failed write leaves the previous report in
            // place.
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
            return true;
        }
        catch (Exception ex) { CoreDiagnostics.Log("TEST_REPORT_SAVE", ex.Message); return false; }
    }

    public static TestReport? LoadTestReport(string projectDir, string phaseId)
    {
        try
        {
            // This must use the same sanitizer as SaveTestReport, or saved reports would not be
            // found.
            var sanitized = SanitizePhaseId(phaseId);
            var path = Path.Combine(projectDir, TestSuiteDir, $"test-report-{sanitized}.json");
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            // Null covers a missing file, bad JSON and I/O errors; all but the missing file are
            // logged.
            return JsonSerializer.Deserialize<TestReport>(json, JsonDefaults.Options);
        }
        catch (Exception ex) { CoreDiagnostics.Log("TEST_REPORT_LOAD", ex.Message); return null; }
    }

    // Keeps letters and digits (including non-ASCII) plus '-' and '_'. Filesystem
    // metacharacters, path separators and control chars are removed.
    internal static string SanitizePhaseId(string phaseId)
        => new string(phaseId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

    /// <summary>
    /// Load reusable test suite config from .qa/test-suite.json.
    /// </summary>
    public static TestSuite? LoadTestSuite(string projectDir)
    {
        try
        {
            var path = Path.Combine(projectDir, TestSuiteDir, TestSuiteFile);
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<TestSuite>(json, JsonDefaults.Options);
        }
        catch (Exception ex) { CoreDiagnostics.Log("TEST_SUITE_LOAD", ex.Message); return null; }
    }

    /// <summary>
    /// Save reusable test suite config to .qa/test-suite.json.
    /// </summary>
    public static void SaveTestSuite(string projectDir, TestSuite suite)
    {
        try
        {
            var dir = Path.Combine(projectDir, TestSuiteDir);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, TestSuiteFile);
            var json = JsonSerializer.Serialize(suite, JsonDefaults.Options);
            // This uses the same temp-then-move pattern as the report. Failures are logged and not
            // reported to the caller.
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex) { CoreDiagnostics.Log("TEST_SUITE_SAVE", ex.Message); }
    }

    /// <summary>
    /// Parse a TEST_SUITE_UPDATE: block from the tester's response into a TestSuite.
    /// Returns null if no valid block found.
    /// </summary>
    internal static TestSuite? ParseTestSuiteUpdate(string text)
    {
        // The last marker is used, so a later block in the response supersedes earlier ones.
        var idx = text.LastIndexOf("TEST_SUITE_UPDATE:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        var jsonStart = text[(idx + "TEST_SUITE_UPDATE:".Length)..].TrimStart();
        // The first '{' anywhere after the marker starts the object.
        var braceStart = jsonStart.IndexOf('{');
        if (braceStart < 0) return null;

        // Find matching closing brace by tracking depth, respecting JSON strings
        var depth = 0;
        var inString = false;
        var escaped = false;
        // Braces inside JSON strings are skipped, and an escaped quote does not end a string. For
        // example, {"notes":"use {x}","port":3000} closes only at its final '}'.
        for (var i = braceStart; i < jsonStart.Length; i++)
        {
            var ch = jsonStart[i];
            if (escaped) { escaped = false; continue; }
            if (ch == '\\' && inString) { escaped = true; continue; }
            if (ch == '"') { inString = !inString; continue; }
            if (inString) continue;
            if (ch == '{') depth++;
            else if (ch == '}') { depth--; if (depth == 0) { var json = jsonStart[braceStart..(i + 1)]; try { var suite = JsonSerializer.Deserialize<TestSuite>(json, JsonDefaults.Options); if (suite != null) suite.LastUpdated = DateTime.UtcNow; return suite; } catch (JsonException jEx) { CoreDiagnostics.Log("QA_TESTER", $"ParseTestSuiteUpdate JSON error: {jEx.Message}, input: {json}"); return null; } } }
        }
        // This is reached when the braces never balance, e.g. in a cut-off response. No partial
        // suite is returned.
        return null;
    }

    /// <summary>
    /// In the $$ raw string, {{expr}} interpolates and single braces stay literal, which lets the
    /// JSON and iml-api examples appear unescaped. Commands shown here are checked by
    /// IsBashCommandDestructive exactly as the tester types them.
    /// </summary>
    internal static string BuildTesterPrompt(string context, bool isWorktree = false, TestSuite? existingSuite = null)
    {
        // Normalize temp path for shell commands — backslashes are dropped by bash
        // on Windows, causing curl/screenshot commands to write to wrong locations.
        // Trim trailing separators so ${TMPDIR}/file.png doesn't become double-slash.
        var tempDir = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
        // The temp path "C:\Temp\" becomes "C:/Temp", giving screenshot paths such as
        // "C:/Temp/qa-screenshot-desktop.png". The verdict line, TEST_SUITE_UPDATE block and bold
        // finding fields requested here are what DetectVerdict, ParseTestSuiteUpdate and
        // ParseFindings read back.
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
               - Never pass a build or publish output directory that lives inside the repository working tree (-o, --output, OutputPath, PublishDir). Output written into the tree is picked up by the next build and copied into itself, producing unbounded directory recursion. Use the default bin/Debug or bin/Release layout, or an absolute path under the system temp directory.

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
            {{(isWorktree
                ? """
                **You are running in an ISOLATED git worktree** — a temporary disposable copy of the project.
                Your working directory is NOT the main project. Any files you create or modify here will be
                discarded after testing. This means:
                - You cannot break the developer's working copy
                - `git status` will show a detached HEAD — this is expected
                - For Level 2 visual testing, **you MUST use a non-default port** to avoid conflicts with any
                  dev server running in the main project. Use environment variables or CLI flags to override:
                  `PORT=3001 npm run dev`, `npx vite --port 3001`, `dotnet run --urls http://localhost:3001`
                  Pick a port in the 3100-3199 range to minimize collision risk.
                """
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
            {{(existingSuite != null
                ? $"""

            ### Previously discovered test suite (reuse and update as needed):
            - Project type: {existingSuite.ProjectType ?? "unknown"}
            - Build command: {existingSuite.BuildCommand ?? "not set"}
            - Test command: {existingSuite.TestCommand ?? "not set"}
            - Dev server command: {existingSuite.DevServerCommand ?? "not set"}
            - Dev server port: {existingSuite.DevServerPort?.ToString() ?? "not set"}
            - Key URLs: {(existingSuite.KeyUrls.Count > 0 ? string.Join(", ", existingSuite.KeyUrls) : "none")}
            - Viewports: {(existingSuite.Viewports.Count > 0 ? string.Join(", ", existingSuite.Viewports) : "1920x1080, 375x812")}
            - Notes: {existingSuite.Notes ?? "none"}
            """
                : "")}}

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
    /// Build context for the tester from the developer's recent work.
    /// Includes changed files, the task description, and the dev's recent messages.
    /// </summary>
    public static string BuildTestContext(
        IEnumerable<string> changedFiles,
        IEnumerable<(string Role, string Text)> recentMessages,
        string? gitDiff)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## Task Description");
        // Include first user message as task description
        var firstMessage = recentMessages.FirstOrDefault(m => m.Role == "user");
        // With no user message, FirstOrDefault returns a default tuple whose Role and Text are
        // both null, so no description line is written.
        if (firstMessage.Role != null || firstMessage.Text != null)
            sb.AppendLine(firstMessage.Text);
        sb.AppendLine();
        sb.AppendLine("## Conversation Context (last messages)");
        // Only the last 8 messages are included, each cut to 2000 chars. recentMessages is
        // enumerated twice, so it has to yield the same sequence both times.
        foreach (var (role, text) in recentMessages.TakeLast(8).ToList())
        {
            // Truncate very long messages
            sb.AppendLine($"**{role}**: {(text.Length > 2000 ? text[..2000] + "... (truncated)" : text)}");
            sb.AppendLine();
        }

        // changedFiles is also enumerated more than once; the section is omitted when it is empty.
        if (changedFiles.Any())
        {
            sb.AppendLine("## Changed Files");
            foreach (var f in changedFiles)
                sb.AppendLine($"- {f}");
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(gitDiff))
        {
            sb.AppendLine("## Git Diff");
            // Truncate large diffs
            if (gitDiff.Length > 50_000)
            {
                // Example: a 120000-char diff keeps its first 50000 chars followed by "...
                // (truncated, 120000 chars total)".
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
