/*
 * Implements IUiDispatcher on top of the current WPF Application's dispatcher. The dispatcher is
 * looked up again on every call, so behaviour follows application startup and shutdown. When no
 * Application exists, each method runs the delegate inline on the calling thread, but failures are
 * handled differently: Post swallows exceptions, the InvokeAsync overloads return a faulted task,
 * and the synchronous methods let exceptions propagate to the caller.
 */
using System.Windows;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Infrastructure;

/// <summary>
/// WPF implementation of IUiDispatcher
/// Wraps Application.Current.Dispatcher for UI thread invocation
/// </summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // No dispatcher available - run directly (tests/shutdown)
            try { action(); } catch { }
            return;
        }

        // BeginInvoke queues the action and returns at once, so any exception it throws surfaces
        // on the UI thread, not to the caller.
        dispatcher.BeginInvoke(action);
    }

    public Task InvokeAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        // The returned task completes once the action has run on the UI thread, and it carries any
        // exception the action throws.
        return dispatcher.InvokeAsync(action).Task;
    }

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        return dispatcher.InvokeAsync(func).Task;
    }

    /// <summary>
    /// Blocks the caller until the action finishes on the UI thread.
    /// </summary>
    public void Invoke(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    public T Invoke<T>(Func<T> func)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return func();
        }

        return dispatcher.Invoke(func);
    }

    public bool TryInvoke(Action action, TimeSpan timeout)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            action();
            return true;
        }

        try
        {
            // The timeout bounds how long the caller waits. A TimeoutException becomes false,
            // while any other exception from the action still propagates.
            dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.Normal, CancellationToken.None, timeout);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    public bool CheckAccess()
    {
        // With no Application, the null-coalescing default returns true, so callers run the work
        // directly.
        return Application.Current?.Dispatcher.CheckAccess() ?? true; // If no dispatcher, assume we're on the right thread
    }

    public bool IsAvailable
    {
        get
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Returns false once shutdown has begun, even though the dispatcher object still
            // exists.
            return dispatcher != null && !dispatcher.HasShutdownStarted;
        }
    }
}
