/*
 * Code-behind for a WPF user control whose content is declared in XAML.
 */
namespace QuaraLia.Views
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class ChatBriefPanel : UserControl
    {
        public ChatBriefPanel()
        {
            // Builds the elements declared in the XAML before the control is used.
            this.InitializeComponent();
        }
    }
}
