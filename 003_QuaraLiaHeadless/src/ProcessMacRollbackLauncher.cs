using System;
using System.Diagnostics;
using System.IO;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// The production <see cref="IMacRollbackLauncher"/>: fires the staged `.rollback` build back up via
/// <c>install-daemon.sh</c> with <c>QUARALIA_ROLLBACK_ONLY=1</c>. The script runs detached
/// (nohup via <c>/bin/sh</c>, stdio detached, CWD reset to a neutral directory so the child holds no
/// handle on the bundle it is about to replace).
/// </summary>
internal sealed class ProcessMacRollbackLauncher : IMacRollbackLauncher
{
    /// <summary>
    /// Trace file the detached <c>install-daemon.sh</c> child appends its output to. Lives under the
    /// user's profile, NOT inside the bundle (which the script itself wipes / replaces mid-run).
    /// </summary>
    private const string LogSubdir = "Library/Logs/QuaraLia";
    private const string LogFileName = "rollback.log";

    public void LaunchRollback(string binDir, string rollbackDir)
    {
        var script = Path.Combine(binDir, "install-daemon.sh");
        // The check runs before any spawn, so a missing script reaches the caller as an exception
        // instead of only as a line in the detached log.
        if (!File.Exists(script)) throw new FileNotFoundException($"cannot roll back: '{script}' does not exist, so there is nothing to run in --rollback-only mode", script);

        var logPath = LogPath();
        var logDir = Path.GetDirectoryName(logPath);
        // The shell's >> redirection cannot create a missing directory, so the log folder has to
        // exist before the child starts.
        if (!string.IsNullOrEmpty(logDir)) Directory.CreateDirectory(logDir);

        var startInfo = BuildStartInfo(binDir, rollbackDir);
        // The handle belongs to /bin/sh, which returns as soon as it has backgrounded the script;
        // disposing it does not stop the child.
        using var _ = Process.Start(startInfo);
    }

    /// <summary>
    /// Builds the detached <c>install-daemon.sh</c> launch. The rollback-only env vars
    /// (<c>QUARALIA_ROLLBACK_ONLY=1</c> + <c>QUARALIA_ROLLBACK_DIR</c>) are set on the child's environment.
    /// </summary>
    internal static ProcessStartInfo BuildStartInfo(string binDir, string rollbackDir)
    {
        var script = Path.Combine(binDir, "install-daemon.sh");
        var logPath = LogPath();
        // nohup plus the trailing & let the script outlive this daemon; stdin comes from /dev/null
        // and all output is appended to the log.
        var command = $"nohup bash {ShellQuote(script)} >> {ShellQuote(logPath)} 2>&1 < /dev/null &";
        return new ProcessStartInfo
        {
            FileName = "/bin/sh",
            UseShellExecute = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            ArgumentList = { "-c", command },
            WorkingDirectory = ClaudeCliInstallSupport.NeutralWorkingDirectory ?? "",
            Environment =
            {
                ["QUARALIA_ROLLBACK_ONLY"] = "1",
                ["QUARALIA_ROLLBACK_DIR"] = rollbackDir,
            },
        };
    }

    /// <summary>
    /// Single-quote escaping for sh: it's becomes 'it'\''s'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    private static string LogPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), LogSubdir, LogFileName);
}
