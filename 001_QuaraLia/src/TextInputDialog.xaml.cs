using System.Windows;

namespace QuaraLia;

/// <summary>Asks for one line of text; <see cref="InputText"/> holds it after OK.</summary>
public partial class TextInputDialog : Window
{
    public TextInputDialog(string title, string prompt, string initialText = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initialText;
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    public string InputText => InputBox.Text;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
