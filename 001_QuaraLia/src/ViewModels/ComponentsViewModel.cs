/*
 * Drives the components list: one row per component manager, where each row compares the installed
 * version with the latest one and runs updates through its manager. The parent creates the rows,
 * forwards every row's manage request to its own ManageRequested event, and passes a shared
 * cancellation token down to all rows. SetCancellationToken has to run before LoadAsync or
 * CheckAllCommand for the checks to use that token; until then they run with the default token,
 * which never cancels. Each row exposes Status, IsBusy, versions and progress text as bindable
 * properties, and after its async work it sets them through RunOnUI.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

public class ComponentsViewModel : ViewModelBase
{
    /// <summary>
    /// Stays at the default, uncancellable token until SetCancellationToken is called.
    /// CheckAllAsync reads it each time it runs.
    /// </summary>
    private CancellationToken _ct;

    public ObservableCollection<ComponentRowViewModel> Components { get; } = new();
    public ICommand CheckAllCommand { get; }
    public event Action? ManageRequested;

    public ComponentsViewModel(IReadOnlyList<Services.Components.IComponentManager> managers)
    {
        foreach (var m in managers)
        {
            var row = new ComponentRowViewModel(m);
            // Rows raise no event of their own to outside listeners, so a Manage click on any row
            // surfaces as this view model's single ManageRequested.
            row.ManageRequested += () => ManageRequested?.Invoke();
            Components.Add(row);
        }
        CheckAllCommand = new AsyncRelayCommand(CheckAllAsync);
    }

    /// <summary>
    /// Also stores the token on every row created in the constructor. Row commands read their
    /// stored token when they execute, so a newer token applies to later checks and updates.
    /// </summary>
    public void SetCancellationToken(CancellationToken ct)
    {
        _ct = ct;
        foreach (var c in Components)
        {
            c.SetCancellationToken(ct);
        }
    }

    private async Task CheckAllAsync()
    {
        // Checks every row at the same time. A row that is already busy returns at once, and each
        // row catches its own failures, so one failing component does not stop the others.
        await Task.WhenAll(Components.Select(c => c.RunCheckAsync(_ct)).ToArray());
    }

    public async Task LoadAsync()
    {
        await CheckAllAsync();
    }

    public class ComponentRowViewModel : ViewModelBase
    {
        private readonly Services.Components.IComponentManager _manager;
        private string _id = "";
        private string _displayName = "";
        private string? _installedVersion;
        private string? _latestVersion;
        private Services.Components.ComponentStatus _status;
        private DateTime? _lastCheckedAt;
        private string? _progressMessage;
        private bool _isBusy;
        private readonly bool _supportsOnDemandInstall;
        private CancellationToken _ct;

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
        public string? InstalledVersion { get => _installedVersion; set => SetProperty(ref _installedVersion, value); }
        /// <summary>
        /// Raises ShowActionButton as well, because the Install case depends on whether a latest
        /// version is known.
        /// </summary>
        public string? LatestVersion
        {
            get => _latestVersion;
            set
            {
                if (SetProperty(ref _latestVersion, value))
                {
                    OnPropertyChanged(nameof(ShowActionButton));
                }
            }
        }
        /// <summary>
        /// Both derived properties read Status, so a Status change raises change notifications for
        /// both of them.
        /// </summary>
        public Services.Components.ComponentStatus Status
        {
            get => _status;
            set
            {
                if (SetProperty(ref _status, value))
                {
                    OnPropertyChanged(nameof(ShowActionButton));
                    OnPropertyChanged(nameof(ActionLabel));
                }
            }
        }
        /// <summary>
        /// For example, a component that is NotInstalled, supports on-demand install and has latest
        /// version "1.2" shows the button labelled "Install". The same component with no known
        /// latest version shows no button.
        /// </summary>
        public bool ShowActionButton =>
            Status == Services.Components.ComponentStatus.UpdateAvailable ||
            (Status == Services.Components.ComponentStatus.NotInstalled
                && _supportsOnDemandInstall
                && LatestVersion != null);
        public string ActionLabel => Status == Services.Components.ComponentStatus.NotInstalled ? "Install" : "Update";
        public bool ShowManageButton => Id == "headless";
        public DateTime? LastCheckedAt { get => _lastCheckedAt; set => SetProperty(ref _lastCheckedAt, value); }
        public string? ProgressMessage { get => _progressMessage; set => SetProperty(ref _progressMessage, value); }
        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
        public ICommand CheckCommand { get; }
        public ICommand UpdateCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand ManageCommand { get; }
        public event Action? ManageRequested;

        public ComponentRowViewModel(Services.Components.IComponentManager manager)
        {
            _manager = manager;
            _id = manager.Id;
            _displayName = manager.DisplayName;
            _supportsOnDemandInstall = manager.SupportsOnDemandInstall;
            // The lambda reads _ct when the command executes, not when the command is built, so a
            // token set later is honoured.
            CheckCommand = new AsyncRelayCommand(() => CheckAsync(_ct), () => !IsBusy);
            // Enabled only while the action button is visible and no check or update is running on
            // this row.
            UpdateCommand = new AsyncRelayCommand(UpdateAsync, () => ShowActionButton && !IsBusy);
            OpenFolderCommand = new RelayCommand(OpenFolder, () => _manager.InstallPath != null);
            ManageCommand = new RelayCommand(() => ManageRequested?.Invoke(), () => ShowManageButton);
        }

        public Task RunCheckAsync(CancellationToken ct) => CheckAsync(ct);

        /// <summary>
        /// The IsBusy guard turns overlapping calls into no-ops, for example CheckAllCommand
        /// running while a row's own check is still in flight.
        /// </summary>
        private async Task CheckAsync(CancellationToken ct)
        {
            if (IsBusy)
            {
                return;
            }

            Status = Services.Components.ComponentStatus.Checking;
            IsBusy = true;
            ProgressMessage = null;

            try
            {
                // Both version queries start before either is awaited, so they run in parallel. If
                // either one throws, WhenAll rethrows and the row ends up Failed.
                var installedTask = _manager.GetInstalledVersionAsync(ct);
                var latestTask = _manager.GetLatestVersionAsync(ct);
                await Task.WhenAll(installedTask, latestTask).ConfigureAwait(false);
                // Reading Result cannot block here, because both tasks have already completed by
                // the time WhenAll returns.
                var installed = installedTask.Result;
                var latest = latestTask.Result;

                // An update counts as available only when both versions are known. The version
                // comparison is left to the manager.
                var updateAvailable = installed != null && latest != null
                    && _manager.IsNewerVersion(latest, installed);

                // A cancellation that arrives during the fetch turns the outcome into Unknown
                // instead of publishing the fetched versions.
                ct.ThrowIfCancellationRequested();

                // Because of ConfigureAwait(false), the code may resume on another thread, so
                // every property change goes through RunOnUI.
                RunOnUI(() =>
                {
                    InstalledVersion = installed;
                    LatestVersion = latest;
                    // A missing installed version wins over everything else: the row becomes
                    // NotInstalled, but LatestVersion is still stored so the Install button can
                    // appear. An installed component whose latest version is unknown becomes
                    // Failed.
                    if (installed == null)
                    {
                        Status = Services.Components.ComponentStatus.NotInstalled;
                    }
                    else if (latest == null)
                    {
                        Status = Services.Components.ComponentStatus.Failed;
                    }
                    else
                    {
                        Status = updateAvailable
                            ? Services.Components.ComponentStatus.UpdateAvailable
                            : Services.Components.ComponentStatus.UpToDate;
                    }
                    LastCheckedAt = DateTime.Now;
                    IsBusy = false;
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled check leaves LastCheckedAt unchanged, while any other failure stamps
                // it.
                RunOnUI(() =>
                {
                    Status = Services.Components.ComponentStatus.Unknown;
                    IsBusy = false;
                });
            }
            catch
            {
                RunOnUI(() =>
                {
                    Status = Services.Components.ComponentStatus.Failed;
                    LastCheckedAt = DateTime.Now;
                    IsBusy = false;
                });
            }
        }

        internal void SetCancellationToken(CancellationToken ct) => _ct = ct;

        private async Task UpdateAsync()
        {
            // The token is captured once, so replacing _ct during a running update does not affect
            // that update.
            var ct = _ct;
            Status = Services.Components.ComponentStatus.Updating;
            IsBusy = true;
            ProgressMessage = null;

            try
            {
                // Every message the manager reports replaces ProgressMessage. In the failure
                // branch below, the most recent message is kept as the explanation.
                var progress = new Progress<string>(msg => RunOnUI(() => ProgressMessage = msg));
                var ok = await _manager.UpdateAsync(progress, ct).ConfigureAwait(false);

                // After the manager returns, a cancellation discards its result, whether or not it
                // succeeded, and the row shows Unknown.
                if (ct.IsCancellationRequested)
                {
                    RunOnUI(() =>
                    {
                        Status = Services.Components.ComponentStatus.Unknown;
                        IsBusy = false;
                    });
                    return;
                }

                // Components that need an app restart ask the user first. The installed version is
                // refreshed before the prompt so the row already shows the new version.
                if (ok && _manager.RequiresAppRestart)
                {
                    var newVersion = await _manager.GetInstalledVersionAsync(ct).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        if (newVersion != null)
                        {
                            InstalledVersion = newVersion;
                        }
                        var result = MessageBox.Show(
                            "Update downloaded. Restart QuaraLia now?",
                            "Update Ready",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // If this throws, the row shows Failed with the exception message.
                                // If it returns normally, the row's status and busy state are left
                                // as they were.
                                _manager.ApplyPendingRestart();
                            }
                            catch (Exception ex)
                            {
                                Status = Services.Components.ComponentStatus.Failed;
                                ProgressMessage = ex.Message;
                                IsBusy = false;
                            }
                        }
                        else
                        {
                            // When the user declines, the row shows UpToDate with a reminder that
                            // the restart is still pending.
                            Status = Services.Components.ComponentStatus.UpToDate;
                            ProgressMessage = "Update ready — restart to apply.";
                            IsBusy = false;
                        }
                    });
                }
                else if (ok)
                {
                    var newVersion = await _manager.GetInstalledVersionAsync(ct).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        if (newVersion != null)
                        {
                            InstalledVersion = newVersion;
                        }
                        Status = Services.Components.ComponentStatus.UpToDate;
                        ProgressMessage = null;
                        IsBusy = false;
                    });
                }
                else
                {
                    RunOnUI(() =>
                    {
                        Status = Services.Components.ComponentStatus.Failed;
                        // Keeps the last progress message from the manager, if there was one, and
                        // falls back to the generic text only when none arrived.
                        ProgressMessage ??= "Update failed.";
                        IsBusy = false;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation thrown by the update itself or by the version refresh that
                // follows it.
                RunOnUI(() =>
                {
                    Status = Services.Components.ComponentStatus.Unknown;
                    IsBusy = false;
                });
            }
            catch (Exception ex)
            {
                RunOnUI(() =>
                {
                    Status = Services.Components.ComponentStatus.Failed;
                    ProgressMessage = ex.Message;
                    IsBusy = false;
                });
            }
        }

        private void OpenFolder()
        {
            // The path is checked again here, in case it changed after the command's can-execute
            // check ran.
            if (_manager.InstallPath != null)
            {
                Process.Start("explorer.exe", _manager.InstallPath);
            }
        }
    }
}
