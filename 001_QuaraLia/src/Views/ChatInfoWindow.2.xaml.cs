using System.Windows;
using QuaraLia.ViewModels;

namespace QuaraLia.Views;

public partial class ChatInfoWindow : Window
{
    /// <summary>
    /// Callers must supply the view model; the window never creates one.
    /// </summary>
    public ChatInfoWindow(ChatInfoViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so markup bindings resolve against this view model.
        DataContext = viewModel;
        // The chat's details and token stats load once the window is up.
        Loaded += (_, _) => _ = viewModel.LoadAsync();
    }
}
