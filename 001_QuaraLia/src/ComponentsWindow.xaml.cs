/*
 * Lists the component managers through a view model, loads their state once the window is shown,
 * and opens the headless admin dialog on request. One cancellation source is shared by the view
 * model and its rows. Closing the window cancels it so pending work stops. The headless
 * controller, cloud auth and enrollment services are optional and only passed on to the admin
 * window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Core.Services;
using QuaraLia.Services;
using QuaraLia.Services.Components;
using QuaraLia.ViewModels;

namespace QuaraLia;

public partial class ComponentsWindow : Window
{
    private readonly ComponentsViewModel _viewModel;
    private readonly HeadlessRuntimeController? _headlessController;
    private readonly CloudAuthService? _cloudAuth;
    private readonly MachineEnrollmentService? _enrollment;
    private readonly CancellationTokenSource _cts = new();

    public ComponentsWindow(IReadOnlyList<IComponentManager> managers, HeadlessRuntimeController? headlessController = null, CloudAuthService? cloudAuth = null, MachineEnrollmentService? enrollment = null)
    {
        InitializeComponent();
        _headlessController = headlessController;
        _cloudAuth = cloudAuth;
        _enrollment = enrollment;
        _viewModel = new ComponentsViewModel(managers);
        _viewModel.SetCancellationToken(_cts.Token);
        // Only rows that exist at construction get the token.
        foreach (var row in _viewModel.Components)
        {
            row.SetCancellationToken(_cts.Token);
        }
        _viewModel.ManageRequested += OnManageRequested;
        DataContext = _viewModel;
        // Cancellation is ignored because closing the window causes it, and other errors are
        // logged so they do not escape this async event handler.
        Loaded += async (_, _) =>
        {
            try { await _viewModel.LoadAsync(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { DiagnosticLogger.Log("COMPONENTS_LOAD_ERROR", ex.Message); }
        };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancel comes before Dispose so pending awaits still see the cancellation.
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosing(e);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void OnManageRequested()
    {
        // Without a controller, an information message replaces the admin window.
        if (_headlessController is null)
        {
            MessageBox.Show(this,
                "The headless host management surface is available on the beta channel only.",
                "Headless Host", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var admin = new HeadlessAdminWindow(_headlessController, _cloudAuth, _enrollment)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Runs modally, blocking this window until the admin dialog closes.
        admin.ShowDialog();
    }
}
