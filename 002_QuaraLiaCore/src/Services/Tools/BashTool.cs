using System.Diagnostics;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// Bash: executes a shell command via <c>bash -c &lt;command&gt;</c> in a subprocess. On Windows we resolve
/// Git for Windows' bash from its usual install paths; on macOS / Linux we probe the usual bash
/// locations; either way we fall back to a <c>bash</c> found on PATH.
///
/// Subprocess lifetime: the subprocess is wrapped in a cancellation token so stopping the agent kills
/// the bash when the orchestrator-level CancellationToken fires.
/// </summary>
public sealed class BashTool : ITool
{
    public string Name => "Bash";
    public string Description =>
        "Executes a shell command in a bash subprocess (Git for Windows on Windows, system bash elsewhere). " +
        "Use for build/test/git commands and ad-hoc scripts. Defaults to the current project directory. " +
        "Commands run synchronously with a configurable timeout; combined stdout+stderr is returned. " +
        "Prefer dedicated tools (Read/Write/Edit/Glob/Grep) over bash equivalents for file operations.";
    public string ParametersSchemaJson => """
    {
      "type": "object",
      "properties": {
        "command":     { "type": "string", "description": "Shell command to execute (passed to bash -c)." },
        "description": { "type": "string", "description": "One-line explanation of what the command does — shown to the user." },
        "timeout_ms":  { "type": "integer", "minimum": 1000, "maximum": 600000, "description": "Timeout in milliseconds. Defaults to 120000 (2 minutes)." },
        "working_dir": { "type": "string", "description": "Optional override for the working directory. Defaults to the session project directory." }
      },
      "required": ["command"]
    }
    """;

