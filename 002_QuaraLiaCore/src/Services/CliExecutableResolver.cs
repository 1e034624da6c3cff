using System.Diagnostics;

namespace QuaraLia.Core.Services;

/// <summary>
/// Finds the Claude CLI executable: a rooted path is used as given, a bare name is looked up on
/// PATH (with PATHEXT on Windows). <see cref="VerifyAsync"/> also runs <c>--version</c> and
/// remembers the path that answered.
/// </summary>
public static class CliExecutableResolver
{
    private const int VerifyTimeoutSeconds = 15;

    /// <summary>The last path that <see cref="VerifyAsync"/> confirmed, or null.</summary>
    public static string? VerifiedPath { get; private set; }

    /// <summary>The launchable path for <paramref name="exePath"/>; the name itself when not found.</summary>
    public static string ResolveForLaunch(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) exePath = "claude";
        if (Path.IsPathRooted(exePath) || exePath.Contains(Path.DirectorySeparatorChar) || exePath.Contains('/'))
            return exePath;
        return FindOnPath(exePath) ?? exePath;
    }

    internal static string? FindOnPath(string name)
    {
        var exts = OperatingSystem.IsWindows()
            ? new[] { "" }.Concat((Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';', StringSplitOptions.RemoveEmptyEntries)).ToArray()
            : new[] { "" };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var ext in exts)
            {
                // On Windows a bare name without extension is not launchable; prefer the PATHEXT forms.
                if (OperatingSystem.IsWindows() && ext.Length == 0 && !Path.HasExtension(name)) continue;
                var candidate = Path.Combine(dir.Trim('"'), name + ext);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs <c>&lt;exe&gt; --version</c>; returns the resolved path when it exits 0, else null.
    /// </summary>
    public static async Task<string?> VerifyAsync(string exePath = "claude", CancellationToken cancellationToken = default)
    {
        var resolved = ResolveForLaunch(exePath);
        try
        {
            var output = await ClaudeCliOneShotRunner.RunAsync(resolved, new[] { "--version" }, "",
                Environment.CurrentDirectory, VerifyTimeoutSeconds, "verify", cancellationToken).ConfigureAwait(false);
            VerifiedPath = resolved;
            CoreDiagnostics.Log("CLI_RESOLVE", $"verified '{resolved}': {output.Trim()}");
            return resolved;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CLI_RESOLVE", $"'{resolved}' did not verify: {ex.Message}");
            return null;
        }
    }
}
