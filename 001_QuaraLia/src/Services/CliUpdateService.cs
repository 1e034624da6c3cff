using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraLia.Services;

/// <summary>
/// Keeps the Claude Code CLI current: reads the installed version (<c>claude --version</c>) and the
/// newest published one (the npm registry), and runs the CLI's own updater. An update is refused
/// while work is running (<see cref="IsWorkActive"/>, wired by the tab host) so no CLI is swapped
/// underneath a live session; versions that failed before are never offered again.
/// </summary>
public partial class CliUpdateService
{
    private const string LatestVersionUrl = "https://registry.npmjs.org/@anthropic-ai/claude-code/latest";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HashSet<string> _failedVersions;

    public CliUpdateService(string? exePath, IEnumerable<string>? failedVersions = null)
    {
        ExePath = exePath;
        _failedVersions = new HashSet<string>(failedVersions ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True while any chat, team or sub-chat works; set by the tab host.</summary>
    public static Func<bool>? IsWorkActive { get; set; }

    /// <summary>The names of the running work, for the refusal message; set by the tab host.</summary>
    public static Func<IReadOnlyList<string>>? WorkActiveNames { get; set; }

    public string? ExePath { get; }

    /// <summary>The installed version as last read, or null before the first read.</summary>
    public string? CurrentCliVersion { get; private set; }

    public event Action<string>? OnCliUpdateProgress;
    public event Action<string>? OnCliUpdateCompleted;
    public event Action<string>? OnCliUpdateFailed;

    [GeneratedRegex(@"\d+\.\d+\.\d+")]
    private static partial Regex VersionRegex();

    /// <summary>Runs <c>claude --version</c>; null when the CLI is missing or answers nothing usable.</summary>
    public async Task<string?> GetCurrentVersionAsync(string? exePathOverride)
    {
        var exe = exePathOverride ?? ExePath;
        if (string.IsNullOrEmpty(exe)) return null;
        var (exitCode, output) = await RunAsync(exe, "--version", null).ConfigureAwait(false);
        var match = exitCode == 0 ? VersionRegex().Match(output) : Match.Empty;
        CurrentCliVersion = match.Success ? match.Value : CurrentCliVersion;
        return match.Success ? match.Value : null;
    }

    /// <summary>The newest published version, or null when the registry cannot be read.</summary>
    public async Task<string?> GetLatestRemoteVersionAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(LatestVersionUrl).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            DiagnosticLogger.Log("CLI_UPDATE", $"Reading the latest CLI version failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>The installed and newest versions when a newer one that never failed is published; else null.</summary>
    public async Task<CliVersionInfo?> CheckForUpdateAsync()
    {
        var current = await GetCurrentVersionAsync(null).ConfigureAwait(false);
        var latest = await GetLatestRemoteVersionAsync().ConfigureAwait(false);
        if (current == null || latest == null || _failedVersions.Contains(latest)) return null;
        return UpdateService.IsNewerVersion(latest, current) ? new CliVersionInfo(current, latest) : null;
    }

    /// <summary>Runs the CLI's updater; the outcome comes through the completed/failed events.</summary>
    public async Task UpdateCliAsync(string version)
    {
        if (IsWorkActive?.Invoke() == true)
        {
            var names = WorkActiveNames?.Invoke() ?? Array.Empty<string>();
            OnCliUpdateFailed?.Invoke("Work is running: " + string.Join(", ", names));
            return;
        }
        if (string.IsNullOrEmpty(ExePath))
        {
            OnCliUpdateFailed?.Invoke("The Claude Code CLI was not found.");
            return;
        }
        var (exitCode, output) = await RunAsync(ExePath, "update", line => OnCliUpdateProgress?.Invoke(line)).ConfigureAwait(false);
        var installed = await GetCurrentVersionAsync(null).ConfigureAwait(false);
        if (exitCode == 0 && installed != null && !UpdateService.IsNewerVersion(version, installed))
        {
            OnCliUpdateCompleted?.Invoke(installed);
            return;
        }
        _failedVersions.Add(version);
        OnCliUpdateFailed?.Invoke(string.IsNullOrWhiteSpace(output) ? $"The update to {version} failed." : output.Trim());
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string exe, string arguments, Action<string>? onLine)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            using var process = new Process { StartInfo = psi };
            var output = new System.Text.StringBuilder();
            void Line(string? l)
            {
                if (string.IsNullOrEmpty(l)) return;
                lock (output) output.AppendLine(l);
                onLine?.Invoke(l);
            }
            process.OutputDataReceived += (_, e) => Line(e.Data);
            process.ErrorDataReceived += (_, e) => Line(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync().ConfigureAwait(false);
            lock (output) return (process.ExitCode, output.ToString());
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