    public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "command", out var command) || string.IsNullOrWhiteSpace(command))
        {
            return ToolExecutionResult.Error("Missing required parameter 'command'.");
        }

        // A missing or non-positive timeout_ms falls back to 120000 ms. Larger values are clamped,
        // so 900000 becomes 600000. Small positive values such as 1 are passed through unchanged.
        var timeout = ToolPaths.TryGetInt(args, "timeout_ms", out var raw) && raw > 0
            ? Math.Min(raw, 600_000)
            : 120_000;

        // working_dir is optional, so the return value is ignored. When it is absent, requestedDir
        // stays empty and the project directory is used.
        ToolPaths.TryGetString(args, "working_dir", out var requestedDir);

        string workingDir;
        if (string.IsNullOrWhiteSpace(requestedDir))
        {
            workingDir = ctx.WorkingDirectory;
        }
        else
        {
            // A requested directory must pass the same path guard as the file tools. A rejection
            // is returned to the caller as-is.
            var guard = ToolPaths.GuardPath(requestedDir, ctx, out var resolved);
            if (guard is not null) return guard;
            workingDir = resolved;
        }

        // This is checked up front so a bad directory yields a clear message instead of a
        // Process.Start exception.
        if (!Directory.Exists(workingDir))
        {
            return ToolExecutionResult.Error("working_dir does not exist: " + workingDir);
        }

        var bashExe = ResolveBashExe();
        var psi = new ProcessStartInfo
        {
            FileName = bashExe,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
            WorkingDirectory = workingDir,
        };
        // ArgumentList hands the whole command to bash as a single argument, so no quoting or
        // escaping is applied to it.
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(command);

        // Turn off git-bash's MSYS path conversion so path-like arguments reach the commands unchanged.
        psi.Environment["MSYS_NO_PATHCONV"] = "1";

        try
        {
            using var process = Process.Start(psi);
            if (process is null)
            {
                return ToolExecutionResult.Error("Failed to start bash at " + bashExe + ".");
            }

            // Tie the agent's cancellation token to process teardown AND wall-clock timeout, so a hung
            // build/test can't park a worker forever.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on either agent cancellation or the wall-clock timeout. Both
            // cases land in the same catch below.
            timeoutCts.CancelAfter(timeout);

            // Both pipes are read at the same time. Draining one to the end first can stall when
            // the child blocks writing to the other, full pipe.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);

            bool timedOut = false;
            try
            {
                await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(timeoutCts.Token);
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only a cancellation not caused by the agent counts as a timeout. An agent stop
                // kills the process but falls through to the exit-code path.
                timedOut = !ct.IsCancellationRequested;
                try { process.Kill(entireProcessTree: true); }
                catch { /* already exited / can't kill */ }
                // After the kill, the readers get up to two seconds to return partial output. Any
                // failure there is ignored.
                try { await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(TimeSpan.FromSeconds(2)); }
                catch { }
            }

            var stdout = "";
            var stderr = "";
            // A reader that was cancelled, faulted or is still pending leaves its text empty
            // rather than failing the call.
            try { stdout = await stdoutTask.WaitAsync(TimeSpan.FromMilliseconds(50)); } catch { /* reader faulted */ }
            try { stderr = await stderrTask.WaitAsync(TimeSpan.FromMilliseconds(50)); } catch { }

            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(stdout)) sb.AppendLine(stdout.TrimEnd());
            if (!string.IsNullOrEmpty(stderr))
            {
                // The separator is written only when stdout produced text, so stderr-only output
                // appears without a header.
                if (sb.Length > 0) sb.AppendLine("— stderr —");
                sb.AppendLine(stderr.TrimEnd());
            }

            if (timedOut)
            {
                sb.AppendLine($"(timed out after {timeout}ms — process killed)");
                return ToolExecutionResult.Error(sb.ToString());
            }

            // If the process never exited, for example after an agent stop, -1 is reported, which
            // makes the result an error.
            var exit = process.HasExited ? process.ExitCode : -1;
            sb.Append($"(exit code: {exit})");

            // Any non-zero exit is returned as an error, still carrying the full output.
            return exit == 0
                ? ToolExecutionResult.Ok(sb.ToString())
                : ToolExecutionResult.Error(sb.ToString());
        }
        catch (Exception ex)
        {
            return ToolExecutionResult.Error("Bash execution failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// This cache is process-wide and shared by every BashTool instance. Concurrent first calls may
    /// each probe, but they store the same result.
    /// </summary>
    private static string? _resolvedBashExe;

    /// <summary>
    /// Finds bash from well-known install paths or falls back to a PATH search.
    /// Cached per-process — Git install won't change underneath a running app.
    /// </summary>
    private static string ResolveBashExe()
    {
        if (_resolvedBashExe is not null) return _resolvedBashExe;

        // Common install paths, most common first.
        string[] candidates;
        // Fixed install locations are tried before PATH, so they win even when PATH lists another
        // bash earlier.
        if (OperatingSystem.IsWindows())
        {
            candidates = new[]
            {
                @"C:\Program Files\Git\bin\bash.exe",
                @"C:\Program Files (x86)\Git\bin\bash.exe",
                @"C:\Program Files\Git\usr\bin\bash.exe",
                Path.Combine(AppPaths.LocalProgramsRoot, "Programs", "Git", "bin", "bash.exe"),
            };
        }
        else if (OperatingSystem.IsMacOS())
        {
            candidates = new[]
            {
                "/opt/homebrew/bin/bash",
                "/usr/local/bin/bash",
                "/bin/bash",
            };
        }
        else
        {
            candidates = new[]
            {
                "/bin/bash",
                "/usr/bin/bash",
                "/usr/local/bin/bash",
            };
        }

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                _resolvedBashExe = candidate;
                return _resolvedBashExe;
            }
        }

        // This runs only when no well-known location exists. Its result is cached like the others.
        var fromPath = FindBashOnPath();
        if (fromPath is not null)
        {
            _resolvedBashExe = fromPath;
            return _resolvedBashExe;
        }

        // Last-resort default — if Process.Start can't run it, the failure is reported to the caller.
        _resolvedBashExe = "bash";
        return _resolvedBashExe;
    }

    /// <summary>Scans PATH for a runnable bash. Skips empty/whitespace and non-rooted entries.</summary>
    private static string? FindBashOnPath()
    {
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathEnv)) return null;

        var exeName = OperatingSystem.IsWindows() ? "bash.exe" : "bash";
        // Entries are trimmed and empty ones dropped, so a trailing separator or padded entry
        // never becomes a candidate.
        var parts = pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var dir in parts)
        {
            // Reject anything that isn't a rooted path; a relative PATH entry would resolve against
            // the current directory.
            if (!Path.IsPathRooted(dir)) continue;
            try
            {
                var candidate = Path.Combine(dir, exeName);
                // A rooted path can still be drive- or directory-relative on Windows, such as
                // "\bin" or "C:bin". This rejects those forms.
                if (!Path.IsPathFullyQualified(candidate)) continue;
                // GetFullPath normalises segments like "..", so the cached path is absolute.
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch { /* malformed PATH entry */ }
        }

        return null;
    }
}
