using System.Windows;
using System.Windows.Controls;

namespace QuaraLia.Views;

public partial class SecretaryDashboardControl : System.Windows.Controls.UserControl
{
    public SecretaryDashboardControl()
    {
        // Loads the XAML: the dashboard of the SecretaryDashboardViewModel it is bound to.
        InitializeComponent();
    }
}
