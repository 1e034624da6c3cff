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
    }
}
