using System.Windows.Input;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Async-aware implementation of ICommand that awaits async delegates, tracks
/// re-entrancy (blocks concurrent execution), and logs exceptions to the diagnostic log.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    /// <summary>
    /// Set only inside Execute. While it is true, CanExecute reports false and a second Execute
    /// returns at once.
    /// </summary>
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isExecuting;

    /// <summary>
    /// Creates an async command with an async execution delegate.
    /// </summary>
    /// <param name="execute">The async action to execute.</param>
    /// <param name="canExecute">Optional predicate to determine if the command can execute.</param>
    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Creates an async command where the execution delegate takes no parameter.
    /// </summary>
    /// <param name="execute">The async action to execute.</param>
    /// <param name="canExecute">Optional predicate to determine if the command can execute.</param>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(WrapExecute(execute), canExecute != null ? _ => canExecute() : null)
    {
    }

    /// <summary>
    /// The null check happens here because the chained constructor would only ever see the non-null
    /// wrapper lambda.
    /// </summary>
    private static Func<object?, Task> WrapExecute(Func<Task> execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        return _ => execute();
    }

    /// <summary>
    /// Raised when the command's ability to execute changes.
    /// Delegates to CommandManager.RequerySuggested for automatic WPF eval.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        // There is no private invocation list. WPF re-queries CanExecute whenever CommandManager
        // suggests it, and CommandManager holds these handlers weakly.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Returns true if the command can execute (not currently executing and
    /// the optional predicate passes).
    /// </summary>
    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);
    }

    /// <summary>
    /// Executes the async command. Prevents concurrent execution (re-entrancy guard).
    /// Exceptions are caught and logged to the diagnostic log. CanExecuteChanged is
    /// raised after execution completes (whether success or failure).
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Re-entrancy guard: block concurrent execution of the same command
        if (_isExecuting) return;
        _isExecuting = true;
        // Ask WPF to re-query right away so bound controls disable while the task runs.
        CommandManager.InvalidateRequerySuggested();

        try
        {
            // Execute is async void, so the catch below is what keeps a faulted task from reaching
            // the synchronization context.
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            // Log full exception text (type, message, stack trace, inner exceptions),
            // truncated to 4K so a pathological exception can't bloat the log.
            string errMsg = ex.ToString();
            // For example, a 10,000-character trace keeps its first 4,000 characters plus the
            // marker.
            if (errMsg.Length > 4000)
                errMsg = errMsg[..4000] + "\n... (truncated)";
            Services.DiagnosticLogger.Log("ASYNC_CMD_ERROR", errMsg);
        }
        finally
        {
            // Reset in finally so a failing command does not stay disabled.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Manually raises CanExecuteChanged to re-evaluate the command's enabled state.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        CommandManager.InvalidateRequerySuggested();
    }
}
