using System;

namespace QuaraLia.Core.Services;

/// <summary>
/// Adaptive interval policy for the CLI streaming render throttle.
///
/// Interactive prompts receive stream-json deltas instead of one blocking
/// JSON result. Every render re-parses the accumulated text and replaces the
/// chat body, so its cost grows with the accumulator length.
///
/// This policy keeps mid-turn renders ON and lets the interval adapt. The
/// target spacing between accepted renders is
///     <c>max(lastRenderMs × CostMultiplier, LengthArmMs(textLen))</c>,
/// clamped to <c>[MinIntervalMs, MaxIntervalMs]</c>; the returned wait is
/// that target minus the time already elapsed since the last accepted
/// render, never below zero. Renders stay frequent when cheap and are
/// spaced out as the text grows.
///
/// <c>textLen</c> is a look-ahead input: the last render cost is one render
/// stale, so driving the length arm off the text about to be rendered lets
/// the ramp engage on the same render that first sees the long text.
/// </summary>
internal static class StreamRenderThrottlePolicy
{
    /// <summary>
    /// Bounds of the target spacing between two accepted renders.
    /// </summary>
    internal const double MinIntervalMs = 100.0;
    internal const double MaxIntervalMs = 500.0;

    /// <summary>
    /// Multiplier on the observed cost of the last render.
    /// </summary>
    private const double CostMultiplier = 2.5;

    /// <summary>
    /// Text-length ladder. <c>≤ SHORT</c> stays at
    /// <see cref="MinIntervalMs"/>; the arm ramps linearly up to
    /// <see cref="MaxIntervalMs"/> at <c>≥ LONG</c>.
    /// </summary>
    private const int ShortTextLen = 2000;
    private const int LongTextLen = 20000;

    internal static double NextIntervalMs(
        double lastRenderMs,
        int textLen,
        double timeSinceLastRenderMs)
    {
        double target = TargetSpacingMs(lastRenderMs, textLen);
        double remaining = target - timeSinceLastRenderMs;
        // An overdue render gets 0 rather than a negative wait, so callers can render at once.
        return remaining < 0.0 ? 0.0 : remaining;
    }

    /// <summary>
    /// Pure target-spacing function for one render — exposed so unit
    /// tests can pin the adaptive cap in <c>[MinIntervalMs,
    /// MaxIntervalMs]</c> at every non-negative
    /// (<c>lastRenderMs</c>, <c>textLen</c>) pair.
    /// </summary>
    internal static double TargetSpacingMs(double lastRenderMs, int textLen)
    {
        // A zero or negative last cost, as before any render has been timed, adds nothing, so only
        // the length arm decides.
        double costTerm = lastRenderMs > 0.0 ? lastRenderMs * CostMultiplier : 0.0;
        double lengthTerm = LengthArmMs(textLen);
        double target = Math.Max(costTerm, lengthTerm);
        // The clamp is applied after the max, so even a very slow last render never spaces renders
        // past MaxIntervalMs.
        if (target < MinIntervalMs) return MinIntervalMs;
        if (target > MaxIntervalMs) return MaxIntervalMs;
        return target;
    }

    private static double LengthArmMs(int textLen)
    {
        // A negative or zero length also lands here, at the minimum.
        if (textLen <= ShortTextLen) return MinIntervalMs;
        if (textLen >= LongTextLen) return MaxIntervalMs;
        // The cast keeps this from being integer division. For example, 11000 gives 9000 / 18000 =
        // 0.5, which maps to 100 + 0.5 × 400 = 300 ms.
        double frac = (textLen - ShortTextLen) / (double)(LongTextLen - ShortTextLen);
        return MinIntervalMs + frac * (MaxIntervalMs - MinIntervalMs);
    }
}
