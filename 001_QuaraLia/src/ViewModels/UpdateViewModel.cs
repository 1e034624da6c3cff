using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// The application update as the window shows it: an available version, the download and
/// apply (<see cref="IsUpdating"/>), and status lines for the active tab.
/// </summary>
public class UpdateViewModel : ViewModelBase, IDisposable
{
    private readonly UpdateService _updateService;
    private VersionInfo? _available;
    private bool _isUpdating;
    private bool _cliUpdating;

    public UpdateViewModel(UpdateService updateService, AppSettings settings, IPeriodicTimerFactory timerFactory)
    {
        _updateService = updateService;
        _updateService.OnUpdateAvailable += OnUpdateAvailable;
        _updateService.OnDownloadProgress += OnDownloadProgress;
        _updateService.OnUpdateReady += OnUpdateReady;
        _updateService.OnError += OnError;
        InstallUpdateCommand = new RelayCommand(InstallUpdate, () => _available != null && !_isUpdating);
    }

    /// <summary>Status lines meant for the active tab's status bar.</summary>
    public event Action<string>? OnStatusTextChange;

    /// <summary>The download this view model started is ready: its path and version, for the window to apply.</summary>
    public event Action<string, string>? OnReadyToApply;

    public VersionInfo? AvailableUpdate
    {
        get => _available;
        private set
        {
            if (SetProperty(ref _available, value)) InstallUpdateCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsUpdating
    {
        get => _isUpdating;
        private set
        {
            if (SetProperty(ref _isUpdating, value)) InstallUpdateCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>True while the Claude Code CLI is being replaced.</summary>
    public bool CliUpdating
    {
        get => _cliUpdating;
        set => SetProperty(ref _cliUpdating, value);
    }

    public RelayCommand InstallUpdateCommand { get; }

    private void OnUpdateAvailable(VersionInfo info)
    {
        AvailableUpdate = info;
        OnStatusTextChange?.Invoke($"Update v{info.Version} available");
    }

    private async void InstallUpdate()
    {
        if (_available is not { } info) return;
        IsUpdating = true;
        OnStatusTextChange?.Invoke($"Downloading update v{info.Version}...");
        try
        {
            await _updateService.DownloadAndApplyAsync(info);
        }
        catch (Exception ex)
        {
            OnError(ex.Message);
        }
    }

    private void OnDownloadProgress(int percent) => OnStatusTextChange?.Invoke($"Downloading update: {percent}%");

    private void OnUpdateReady(string path)
    {
        // A download the Components window started is applied there.
        if (!_isUpdating || _available is not { } info) return;
        IsUpdating = false;
        OnStatusTextChange?.Invoke($"Update v{info.Version} ready");
        OnReadyToApply?.Invoke(path, info.Version);
    }

    private void OnError(string message)
    {
        IsUpdating = false;
        OnStatusTextChange?.Invoke($"Update failed: {message}");
    }

    public void Dispose()
    {
        _updateService.OnUpdateAvailable -= OnUpdateAvailable;
        _updateService.OnDownloadProgress -= OnDownloadProgress;
        _updateService.OnUpdateReady -= OnUpdateReady;
        _updateService.OnError -= OnError;
    }
}
