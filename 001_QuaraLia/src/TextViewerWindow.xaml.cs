using System.Windows;

namespace QuaraLia
{
    // Generic read-only text viewer: a scrollable, monospace TextBox with Copy and Close buttons,
    // for long text that would be painful to select by hand.
    public partial class TextViewerWindow : Window
    {
        public TextViewerWindow(string title, string text)
        {
            InitializeComponent();
            // Null text shows as empty, so the size label reads "0 chars".
            text ??= string.Empty;
            Title = title;
            HeaderText.Text = title;
            // This counts UTF-16 characters with digit grouping, for example 12345 shows as
            // "12,345 chars".
            SizeText.Text = $"{text.Length:N0} chars";
            Viewer.Text = text;
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // A clipboard failure is ignored silently.
            try { Clipboard.SetText(Viewer.Text ?? string.Empty); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
