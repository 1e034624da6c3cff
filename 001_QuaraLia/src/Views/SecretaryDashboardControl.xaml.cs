using System.Windows;
using System.Windows.Controls;

namespace QuaraLia.Views;

public partial class SecretaryDashboardControl : System.Windows.Controls.UserControl
{
    public SecretaryDashboardControl()
    {
        // Only loads the XAML, whose root is an empty Grid.
        InitializeComponent();
    }
}
