namespace QuaraLia.Services;

/// <summary>Whether the UI-hang watchdog writes an episode minidump, or why it does not.</summary>
public enum UiHangDumpDecision
{
    Write,
    /// <summary>The minidump tier is switched off.</summary>
    Skipped,
    /// <summary>The private-memory probe failed.</summary>
    SkippedFailure,
    /// <summary>The process is at or above the private-memory ceiling.</summary>
    SkippedMemory,
    /// <summary>The previous attempt is more recent than the cooldown.</summary>
    SkippedCooldown,
}
