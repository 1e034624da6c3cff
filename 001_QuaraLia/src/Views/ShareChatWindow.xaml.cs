/*
 * Dialog that shows the given share-chat view model and closes from its close button.
 */
using System.Windows;
using QuaraLia.ViewModels;

namespace QuaraLia.Views;

public partial class ShareChatWindow : Window
{
    public ShareChatWindow(ShareChatViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
