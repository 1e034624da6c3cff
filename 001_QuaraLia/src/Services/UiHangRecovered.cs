namespace QuaraLia.Services;

/// <summary>The end of a declared hang: the last acknowledgement before it, when the heartbeat came back, and the gap.</summary>
public readonly record struct UiHangRecovered(DateTime LastAckUtc, DateTime RecoveredUtc, TimeSpan Duration);
