using System.Diagnostics;

namespace QuaraLia.Core.Services;

public sealed class RegExeRegistryHost : IRegistryHost
{
    // Fixed path for the same reason as GitExecutor: under PATH lookup $env:Path
    // governs both resolving and the child's environment, so a foreign directory
    // sorted first can substitute the executable outright.
    private static readonly string RegExePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe");

    // A native hang cannot be cancelled — the timeout bounds the blocked API call.
    private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(15);

    // Sub-budget for draining pipes after a forced kill: the process is gone, so
    // only residual buffered output remains, but even a normal exit can hold the
    // pipes across a descendant until this runs out.
    private static readonly TimeSpan MinDrainTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// /ve targets the key's unnamed default value, /t REG_SZ makes it a string, and /f overwrites
    /// without prompting. A non-zero exit throws with reg.exe's output.
    /// </summary>
    public void SetDefaultValue(string keyPath, string value)
    {
        var (exitCode, output) = Run(["add", keyPath, "/ve", "/t", "REG_SZ", "/d", value, "/f"]);
        if (exitCode != 0)
            throw new InvalidOperationException($"reg add failed (exit {exitCode}): {output}");
    }

    /// <summary>
    /// Every failure becomes null: non-zero exit, timeout or launch error. Callers therefore cannot
    /// tell a missing value from a failed query.
    /// </summary>
    public string? ReadDefaultValue(string keyPath)
    {
        try
        {
            var (exitCode, output) = Run(["query", keyPath, "/ve"]);
            if (exitCode != 0) return null;

            // The value sits after the type token.
            foreach (var line in output.Split('\n'))
            {
                // Returns the trimmed text after the first "REG_SZ" found on any line. A line "
                // (Default)    REG_SZ    C:\a\b.json" yields "C:\a\b.json".
                var i = line.IndexOf("REG_SZ", StringComparison.Ordinal);
                if (i >= 0) return line[(i + "REG_SZ".Length)..].Trim();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static (int ExitCode, string Output) Run(string[] args)
    {
        var psi = new ProcessStartInfo(RegExePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true
        };
        // ArgumentList passes each argument separately, so values containing spaces need no manual
        // quoting.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("Process.Start returned null for reg.exe");
        // Drained on background tasks because reg.exe blocks writing to a full
        // pipe if its output is never read.
        var stdOut = DrainAsync(process.StandardOutput);
        var stdErr = DrainAsync(process.StandardError);
        var sw = Stopwatch.StartNew();
        if (!process.WaitForExit(OpTimeout))
        {
            // Kill(true) ends the whole process tree. A failed kill is ignored because the timeout
            // is thrown regardless.
            try { process.Kill(true); } catch { }
            Task.WaitAll([stdOut, stdErr], MinDrainTimeout); // bounded — never hang to recover
            throw new TimeoutException("reg.exe timed out");
        }
        // Drain with a sub-budget that shrinks in step with the wait, so the
        // worst case stays ~OpTimeout overall instead of 2×OpTimeout.
        var drainBudget = OpTimeout - sw.Elapsed;
        // If the wait took 14 s, the remaining 1 s is raised to 2 s. If it took 3 s, the budget is
        // 12 s.
        if (drainBudget < MinDrainTimeout) drainBudget = MinDrainTimeout;
        if (!Task.WaitAll([stdOut, stdErr], drainBudget))
            return (process.ExitCode, "(reg.exe output unavailable: pipes not drained in time)");
        // stdout comes first, then stderr, joined without a separator.
        return (process.ExitCode, (stdOut.Result + stdErr.Result).Trim());
    }

    // Only the failure is swallowed (nothing observes a task that throws);
    // WaitAll's bool result says whether the drain completed in budget.
    private static Task<string> DrainAsync(StreamReader reader) =>
        Task.Factory.StartNew(() =>
        {
            try { return reader.ReadToEnd(); }
            catch { return string.Empty; }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
