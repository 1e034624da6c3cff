using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services;

/// <summary>
/// A dispatcher for code with no UI thread (reports, the headless host): every action runs at
/// once on the calling thread.
/// </summary>
public sealed class ImmediateUiDispatcher : IUiDispatcher
{
    public void Post(Action action) => action();

    public Task InvokeAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    public Task<T> InvokeAsync<T>(Func<T> func) => Task.FromResult(func());

    public void Invoke(Action action) => action();

    public T Invoke<T>(Func<T> func) => func();

    public bool TryInvoke(Action action, TimeSpan timeout)
    {
        action();
        return true;
    }

    public bool CheckAccess() => true;

    public bool IsAvailable => true;
}
