using System.Diagnostics;

namespace QuaraLia.Core.Services;

/// <summary>
/// Production launcher: spawns a detached shell that runs the installer and
/// returns immediately, so the app can quit and let the installer replace it.
/// </summary>
/// <remarks>
/// Stdout/stderr are appended to <c>~/Library/Logs/QuaraLia/install.log</c>
/// rather than discarded.
/// </remarks>
public sealed class ProcessInstallerLauncher : IInstallerLauncher
{
    private const string LogSubdir = "Library/Logs/QuaraLia";
    private const string LogFileName = "install.log";

    public void Launch()
    {
        // Create the log directory first, because the shell's >> redirect fails when the folder is
        // missing.
        var dir = Path.GetDirectoryName(LogPath());
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Do not wait for exit -- the shell outlives us and runs the installer after the app has quit.
        using (Process.Start(BuildStartInfo()))
        {
        }
    }

    /// <summary>
    /// Builds the detached shell command that downloads and runs the install script,
    /// appending its output to <c>~/Library/Logs/QuaraLia/install.log</c>.
    /// </summary>
    internal static ProcessStartInfo BuildStartInfo()
    {
        const string src = "https://downloads.example/admin/quaralia/macos/install.sh";
        var logFile = LogPath();
        // nohup and the trailing & detach the pipeline so it survives app exit, and stdin comes
        // from /dev/null.
        var line = $"nohup /bin/sh -c 'curl -fsSL \"{src}\" | /bin/sh' >> {ShellQuote(logFile)} 2>&1 < /dev/null &";

        return new ProcessStartInfo
        {
            FileName = "/bin/sh",
            UseShellExecute = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            ArgumentList = { "-c", line },
            WorkingDirectory = ClaudeCliInstallSupport.NeutralWorkingDirectory ?? "",
        };
    }

    /// <summary>
    /// Single-quotes the path, and each embedded ' becomes '\'' so a home folder containing quotes
    /// stays one shell word.
    /// </summary>
    private static string ShellQuote(string value)
        => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    private static string LogPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            LogSubdir,
            LogFileName);
}
