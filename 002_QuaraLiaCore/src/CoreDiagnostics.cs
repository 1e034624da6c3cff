namespace QuaraLia.Core;

/// <summary>
/// The diagnostics sink every part of Core logs through. The host (desktop or daemon) points
/// <see cref="Sink"/> at its own log; with no sink set, lines go to the debug output.
/// </summary>
public static class CoreDiagnostics
{
    private static long _phaseMarker;

    /// <summary>Receives each line as (category, message).</summary>
    public static Action<string, string>? Sink { get; set; }

    /// <summary>The signed-in user's email for diagnostics, installed by the host.</summary>
    public static Func<string?>? EmailProvider { get; set; }

    public static void Log(string category, string message)
    {
        var sink = Sink;
        if (sink != null)
        {
            try { sink(category, message); }
            catch { }
            return;
        }
        System.Diagnostics.Debug.WriteLine($"[{category}] {message}");
    }

    public static void LogError(string category, string message, Exception ex) =>
        Log(category, $"{message}: {ex}");

    /// <summary>Logs one step of a multi-step operation, so a hang shows the last step reached.</summary>
    public static void WriteBreadcrumb(string message) => Log("BREADCRUMB", message);

    /// <summary>A process-wide increasing number that tags breadcrumbs in order.</summary>
    public static long NextPhaseMarker() => Interlocked.Increment(ref _phaseMarker);
}
