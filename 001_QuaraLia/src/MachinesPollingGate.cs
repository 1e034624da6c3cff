namespace QuaraLia;

// Pure decision for whether the main window should keep the background
// machine poll running: only while something can be seen.
public static class MachinesPollingGate
{
    public static bool ShouldPoll(bool isVisible) => isVisible;

    /// <summary>
    /// Minimized counts as not visible, so polling pauses even while isVisible is true.
    /// </summary>
    public static bool ShouldPoll(bool isVisible, bool isMinimized) => isVisible && !isMinimized;
}
