namespace QuaraLia.Core.Services;

/// <summary>
/// Decides whether a per-tick [RENDER] instrumentation line should be logged.
/// Lines matter when they're slow (≥ floor) OR every Nth tick on an actively
/// streaming chat. Idle ticks (no new content, sessions back at 0) skip
/// without logging to avoid the ~67 K-lines/day volume that drove 50 MB
/// per-process logs.
/// </summary>
internal static class RenderInstrumentationPolicy
{
    internal static bool ShouldLog(
        bool isStreaming,
        double elapsedMs,
        int textLen,
        int tickCount,
        double floorMs,
        int sampleEvery)
    {
        if (!isStreaming)
            return false;
        if (elapsedMs >= floorMs)
            return true;
        // A sampleEvery of zero or less turns sampling off, and tick 0 is excluded because 0 % N
        // is 0. Example: sampleEvery 50 samples ticks 50, 100 and 150.
        if (sampleEvery > 0 && tickCount > 0 && tickCount % sampleEvery == 0)
            return true;
        return false;
    }
}
