namespace QuaraLia.Infrastructure;

/// <summary>
/// Declares that an app-owned modal dialog is up, for as long as the returned scope lives
/// (<c>using (AppModalScope.Enter()) window.ShowDialog();</c>). Nested dialogs count up and down;
/// <see cref="IsActive"/> is what the UI-hang watchdog's app-modal probe reads.
/// </summary>
public static class AppModalScope
{
    private static int _depth;

    /// <summary>True while at least one scope is open.</summary>
    public static bool IsActive => Volatile.Read(ref _depth) > 0;

    public static IDisposable Enter()
    {
        Interlocked.Increment(ref _depth);
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref _depth);
        }
    }
}
