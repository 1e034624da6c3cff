namespace QuaraLia.Core.Services;

/// <summary>
/// Turns a macOS privacy (TCC) refusal into a clear permission error: Accessibility for System
/// Events scripting, Screen Recording for screencapture.
/// </summary>
internal static class MacPermissionGuard
{
    /// <summary>osascript error -1719 / -25211, or "not allowed assistive access", mean Accessibility is not granted.</summary>
    internal static void ThrowIfAccessibilityDenied(MacProcessResult result)
    {
        var err = result.Stderr;
        if (err.Contains("-1719", StringComparison.Ordinal) || err.Contains("-25211", StringComparison.Ordinal)
            || err.Contains("assistive access", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(
                "macOS Accessibility permission is not granted to QuaraLia. Enable it in System Settings › Privacy & Security › Accessibility.");
    }

    /// <summary>
    /// Without Screen Recording, screencapture fails or writes no file for a window capture, and a
    /// whole-screen capture yields only the wallpaper (a tiny file is not judged here: sizes vary).
    /// </summary>
    internal static void ThrowIfScreenRecordingDenied(MacProcessResult result, bool wroteFile, long fileSize, bool wholeScreen)
    {
        var err = result.Stderr;
        var denied = err.Contains("screen recording", StringComparison.OrdinalIgnoreCase)
            || err.Contains("not authorized", StringComparison.OrdinalIgnoreCase)
            || (!wholeScreen && result.ExitCode != 0 && !wroteFile && err.Contains("could not create image", StringComparison.OrdinalIgnoreCase));
        if (denied)
            throw new UnauthorizedAccessException(
                "macOS Screen Recording permission is not granted to QuaraLia. Enable it in System Settings › Privacy & Security › Screen Recording.");
    }
}
