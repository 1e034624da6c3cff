using System.Windows;
using QuaraLia.Core.Services;
using QuaraLia.Services;
using QuaraLia.ViewModels;

namespace QuaraLia;

/// <summary>
/// Manages the headless host (the daemon): its state, start/restart/stop, its sessions, and
/// connecting or pairing machines. The state lives on <see cref="HeadlessAdminViewModel"/>.
/// </summary>
public partial class HeadlessAdminWindow : Window
{
    private readonly HeadlessAdminViewModel _viewModel;

    public HeadlessAdminWindow(HeadlessRuntimeController controller, CloudAuthService? cloudAuth, MachineEnrollmentService? enrollment)
    {
        InitializeComponent();
        _viewModel = new HeadlessAdminViewModel(controller, cloudAuth, enrollment: enrollment);
        DataContext = _viewModel;
        Loaded += async (_, _) => await _viewModel.StartAutoRefreshAsync();
        Closed += (_, _) => _viewModel.Dispose();
    }
}
