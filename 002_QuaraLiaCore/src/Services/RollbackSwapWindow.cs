namespace QuaraLia.Core.Services;

/// <summary>
/// The single definition of "a rollback swap is in flight". Consumers that must not
/// delete or schedule-over a live swap share this predicate.
/// </summary>
public static class RollbackSwapWindow
{
    /// <summary>
    /// How recent a rollback artifact's last write must be to count as "a swap of ours is
    /// still in flight".
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Marker file whose last write time signals a macOS rollback swap in flight.
    /// </summary>
    public const string MacInFlightMarkerName = "rollback-inflight";

    /// <summary>
    /// True when <c>rollback.cmd</c> or the macOS marker (<see cref="MacInFlightMarkerName"/>)
    /// in <paramref name="updatesDir"/> was last written within <see cref="Window"/> of
    /// <paramref name="nowUtc"/>, or its timestamp is UNREADABLE (see
    /// <see cref="MarkerIsFresh"/>). A missing path is absence, not unknown.
    /// </summary>
    public static bool SwapIsInFlight(string updatesDir, DateTime nowUtc)
    {
        // A blank directory means nothing is in flight, and no file is checked.
        if (string.IsNullOrWhiteSpace(updatesDir))
            return false;

        // Either marker alone is enough to report a swap in flight.
        return MarkerIsFresh(Path.Combine(updatesDir, "rollback.cmd"), nowUtc)
            || MarkerIsFresh(Path.Combine(updatesDir, MacInFlightMarkerName), nowUtc);
    }

    /// <summary>
    /// True when <paramref name="path"/>'s last write time is within <see cref="Window"/> of
    /// <paramref name="nowUtc"/>, OR cannot be read.
    ///
    /// - An UNREADABLE timestamp counts as IN FLIGHT: the only safe reading of
    ///   "cannot tell" is "assume a swap".
    /// - A genuinely ABSENT file counts as NOT in flight.
    /// </summary>
    private static bool MarkerIsFresh(string path, DateTime nowUtc)
    {
        DateTime modifiedUtc;
        try
        {
            if (!File.Exists(path))
                return false;
            modifiedUtc = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(
                "ROLLBACK_SWAP",
                $"{Path.GetFileName(path)} timestamp unreadable ({ex.GetType().Name}); " +
                "reading it as a swap IN FLIGHT this pass (callers defer: extract-cache " +
                "eviction on Windows, the rollback launch on a macOS node)");
            return true;
        }

        // A write 90 s ago is in flight, and one 120 s ago is not. A timestamp in the future gives
        // a negative difference and also counts as in flight.
        return nowUtc - modifiedUtc < Window;
    }
}
