/*
 * Contract for running delegates on a UI thread: posted, awaited, blocking or time-limited, plus a
 * thread-access check.
 */
namespace QuaraLia.Core.Abstractions;

public interface IUiDispatcher
{
    void Post(Action action);
    Task InvokeAsync(Action action);
    Task<T> InvokeAsync<T>(Func<T> func);
    void Invoke(Action action);
    T Invoke<T>(Func<T> func);
    bool TryInvoke(Action action, TimeSpan timeout);
    bool CheckAccess();
    bool IsAvailable { get; }
}
