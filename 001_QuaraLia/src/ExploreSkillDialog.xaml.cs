/*
 * Modal text prompt: Send stores the trimmed input in UserInput and closes with a true result, and
 * Cancel closes with false.
 */
using System.Windows;

namespace QuaraLia;

public partial class ExploreSkillDialog : Window
{
    public string UserInput { get; private set; }

    public ExploreSkillDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => InputBox.Focus();
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var input = InputBox.Text?.Trim();
        // Blank or whitespace-only text keeps the dialog open and leaves UserInput unset.
        if (string.IsNullOrEmpty(input))
            return;

        UserInput = input;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
