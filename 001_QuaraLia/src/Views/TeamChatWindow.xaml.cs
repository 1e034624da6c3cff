using System.Windows;
using System.Windows.Input;
using QuaraLia.ViewModels;

namespace QuaraLia.Views;

/// <summary>The TeamChat, broken out into its own window. Its state lives on the
/// <see cref="TeamViewModel"/> it is bound to, so the window itself is just the view.</summary>
public partial class TeamChatWindow : Window
{
    public TeamChatWindow()
    {
        InitializeComponent();
    }

    // Ctrl+Enter = senden, Ctrl+Shift+Enter = Unterbrechen + senden.
    private void ExecutorInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Only Control must be present, and other modifiers held with it do not cancel the
        // shortcut.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
        if (DataContext is not TeamViewModel vm) return;

        // Shift picks interrupt-then-send, and otherwise the input is just sent.
        var cmd = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
            ? vm.InterruptExecutorCommand
            : vm.SendToExecutorCommand;
        if (cmd.CanExecute(null)) cmd.Execute(null);
        // The key is marked handled even when the command cannot run, so Ctrl+Enter never reaches
        // the text box.
        e.Handled = true;
    }
}
