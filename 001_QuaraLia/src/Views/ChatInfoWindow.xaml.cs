using System.Windows;
using QuaraLia.ViewModels;

namespace QuaraLia.Views;

public partial class ChatInfoWindow : Window
{
    public ChatInfoWindow(ChatInfoViewModel viewModel)
    {
        InitializeComponent();
        // Bindings declared in the markup resolve against this view model.
        DataContext = viewModel;
        // The chat's details and token stats load once the window is up.
        Loaded += (_, _) => _ = viewModel.LoadAsync();
    }
}
