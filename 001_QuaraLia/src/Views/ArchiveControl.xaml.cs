using System.Windows.Controls;
namespace QuaraLia.Views;
public partial class ArchiveControl : UserControl
{
    /// <summary>
    /// Loads the XAML layout: the archived chats of the ArchiveViewModel it is bound to.
    /// </summary>
    public ArchiveControl() => InitializeComponent();
}
