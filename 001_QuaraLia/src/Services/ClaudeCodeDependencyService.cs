using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace QuaraLia.Services;

/// <summary>
/// Finds, installs and checks the programs the desktop needs: Git, the Claude Code CLI and the
/// GitHub CLI, and whether the CLI is signed in to an Anthropic account.
/// </summary>
public class ClaudeCodeDependencyService
{
    private static string UserHome => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static string ClaudeConfigDir => Path.Combine(UserHome, ".claude");

    /// <summary>Whether the Claude Code CLI is installed, and where.</summary>
    public DependencyStatus GetStatus()
    {
        var exe = FindOnPath(OperatingSystem.IsWindows() ? "claude.exe" : "claude")
                  ?? FindOnPath("claude.cmd")
                  ?? ExistingFile(Path.Combine(UserHome, ".local", "bin", OperatingSystem.IsWindows() ? "claude.exe" : "claude"));
        return new DependencyStatus(exe != null, exe ?? "");
    }

    public Task<bool> IsGitInstalledAsync()
        => Task.Run(() => FindOnPath(OperatingSystem.IsWindows() ? "git.exe" : "git") != null);

    /// <summary>Signed in: the CLI's OAuth credentials are on disk, or an API key is set.</summary>
    public bool IsAuthenticated()
        => File.Exists(Path.Combine(ClaudeConfigDir, ".credentials.json"))
           || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));

    /// <summary>Makes sure the CLI's configuration folder exists.</summary>
    public static void EnsureDefaultConfig()
    {
        try { Directory.CreateDirectory(ClaudeConfigDir); }
        catch (Exception ex) { DiagnosticLogger.Log("DEPENDENCY", $"Cannot create {ClaudeConfigDir}: {ex.Message}"); }
    }

    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Starts this program again with administrator rights; true when it started.</summary>
    public static bool RequestElevation()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("DEPENDENCY", $"Elevation refused or failed: {ex.Message}");
            return false;
        }
    }

    public Task<bool> InstallGitAsync(Action<string> report)
        => RunInstallerAsync("winget", "install --id Git.Git -e --silent --accept-package-agreements --accept-source-agreements", report);

    /// <summary>Installs the Claude Code CLI with Anthropic's install script.</summary>
    public async Task<bool> InstallAsync(Action<string> report)
    {
        bool ok = OperatingSystem.IsWindows()
            ? await RunInstallerAsync("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"irm https://claude.ai/install.ps1 | iex\"", report)
            : await RunInstallerAsync("bash", "-c \"curl -fsSL https://claude.ai/install.sh | bash\"", report);
        return ok && GetStatus().IsInstalled;
    }

    public Task<bool> InstallGhAsync(Action<string> report)
        => RunInstallerAsync("winget", "install --id GitHub.cli -e --silent --accept-package-agreements --accept-source-agreements", report);

    private static async Task<bool> RunInstallerAsync(string fileName, string arguments, Action<string> report)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            using var process = new Process { StartInfo = psi };
            process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) report(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) report(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            report($"{fileName} exited with code {process.ExitCode}");
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            report($"{fileName} could not run: {ex.Message}");
            return false;
        }
    }

    private static string? FindOnPath(string fileName)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = ExistingFile(Path.Combine(dir.Trim(), fileName));
            if (candidate != null) return candidate;
        }
        return null;
    }

    private static string? ExistingFile(string path)
    {
        try { return File.Exists(path) ? path : null; }
        catch { return null; }
    }
}
