using System.Windows.Input;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Synchronous implementation of ICommand over an action and an optional predicate.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    /// <summary>Creates a command whose action takes the command parameter.</summary>
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>Creates a command whose action takes no parameter.</summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(WrapExecute(execute), canExecute != null ? _ => canExecute() : null)
    {
    }

    private static Action<object?> WrapExecute(Action execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        return _ => execute();
    }

    /// <summary>Delegates to CommandManager.RequerySuggested, as AsyncRelayCommand does.</summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>Asks WPF to re-evaluate CanExecute.</summary>
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
