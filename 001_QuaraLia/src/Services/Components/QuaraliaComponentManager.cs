/*
 * Adapts the UpdateService self-update engine to IComponentManager. GetLatestVersionAsync must run
 * before UpdateAsync, because it caches the VersionInfo the download needs, and only when the
 * manifest is newer than the running version. UpdateAsync subscribes to the service's events,
 * starts the download and waits for a ready or error event, then keeps the staged path.
 * ApplyPendingRestart applies that path and shuts the app down with exit code 0.
 */
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services.Components;

/// <summary>
/// QuaraLia itself as a component — a thin adapter over the <see cref="UpdateService"/>
/// self-update engine.
/// </summary>
public class QuaraliaComponentManager : IComponentManager
{
    private readonly UpdateService       _updateService;
    private readonly IAppLifetime        _appLifetime;
    private          VersionInfo?        _lastVersionInfo;
    private          string?             _pendingUpdatePath;

    public QuaraliaComponentManager(UpdateService updateService, IAppLifetime appLifetime)
    {
        _updateService = updateService;
        _appLifetime   = appLifetime;
    }

    public string Id          => "quaralia";
    public string DisplayName => "QuaraLia";
    public string? InstallPath => AppDomain.CurrentDomain.BaseDirectory;
    public bool RequiresAppRestart => true;

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct)
        => Task.FromResult<string?>(_updateService.CurrentVersion);

    public async Task<string?> GetLatestVersionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var latest = await _updateService.GetLatestManifestVersionAsync().ConfigureAwait(false);
        if (latest is null) { return null; }
        if (UpdateService.IsNewerVersion(latest, _updateService.CurrentVersion))
        {
            // Caches download details only when an update exists; otherwise the cache is cleared,
            // so a later UpdateAsync throws.
            _lastVersionInfo = await _updateService.CheckForUpdateAsync().ConfigureAwait(false);
        }
        else
        {
            _lastVersionInfo = null;
        }
        return latest;
    }

    public bool IsNewerVersion(string latest, string installed) => UpdateService.IsNewerVersion(latest, installed);

    public async Task<bool> UpdateAsync(IProgress<string>? progress, CancellationToken ct)
    {
        if (_lastVersionInfo is null) throw new InvalidOperationException("Call CheckForUpdateAsync first.");
        // Continuations run asynchronously, so the awaiting code does not resume inline on the
        // thread that raises the event.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnReady(string path) => tcs.TrySetResult(path);
        // An error event completes with null, so the method returns false instead of throwing.
        void OnError(string err)  => tcs.TrySetResult(null);
        void OnProg(int pct)      => progress?.Report($"Downloading… {pct}%");
        // DownloadAndApplyAsync gets no token; cancellation only cancels this wait, and the await
        // then throws.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        _updateService.OnUpdateReady      += OnReady;
        _updateService.OnError            += OnError;
        _updateService.OnDownloadProgress += OnProg;
        try
        {
            await _updateService.DownloadAndApplyAsync(_lastVersionInfo).ConfigureAwait(false);
            // Waits until a ready or error event fires or the token is cancelled.
            var path = await tcs.Task.ConfigureAwait(false);
            if (path is null) { return false; }
            _pendingUpdatePath = path;
            return true;
        }
        finally
        {
            // Handlers are removed on every exit path so repeated updates do not stack
            // subscriptions.
            _updateService.OnUpdateReady      -= OnReady;
            _updateService.OnError            -= OnError;
            _updateService.OnDownloadProgress -= OnProg;
        }
    }

    public void ApplyPendingRestart()
    {
        if (_pendingUpdatePath is null) throw new InvalidOperationException("No pending update to apply.");
        var result = _updateService.ApplyUpdate(_pendingUpdatePath);
        // Any result other than Applied throws, and the app keeps running.
        if (result != ApplyUpdateResult.Applied)
            throw new InvalidOperationException($"Update could not be applied: {result}");
        _appLifetime.Shutdown(0);
    }
}
