/*
 * Edits optional instruction text. OK turns blank or whitespace-only text into a null
 * Instructions, and Cancel leaves Instructions null.
 */
using System.Windows;

namespace QuaraLia.Views;

/// <summary>
/// Edit dialog for a handoff's standalone instructions.
/// Clearing the text leaves Instructions null.
/// </summary>
public partial class EditHandoffInstructionsWindow : Window
{
    public string? Instructions { get; private set; }

    public EditHandoffInstructionsWindow(string? current)
    {
        InitializeComponent();
        InstructionsBox.Text = current ?? "";
        // Focusing on Loaded puts the caret after the existing text, so typing continues it.
        Loaded += (_, _) =>
        {
            InstructionsBox.Focus();
            InstructionsBox.CaretIndex = InstructionsBox.Text.Length;
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var text = InstructionsBox.Text;
        // Non-blank text is kept as typed, including any surrounding whitespace.
        Instructions = string.IsNullOrWhiteSpace(text) ? null : text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
