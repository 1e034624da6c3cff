/*
 * Code-behind that only loads the control's XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace QuaraLia.Views;

public partial class InboxIndicatorControl : UserControl
{
    public InboxIndicatorControl() => InitializeComponent();
}
