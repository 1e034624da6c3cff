using System.ComponentModel;
using System.Windows;
using QuaraLia.ViewModels;

namespace QuaraLia;

/// <summary>
/// Lists every user message currently waiting behind a deferral. Bound
/// directly to the main window's <see cref="MainViewModel"/>; this window
/// only renders it. Closes on its own once the queue empties.
/// </summary>
public partial class SendLaterQueueWindow : Window
{
    private readonly MainViewModel _viewModel;

    internal SendLaterQueueWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        // The ListBox binds DeferredMessages straight off the shared view model.
        DataContext = viewModel;
        _viewModel = viewModel;
        // Unsubscribed on Closed below.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // The view model outlives this window, so the handler is detached on close; otherwise it
        // would keep the window reachable and call Close on it again later.
        Closed += (_, _) => _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only DeferredCount notifications are watched, so the window closes the moment the queue
        // reaches zero, not when rows change while the count stays above zero.
        if (e.PropertyName == nameof(MainViewModel.DeferredCount) && _viewModel.DeferredCount == 0)
            Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
