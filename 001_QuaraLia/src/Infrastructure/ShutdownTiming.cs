using System.Diagnostics;
using System.Threading;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Diagnostics helper for the shutdown path. Wraps a dispose/cleanup action,
/// measures wall-clock duration, and emits a tagged DiagnosticLogger entry so
/// shutdown hangs become attributable per-component instead of one opaque
/// interval from shutdown-start to process-exit.
///
/// Tags:
///   [OK]   — under 1 s, normal cleanup
///   [SLOW] — 1-5 s, suspicious
///   [HANG] — 5 s or more, almost certainly an orphan or a stuck IO handle
///
/// Exceptions thrown inside the action are caught, logged with [EX], and
/// swallowed — the caller's next timing still runs. One failing cleanup
/// never prevents the downstream ones from attempting shutdown.
/// </summary>
public static class ShutdownTiming
{
    /// <summary>
    /// Both thresholds are inclusive lower bounds. 999 ms is OK, 1000 ms is SLOW, and 5000 ms is
    /// HANG.
    /// </summary>
    private const long SlowThresholdMs = 1_000;
    private const long HangThresholdMs = 5_000;

    /// <summary>
    /// Logger-routing override. Defaults null (which routes through the real
    /// <see cref="Services.DiagnosticLogger.Log"/>). AsyncLocal is
    /// per-async-flow, so each flow that sets an override sees only its own
    /// and falls back to the real logger when none is set.
    /// </summary>
    internal static readonly AsyncLocal<Action<string, string>?> LogOverride = new();

    /// <summary>
    /// The category goes unchanged onto both the STARTING line and the result line.
    /// </summary>
    public static void Time(string category, string componentName, Action dispose)
    {
        // BEGIN lets a hang report "X STARTING… did not finish" so the last
        // visible log line tells the reader which call is wedged. Cheap.
        Log(category, componentName + " STARTING");

        var sw = Stopwatch.StartNew();
        long elapsedMs;
        string tag;
        try
        {
            dispose();
        }
        catch (Exception ex)
        {
            sw.Stop();
            // A failing action gets only this [EX] line with its elapsed time. It never gets an
            // OK/SLOW/HANG tag, and the exception does not reach the caller.
            Log(category, $"{componentName} [EX] {sw.ElapsedMilliseconds}ms: {ex.Message}");
            return;
        }
        sw.Stop();

        elapsedMs = sw.ElapsedMilliseconds;
        tag = elapsedMs >= HangThresholdMs ? "HANG"
            : elapsedMs >= SlowThresholdMs ? "SLOW"
            : "OK";
        Log(category, $"{componentName} [{tag}] {elapsedMs}ms");
    }

    private static void Log(string category, string message)
    {
        // Read the AsyncLocal once so the null check and the call see the same value. A set
        // override fully replaces the real logger.
        var hook = LogOverride.Value;
        if (hook != null) { hook(category, message); return; }
        Services.DiagnosticLogger.Log(category, message);
    }
}
