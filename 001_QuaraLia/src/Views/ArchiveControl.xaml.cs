using System.Windows.Controls;
namespace QuaraLia.Views;
public partial class ArchiveControl : UserControl
{
    /// <summary>
    /// Loads the XAML layout, which defines only an empty grid.
    /// </summary>
    public ArchiveControl() => InitializeComponent();
}
