/*
 * The factory creates one ProductionLoginProcess per login. Each wraps a
 * System.Diagnostics.Process for the resolved CLI, with all three streams redirected and BROWSER
 * pointed at the stub. Output lines and the exit are re-raised as events that the manager
 * subscribes to before calling StartAsync. Kill, WaitForDrainAsync and Dispose do nothing harmful
 * on an instance whose process never started.
 */
using System.Diagnostics;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

public sealed class ProductionLoginProcessFactory : ILoginProcessFactory
{
    public ILoginProcess Create(string browserStubPath) => new ProductionLoginProcess(browserStubPath);
}

public sealed class ProductionLoginProcess : ILoginProcess, IDisposable
{
    private readonly string _browserStubPath;
    private Process? _process;
    private int _disposed;
    public event Action<string>? StdoutLine;
    public event Action<string>? StderrLine;
    public event Action? Exited;

    public ProductionLoginProcess(string browserStubPath)
    {
        _browserStubPath = browserStubPath;
    }

    /// <summary>
    /// Before a process starts, HasExited is true and ExitCode is -1.
    /// </summary>
    public bool HasExited => _process?.HasExited ?? true;

    public int ExitCode => _process?.ExitCode ?? -1;

    public async Task StartAsync(CancellationToken ct)
    {
        // The fresh verification result is used first, with VerifiedPath as the fallback when it
        // returns null.
        var cliPath = await CliExecutableResolver.VerifyAsync(cancellationToken: ct).ConfigureAwait(false)
            ?? CliExecutableResolver.VerifiedPath;
        if (string.IsNullOrEmpty(cliPath))
            throw new InvalidOperationException("claude CLI could not be found or verified; cannot start login");

        var startInfo = new ProcessStartInfo
        {
            FileName = cliPath,
            Arguments = NodeLoginManager.LoginArgs,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Programs that honor the BROWSER variable launch the stub instead of a browser.
        startInfo.EnvironmentVariables["BROWSER"] = _browserStubPath;

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of the stream and is not forwarded.
            if (e.Data is not null)
                StdoutLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
                StderrLine?.Invoke(e.Data);
        };
        // Exited fires only because EnableRaisingEvents is set above.
        process.Exited += (_, _) => Exited?.Invoke();

        if (!process.Start())
            throw new InvalidOperationException("failed to start claude login process");

        // _process is set only after a successful Start. The asynchronous readers must begin after
        // Start.
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public async Task WriteStdinLineAsync(string line)
    {
        var proc = _process ?? throw new InvalidOperationException("login process has not been started");
        await proc.StandardInput.WriteLineAsync(line).ConfigureAwait(false);
        await proc.StandardInput.FlushAsync().ConfigureAwait(false);
        try
        {
            // Closing stdin signals end of input; a failure here is ignored because the line is
            // already flushed.
            proc.StandardInput.Close();
        }
        catch
        {
        }
    }

    public void Kill()
    {
        var proc = _process;
        if (proc is null)
            return;
        try
        {
            if (!proc.HasExited)
            {
                // Kills the whole process tree, then waits up to 3 seconds for it to end.
                proc.Kill(entireProcessTree: true);
                try { proc.WaitForExit(3000); } catch { }
            }
        }
        catch
        {
        }
    }

    // Wait for the async stdout/stderr drain (not just the process exit, which
    // the manager already awaited) so the captured output is complete before
    // it is read.
    public Task WaitForDrainAsync() => Task.Run(() =>
    {
        // With asynchronous reading, the parameterless WaitForExit also waits until redirected
        // output reaches end of stream.
        try { _process?.WaitForExit(); } catch { }
    });

    public void Dispose()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Kill();
        try
        {
            _process?.Dispose();
        }
        catch
        {
        }
    }
}
