using System.IO;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Shared error-paths for best-effort persistence (JSON saves). Small state
/// files (settings, history) are often written from synchronous closing
/// paths, where an IO failure is expected to be TRANSIENT (e.g. a file
/// locked by a sync client). A failed save loses one save; an uncaught
/// exception there would abort the whole shutdown.
/// </summary>
internal static class SafeIo
{
    /// <summary>
    /// Run the supplied persistence action, swallow transient IO/auth failures
    /// with a diagnostic-log entry, and propagate all other exception types
    /// so genuine bugs still surface.
    /// Returns true on success, false on the swallowed-io path. Callers that
    /// need to know whether a save landed can read the return.
    /// </summary>
    /// <param name="action">Persistence callback. Should be the exact
    /// JSON/serialise/write call site.</param>
    /// <param name="logContext">Short label that prefixes the DiagnosticLog
    /// entry so log readers can tell which caller took the path.</param>
    internal static bool TryRun(Action action, string logContext)
    {
        // Only IOException and UnauthorizedAccessException count as transient. Because this is an
        // exception filter, any other type passes straight through without entering the catch.
        try
        {
            action();
            // True means the action returned without throwing. It does not mean anything about
            // what the action itself did.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Services.DiagnosticLogger.Log("PERSIST_WARN",
                $"{logContext}: transient IO error, skipping save: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        // All other exceptions (ArgumentException, NullReferenceException,
        // OutOfMemoryException, etc.) still propagate. Swallowing them would
        // mask programmer errors.
    }
}
