/*
 * Adapts the app's own UpdateService to the component contract. GetLatestVersionAsync must run
 * before UpdateAsync: when the manifest version is newer than the running one, it fetches and
 * caches the update info that UpdateAsync downloads. UpdateAsync turns UpdateService's event
 * callbacks into an awaitable result and stores the downloaded path, which ApplyPendingRestart
 * then applies before shutting down through IAppLifetime.
 */
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services.Components;

/// <summary>
/// Wraps the QuaraLia desktop app itself as a <see cref="IComponentManager"/>.
///
/// Adapts the existing UpdateService to the generic interface rather than
/// re-implementing any of its update machinery.
/// </summary>
public class QuaraliaComponentManager : IComponentManager
{
    private readonly UpdateService _updateService;
    private readonly IAppLifetime _appLifetime;

    // Set by GetLatestVersionAsync when an update is available, so UpdateAsync
    // can hand it straight to DownloadAndApplyAsync without a second manifest fetch.
    private VersionInfo? _lastVersionInfo;
    /// <summary>
    /// Set only by a successful UpdateAsync; ApplyPendingRestart refuses to run without it.
    /// </summary>
    private string? _pendingUpdatePath;

    public QuaraliaComponentManager(UpdateService updateService, IAppLifetime appLifetime)
    {
        _updateService = updateService;
        _appLifetime = appLifetime;
    }

    public string Id => "quaralia";
    public string DisplayName => "QuaraLia";
    public string InstallPath => AppDomain.CurrentDomain.BaseDirectory;
    public bool RequiresAppRestart => true;

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct)
        => Task.FromResult<string?>(_updateService.CurrentVersion);

    public async Task<string?> GetLatestVersionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var latest = await _updateService.GetLatestManifestVersionAsync().ConfigureAwait(false);
        if (latest == null) return null;

        if (UpdateService.IsNewerVersion(latest, _updateService.CurrentVersion))
        {
            var info = await _updateService.CheckForUpdateAsync().ConfigureAwait(false);
            _lastVersionInfo = info;
        }
        else
        {
            // A check that finds no newer version clears any info cached by an earlier check.
            _lastVersionInfo = null;
        }
        return latest;
    }

    public bool IsNewerVersion(string? latest, string? installed)
        => UpdateService.IsNewerVersion(latest, installed);

    public async Task<bool> UpdateAsync(IProgress<string> progress, CancellationToken ct)
    {
        // The field is filled only when GetLatestVersionAsync finds a newer version, so that call
        // must come first.
        if (_lastVersionInfo == null)
            throw new InvalidOperationException("Call CheckForUpdateAsync first.");

        // Asynchronous continuations keep the awaiting code from running inline inside
        // UpdateService's event raise.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnReady(string path)  => tcs.TrySetResult(path);
        // An error completes with null instead of faulting, so UpdateAsync returns false; the
        // error text is dropped.
        void OnError(string err)   => tcs.TrySetResult(null);
        void OnProgress(int pct)   => progress?.Report($"Downloading\u2026 {pct}%");

        // Cancellation faults the awaited task; the registration is disposed when the method
        // exits.
        using var ctReg = ct.Register(() => tcs.TrySetCanceled(ct));

        // Handlers are attached before the download starts so events raised during
        // DownloadAndApplyAsync are not missed.
        _updateService.OnUpdateReady    += OnReady;
        _updateService.OnError          += OnError;
        _updateService.OnDownloadProgress += OnProgress;
        try
        {
            await _updateService.DownloadAndApplyAsync(_lastVersionInfo).ConfigureAwait(false);
            // Whichever of ready, error or cancellation arrives first wins; the later TrySet calls
            // do nothing.
            var path = await tcs.Task.ConfigureAwait(false);
            if (path == null) return false;
            _pendingUpdatePath = path;
            return true;
        }
        finally
        {
            // Detaching in finally stops handlers from repeated calls piling up on the shared
            // service.
            _updateService.OnUpdateReady    -= OnReady;
            _updateService.OnError          -= OnError;
            _updateService.OnDownloadProgress -= OnProgress;
        }
    }

    public void ApplyPendingRestart()
    {
        if (_pendingUpdatePath == null)
            throw new InvalidOperationException("No pending update to apply.");

        var result = _updateService.ApplyUpdate(_pendingUpdatePath);
        // Any result other than Started throws, so shutdown only follows a started apply.
        if (result != ApplyUpdateResult.Started)
            throw new InvalidOperationException($"Update could not be applied: {result}");

        _appLifetime.Shutdown();
    }
}
