using System.Diagnostics;
using System.Text;

namespace QuaraLia.Services.Executor;

/// <summary>
/// Runs a resolved abstract-tool command (no shell) in the project folder, with a time limit,
/// and returns its exit code and combined output (cut to <see cref="MaxOutputChars"/>).
/// </summary>
public class AbstractToolProcessRunner
{
    public const int MaxOutputChars = 100_000;

    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(10);

    public virtual async Task<(int ExitCode, string Output, bool TimedOut)> RunAsync(
        string fileName, IReadOnlyList<string> arguments, string workingDirectory, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var arg in arguments) psi.ArgumentList.Add(arg);

        var output = new StringBuilder();
        void Append(string? line)
        {
            if (line == null) return;
            lock (output)
            {
                if (output.Length < MaxOutputChars) output.AppendLine(line);
            }
        }

        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return (-1, $"Cannot start {fileName}: {ex.Message}", false);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        bool timedOut = false;
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            timedOut = !ct.IsCancellationRequested;
            try { process.Kill(entireProcessTree: true); } catch { }
            if (!timedOut) throw;
        }

        string text;
        lock (output) text = output.ToString();
        if (text.Length >= MaxOutputChars) text += "\n... (output truncated)";
        return (timedOut ? -1 : process.ExitCode, text, timedOut);
    }
}
