namespace QuaraLia.Core.Services;

/// <summary>What the review inactivity watchdog asks for on a poll.</summary>
public enum ReviewWatchdogAction { None, Nudge, Timeout }
