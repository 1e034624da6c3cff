using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Base class for view models: raises PropertyChanged and sets backing fields.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raises PropertyChanged for the given property (the caller's name by default).</summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    // The thread and synchronization context the view model was created on (the UI thread for
    // view models the views create).
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;

    /// <summary>
    /// Runs the action on the thread the view model was created on: at once when already on it
    /// (or when it had no synchronization context), otherwise posted to that context.
    /// </summary>
    protected void RunOnUI(Action action)
    {
        var ui = _uiContext;
        if (ui == null || Environment.CurrentManagedThreadId == _uiThreadId) action();
        else ui.Post(_ => action(), null);
    }

    /// <summary>
    /// Sets the field and raises PropertyChanged when the value changes.
    /// Returns true when the value changed.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
