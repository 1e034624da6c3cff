/*
 * Shows a list of component managers as rows that can check, install or update a component, open
 * its folder, or ask for a manage view. The parent builds one row per manager, passes each row's
 * manage request on through its own event, and starts version checks on every row at once with a
 * shared token. Each row keeps a status that decides whether the action button shows and what it
 * says. Checks and updates await the manager with ConfigureAwait(false) and then write their
 * results back through RunOnUI. Until SetCancellationToken is called, the token is the default
 * one, which never cancels.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Infrastructure;
using QuaraLia.Services.Components;

namespace QuaraLia.ViewModels;

public class ComponentsViewModel : ViewModelBase
{
    private CancellationToken _ct;

    public ObservableCollection<ComponentRowViewModel> Components { get; } = new();
    public ICommand CheckAllCommand { get; }

    public event Action? ManageRequested;

    public ComponentsViewModel(IReadOnlyList<IComponentManager> managers)
    {
        foreach (var mgr in managers)
        {
            var row = new ComponentRowViewModel(mgr);
            // Passes each row's request on, so a consumer subscribes to the parent only once
            // instead of once per row.
            row.ManageRequested += () => ManageRequested?.Invoke();
            Components.Add(row);
        }
        CheckAllCommand = new AsyncRelayCommand(CheckAllAsync);
    }

    public void SetCancellationToken(CancellationToken ct)
    {
        // The parent keeps its own copy for Check All, and each row keeps one for its own Check
        // and Update buttons.
        _ct = ct;
        // Wire each row to the same token
        foreach (var row in Components)
            row.SetCancellationToken(ct);
    }

    private async Task CheckAllAsync()
    {
        // Every row starts at once. A row that is already busy returns at once, and each row's
        // check catches its own exceptions, so the await normally finishes without throwing.
        var tasks = Components.Select(c => c.RunCheckAsync(_ct)).ToArray();
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Loading is the same as pressing Check All.
    /// </summary>
    public async Task LoadAsync() => await CheckAllAsync();

    // ---------------------------------------------------------------
    // Row ViewModel
    // ---------------------------------------------------------------

    public class ComponentRowViewModel : ViewModelBase
    {
        private readonly IComponentManager _manager;
        private string _id = "";
        private string _displayName = "";
        private string? _installedVersion;
        private string? _latestVersion;
        private ComponentStatus _status;
        private DateTime? _lastCheckedAt;
        private string? _progressMessage;
        private bool _isBusy;
        private readonly bool _supportsOnDemandInstall;
        private CancellationToken _ct;

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
        public string? InstalledVersion { get => _installedVersion; set => SetProperty(ref _installedVersion, value); }
        /// <summary>
        /// ShowActionButton depends on LatestVersion, so bindings to it are refreshed too.
        /// </summary>
        public string? LatestVersion { get => _latestVersion; set { if (SetProperty(ref _latestVersion, value)) OnPropertyChanged(nameof(ShowActionButton)); } }
        /// <summary>
        /// Status drives both the button's visibility and its label, so both are raised when it
        /// changes.
        /// </summary>
        public ComponentStatus Status { get => _status; set { if (SetProperty(ref _status, value)) { OnPropertyChanged(nameof(ShowActionButton)); OnPropertyChanged(nameof(ActionLabel)); } } }
        /// <summary>
        /// For example, NotInstalled with on-demand install supported and LatestVersion "2.0" shows
        /// an "Install" button. The same status with LatestVersion null hides it.
        /// </summary>
        public bool ShowActionButton => Status == ComponentStatus.UpdateAvailable || (Status == ComponentStatus.NotInstalled && _supportsOnDemandInstall && LatestVersion != null);
        public string ActionLabel => Status == ComponentStatus.NotInstalled ? "Install" : "Update";
        public DateTime? LastCheckedAt { get => _lastCheckedAt; set => SetProperty(ref _lastCheckedAt, value); }
        public string? ProgressMessage { get => _progressMessage; set => SetProperty(ref _progressMessage, value); }
        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

        public ICommand CheckCommand { get; }
        public ICommand UpdateCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ManageCommand { get; }

        public bool ShowManageButton => Id == "headless";

        public event Action? ManageRequested;

        public ComponentRowViewModel(IComponentManager manager)
        {
            _manager = manager;
            _id = manager.Id;
            _displayName = manager.DisplayName;
            _supportsOnDemandInstall = manager.SupportsOnDemandInstall;

            // The lambda reads _ct when the command runs, so a token set after construction still
            // applies.
            CheckCommand = new AsyncRelayCommand(() => CheckAsync(_ct), () => !IsBusy);
            UpdateCommand = new AsyncRelayCommand(UpdateAsync, () => ShowActionButton && !IsBusy);
            OpenFolderCommand = new RelayCommand(OpenFolder, () => _manager.InstallPath != null);
            ManageCommand = new RelayCommand(() => ManageRequested?.Invoke(), () => ShowManageButton);
        }

        /// <summary>Public entry point for the parent "Check All" button.</summary>
        public Task RunCheckAsync(CancellationToken ct) => CheckAsync(ct);

        private async Task CheckAsync(CancellationToken ct)
        {
            // Stops overlapping runs, such as a Check All started while this row's own check is
            // running.
            if (IsBusy) return;
            Status = ComponentStatus.Checking;
            IsBusy = true;
            ProgressMessage = null;

            try
            {
                // Both requests start before either is awaited, so they run at the same time.
                var installedTask = _manager.GetInstalledVersionAsync(ct);
                var latestTask = _manager.GetLatestVersionAsync(ct);
                Task[] checkTasks = { installedTask, latestTask };
                await Task.WhenAll(checkTasks).ConfigureAwait(false);

                // Reading Result cannot block here, because WhenAll has finished. If either
                // request failed, WhenAll already threw into a catch below.
                var installed = installedTask.Result;
                var latest = latestTask.Result;

                // An update is offered only when both versions are known and the manager judges
                // the latest one newer.
                bool updateAvailable = installed != null && latest != null
                    && _manager.IsNewerVersion(latest, installed);

                // A cancelled check ends before it publishes anything, so it never writes stale
                // results and lands in the Unknown branch.
                ct.ThrowIfCancellationRequested();

                RunOnUI(() =>
                {
                    InstalledVersion = installed;
                    LatestVersion = latest;
                    // A missing installed version wins over a missing latest one. For example,
                    // installed "1.0" with latest null gives Failed, and installed null gives
                    // NotInstalled whatever latest is.
                    if (installed == null)
                        Status = ComponentStatus.NotInstalled;
                    else if (latest == null)
                        Status = ComponentStatus.Failed;
                    else
                        Status = updateAvailable ? ComponentStatus.UpdateAvailable : ComponentStatus.UpToDate;
                    LastCheckedAt = DateTime.Now;
                    IsBusy = false;
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled check leaves LastCheckedAt unchanged, because no check actually
                // finished.
                RunOnUI(() => { Status = ComponentStatus.Unknown; IsBusy = false; });
            }
            catch
            {
                // Any other error counts as a finished but failed check, so the time is recorded.
                RunOnUI(() => { Status = ComponentStatus.Failed; LastCheckedAt = DateTime.Now; IsBusy = false; });
            }
        }

        internal void SetCancellationToken(CancellationToken ct) => _ct = ct;

        private async Task UpdateAsync()
        {
            // Takes the token once, so the whole update uses the same one even if
            // SetCancellationToken is called partway through.
            var ct = _ct;
            Status = ComponentStatus.Updating;
            IsBusy = true;
            ProgressMessage = null;

            try
            {
                // Each progress message from the manager replaces ProgressMessage. That last
                // message is kept if the update later fails.
                var progress = new Progress<string>(msg =>
                    RunOnUI(() => ProgressMessage = msg));

                var success = await _manager.UpdateAsync(progress, ct).ConfigureAwait(false);

                // Once cancellation is requested, the row goes to Unknown whatever the manager
                // returned.
                if (ct.IsCancellationRequested)
                {
                    RunOnUI(() => { Status = ComponentStatus.Unknown; IsBusy = false; });
                    return;
                }

                // When the manager needs an app restart, the row reads the new version again and
                // asks the user before going on.
                if (success && _manager.RequiresAppRestart)
                {
                    var newVersion = await _manager.GetInstalledVersionAsync(ct).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        if (newVersion != null) InstalledVersion = newVersion;

                        var result = MessageBox.Show(
                            "Update downloaded. Restart QuaraLia now?",
                            "Update Ready",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            // If the restart call throws, the row shows the error and is freed.
                            try { _manager.ApplyPendingRestart(); }
                            catch (Exception ex)
                            {
                                Status = ComponentStatus.Failed;
                                ProgressMessage = ex.Message;
                                IsBusy = false;
                            }
                        }
                        else
                        {
                            // Declining the restart marks the row up to date and keeps a hint that
                            // a restart is still needed.
                            Status = ComponentStatus.UpToDate;
                            ProgressMessage = "Update ready — restart to apply.";
                            IsBusy = false;
                        }
                    });
                    return;
                }

                // An ordinary success reads the installed version again, so the row shows what is
                // now on disk.
                if (success)
                {
                    var newVersion = await _manager.GetInstalledVersionAsync(ct).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        if (newVersion != null) InstalledVersion = newVersion;
                        Status = ComponentStatus.UpToDate;
                        ProgressMessage = null;
                        IsBusy = false;
                    });
                }
                else
                {
                    // ??= keeps a message the manager already reported and uses the generic text
                    // only when none came.
                    RunOnUI(() => { Status = ComponentStatus.Failed; ProgressMessage ??= "Update failed."; IsBusy = false; });
                }
            }
            catch (OperationCanceledException)
            {
                RunOnUI(() => { Status = ComponentStatus.Unknown; IsBusy = false; });
            }
            catch (Exception ex)
            {
                // Shows the exception's message in the row, so the user sees why the update
                // failed.
                RunOnUI(() => { Status = ComponentStatus.Failed; ProgressMessage = ex.Message; IsBusy = false; });
            }
        }

        private void OpenFolder()
        {
            // Reads the path again at click time, and opens Explorer only when the path is not
            // null.
            var path = _manager.InstallPath;
            if (path != null)
                System.Diagnostics.Process.Start("explorer.exe", path);
        }
    }
}
