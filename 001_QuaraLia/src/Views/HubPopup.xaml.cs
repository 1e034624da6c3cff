/*
 * Code-behind whose only work is building the control from its XAML markup.
 */
using System.Windows.Controls;

namespace QuaraLia.Views;

public partial class HubPopup : UserControl
{
    public HubPopup() => InitializeComponent();
}
