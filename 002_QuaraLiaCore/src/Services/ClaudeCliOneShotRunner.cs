using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Core.Services;

/// <summary>
/// Runs one-shot Claude CLI invocations (output-format text/json, no streaming): spawn with
/// resolved executable + wrapper prefix, feed the prompt over stdin, enforce a hard process
/// timeout (kill the process tree on expiry), return stdout.
/// </summary>
internal static class ClaudeCliOneShotRunner
{
    /// <summary>
    /// Two argv elements: the flag and an empty value, which ArgumentList passes on as its own
    /// argument.
    /// </summary>
    internal static readonly string[] NoToolsArgs = new[] { "--tools", "" };

    /// <summary>
    /// CLI-fragment form of <see cref="NoToolsArgs"/> for places that build a raw quoted
    /// command string.
    /// </summary>
    internal const string NoToolsCliFragment = " --tools \"\"";

    /// <summary>
    /// '--max-turns' value applied whenever no tools are granted.
    /// </summary>
    internal const string ToolFreeMaxTurns = "3";

    /// <summary>
    /// How long the streams may keep draining after our deadline fires before we walk away —
    /// a grandchild process can hold the stdout pipe open indefinitely.
    /// </summary>
    private const int DrainGraceSeconds = 10;

    /// <summary>
    /// Runs the Claude CLI with the given executable, arguments, and stdin input.
    /// Prompts are written to stdin (never argv, avoiding command-line length limits).
    /// Output is collected from stdout and stderr.
    /// Returns stdout on success (exit code 0).
    /// Throws <see cref="ClaudeCliTimeoutException"/> when <paramref name="timeoutSeconds"/>
    /// elapses; the CLI process tree is killed.
    /// </summary>
    internal static async Task<string> RunAsync(
        string exePath,
        IEnumerable<string> args,
        string stdinInput,
        string workingDir,
        int timeoutSeconds,
        string stage,
        CancellationToken ct)
    {
        // Our single deadline: the parent token links to the caller's, so an external cancel
        // keeps meaning "user asked to stop" (OperationCanceledException, not a timeout) while
        // our own deadline kills the process tree and surfaces as ClaudeCliTimeoutException.
        using var deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A zero timeout fires the deadline at once, and the kill callback below then tears the
        // process down immediately.
        deadlineCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        var deadline = deadlineCts.Token;
        // Absolute ceiling on waiting, independent of the caller's token. For example, a 120 s
        // timeout means we stop waiting on pipes at 130 s.
        using var teardownCts = new CancellationTokenSource(
            TimeSpan.FromSeconds(timeoutSeconds + DrainGraceSeconds));

        // A caller cancel also pulls the teardown ceiling in to the grace period from now. The
        // callback can race disposal of teardownCts at method exit.
        using var callerReg = ct.Register(() =>
        {
            try { teardownCts.CancelAfter(TimeSpan.FromSeconds(DrainGraceSeconds)); }
            catch (ObjectDisposedException) { }
        });

        // Resolve the launch target, then append the caller's args.
        var (fileName, launchArgs) = await Task.Run(() => Resolve(exePath, stage), ct)
            .ConfigureAwait(false);
        // Resolve's prefix (the script path for a shim) must stay ahead of the caller's args.
        launchArgs.AddRange(args);

        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDir
        };
        // ArgumentList quotes each element itself, so args need no manual escaping.
        foreach (var arg in launchArgs)
            psi.ArgumentList.Add(arg);

        // A cancel that arrived while resolving stops us before anything is spawned.
        ct.ThrowIfCancellationRequested();

        Process process;
        try
        {
            var started = Process.Start(psi);
            if (started == null)
            {
                throw new InvalidOperationException(
                    $"Failed to start Claude CLI at '{fileName}'. Make sure Claude CLI is installed and accessible.");
            }
            process = started;
        }
        catch (Win32Exception win32)
        {
            throw new InvalidOperationException(
                $"Failed to start Claude CLI at '{fileName}'. " +
                $"Make sure Claude CLI is installed and accessible. ({win32.Message})", win32);
        }

        Task<string>? outputTask = null;
        Task<string>? errorTask = null;

