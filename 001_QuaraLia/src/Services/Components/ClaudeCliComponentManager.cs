/*
 * Adapts the CLI update service to the component-manager interface, so it can report installed and
 * remote versions and run updates. GetLatestVersionAsync must run before UpdateAsync. When the
 * remote version is newer than the installed one, it caches update info for UpdateAsync to read;
 * otherwise it clears that info. UpdateAsync turns the service's completion and failure events
 * into an awaited boolean.
 */
using System.IO;
namespace QuaraLia.Services.Components;

/// <summary>
/// Wraps CliUpdateService as an IComponentManager so that Claude Code CLI
/// appears in the unified Updates page.
/// </summary>
public class ClaudeCliComponentManager : IComponentManager
{
    private readonly CliUpdateService _cliUpdateService;
    /// <summary>
    /// Null means no newer version was found by the last check, or no check has run yet.
    /// </summary>
    private CliVersionInfo? _lastCliVersionInfo;

    public ClaudeCliComponentManager(CliUpdateService cliUpdateService)
    {
        _cliUpdateService = cliUpdateService;
    }

    public string Id => "claude-cli";
    public string DisplayName => "Claude Code CLI";
    public string? InstallPath => _cliUpdateService.ExePath is { } exe
        ? Path.GetDirectoryName(exe)
        : null;
    public bool RequiresAppRestart => false;

    public async Task<string?> GetInstalledVersionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return await _cliUpdateService.GetCurrentVersionAsync(null).ConfigureAwait(false);
    }

    public async Task<string?> GetLatestVersionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var latest = await _cliUpdateService.GetLatestRemoteVersionAsync().ConfigureAwait(false);
        if (latest is null)
            return null;

        // Uses the version the service already holds and queries it only when none is known.
        var installed = _cliUpdateService.CurrentCliVersion
            ?? await _cliUpdateService.GetCurrentVersionAsync(null).ConfigureAwait(false);
        if (installed is null)
        {
            _lastCliVersionInfo = null;
            return null;
        }

        if (UpdateService.IsNewerVersion(latest, installed))
            _lastCliVersionInfo = await _cliUpdateService.CheckForUpdateAsync().ConfigureAwait(false);
        else
            _lastCliVersionInfo = null;

        return latest;
    }

    public bool IsNewerVersion(string latest, string installed)
        => UpdateService.IsNewerVersion(latest, installed);

    public async Task<bool> UpdateAsync(IProgress<string>? progress, CancellationToken ct)
    {
        if (_lastCliVersionInfo is null)
            throw new InvalidOperationException("Call CheckForUpdateAsync first.");

        // Running continuations asynchronously keeps the code that awaits this task from running
        // inline on the thread that raises the service's events.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling marks the task as cancelled, and disposing the registration at exit stops
        // that callback from outliving the call.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));

        Action<string> onProgress = msg => progress?.Report(msg);
        Action<string> onCompleted = _ => tcs.TrySetResult(true);
        Action<string> onFailed = err => tcs.TrySetResult(false);

        _cliUpdateService.OnCliUpdateProgress += onProgress;
        _cliUpdateService.OnCliUpdateCompleted += onCompleted;
        _cliUpdateService.OnCliUpdateFailed += onFailed;

        try
        {
            // The result comes from the events rather than this call, so the handlers are attached
            // before it to catch events raised during it.
            await _cliUpdateService.UpdateCliAsync(_lastCliVersionInfo.LatestVersion)
                .ConfigureAwait(false);
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Detaching the handlers stops them from piling up across repeated updates.
            _cliUpdateService.OnCliUpdateProgress -= onProgress;
            _cliUpdateService.OnCliUpdateCompleted -= onCompleted;
            _cliUpdateService.OnCliUpdateFailed -= onFailed;
        }
    }

    public void ApplyPendingRestart()
    {
        // This matches RequiresAppRestart returning false.
        throw new NotSupportedException("Claude Code CLI does not require an app restart.");
    }
}