        try
        {
            // The deadline is linked to the caller's token, so either one kills the tree. Killing
            // it closes the pipes, which lets the reads below finish.
            using var killReg = deadline.Register(() =>
            {
                try
                {
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // best-effort teardown; the kill may race a normal exit
                }
            });

            // Both reads start before stdin is written. Otherwise a CLI that fills its stdout or
            // stderr pipe while the prompt is still being written would deadlock against us.
            outputTask = process.StandardOutput.ReadToEndAsync(deadline);
            errorTask = process.StandardError.ReadToEndAsync(deadline);

            // Feed the prompt, then close stdin so the CLI sees EOF. Skipped when there is no input.
            Task? writeTask = null;
            var abandoned = false;
            try
            {
                if (!string.IsNullOrEmpty(stdinInput))
                {
                    writeTask = process.StandardInput.WriteAsync(stdinInput.AsMemory(), deadline);
                    // The write itself honours the deadline. The teardown token bounds how long we
                    // wait if the write is still stuck after the kill.
                    await writeTask.WaitAsync(teardownCts.Token).ConfigureAwait(false);
                }
            }
            catch (IOException)
            {
                // The process may have exited early or was killed on the deadline — the deadline
                // check below classifies that; a non-deadline failure still surfaces through exit code.
            }
            catch (OperationCanceledException) when (teardownCts.IsCancellationRequested)
            {
                // Stdin is left open when abandoned, since closing a pipe that is stuck mid-write
                // could block again.
                abandoned = true;
                throw TimeoutFailure();
            }
            finally
            {
                if (abandoned)
                {
                    // Observes the abandoned write's fault so it does not surface as an unobserved
                    // task exception.
                    writeTask?.ContinueWith(static t => t.Exception,
                        TaskScheduler.Default); // observed: the process tree is dying onto this pipe
                }
                else
                {
                    // Closing stdin gives the CLI its EOF. It throws IOException if the process is
                    // already gone.
                    try { process.StandardInput.Close(); } catch (IOException) { }
                }
            }

            try
            {
                // Bounded by teardown, because a grandchild holding stdout open would keep
                // ReadToEndAsync pending after the kill.
                await Task.WhenAll(outputTask, errorTask).WaitAsync(teardownCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (teardownCts.IsCancellationRequested)
            {
                throw TimeoutFailure(); // a wedged pipe — stop waiting for it
            }

            // Our deadline (not the caller) fired: killed a live process, or it had since
            // exited — under load the kill fires late and the CLI finishes first. Either way
            // it is a timeout (retryable) — only a clean exit keeps its own result.
            if (ClaudeCliErrors.IsOurDeadline(ct, deadline))
            {
                // Exit code 0 means the CLI finished before the kill took effect, so its output is
                // kept.
                if (process.HasExited && process.ExitCode == 0)
                    return outputTask.Result;
                throw TimeoutFailure();
            }

            // Uses the linked token, so a caller cancel here surfaces as
            // OperationCanceledException.
            await process.WaitForExitAsync(deadline).ConfigureAwait(false);

            var output = outputTask.Result;
            var error = errorTask.Result;

            if (process.ExitCode != 0)
            {
                throw new ClaudeCliExitException(process.ExitCode, error, output);
            }

            return output;
        }
        catch (Exception ex) when (ex is not ClaudeCliTimeoutException && ClaudeCliErrors.IsOurDeadline(ct, deadline))
        {
            // A non-timeout failure that raced with our own deadline is still a timeout.
            throw TimeoutFailure(ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ct.IsCancellationRequested)
        {
            // Any other failure during a caller cancel is reported as the caller's cancellation,
            // keeping the original as the inner exception.
            throw new OperationCanceledException("Claude CLI run cancelled by the caller.", ex, ct);
        }
        finally
        {
            try
            {
                // Runs on every exit path, including errors and caller cancel, so no CLI process
                // outlives this call.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch
            {
                // best-effort: the kill may race a normal exit
            }
            foreach (var t in new[] { outputTask, errorTask })
            {
                // The reads may still be pending or faulted. Observing them avoids unobserved task
                // exceptions after the process is disposed.
                t?.ContinueWith(static task => task.Exception, TaskScheduler.Default);
            }
            process.Dispose();
        }

        ClaudeCliTimeoutException TimeoutFailure(Exception? underlying = null)
        {
            CoreDiagnostics.Log("CLAUDE_ONESHOT",
                $"Timeout after {timeoutSeconds}s in '{workingDir}' ({stage}, stdin {stdinInput?.Length ?? 0} chars) — CLI process killed.{(underlying is null ? "" : $" " + $"Underlying: {underlying}")}");
            return new ClaudeCliTimeoutException(timeoutSeconds, stage);
        }
    }

    /// <summary>
    /// Resolves the Claude CLI executable to a launchable target + argv prefix. A native binary
    /// launches as-is; a resolved cmd.exe shim is hardened to the node entry point the shim wraps
    /// (see <see cref="CliCmdShim"/>) — that fallback passes user data through cmd.exe.
    /// </summary>
    internal static (string FileName, List<string> LaunchArgs) Resolve(string exePath, string stage)
    {
        var resolved = CliExecutableResolver.ResolveForLaunch(exePath);
        if (CliCmdShim.IsCmdShim(resolved))
        {
            var entry = CliCmdShim.TryResolveNodeEntry(resolved);
            if (entry is null)
            {
                CoreDiagnostics.Log("CLAUDE_ONESHOT",
                    $"Refusing to launch shim '{resolved}' ({stage}): no node.exe + script entry point could be " +
                    $"resolved from it, and cmd.exe is not a safe fallback for argv carrying repo content.");
                throw new ClaudeCliShimRefusedException(
                    $"Refusing to launch the Claude CLI shim at '{resolved}': its Node entry point could " +
                    $"not be resolved (Node.js may not be installed), and routing file contents through " +
                    $"cmd.exe is unsafe. Install Node.js, or install the native Claude CLI (claude.exe) " +
                    $"and point QuaraLia's CLI path at it.");
            }
            // Node becomes the executable and the script becomes the first argument, ahead of the
            // caller's args.
            return (entry.Value.node, new List<string> { entry.Value.script });
        }
        // A native binary needs no prefix.
        return (resolved, new List<string>());
    }
}
