namespace QuaraLia.Services;

/// <summary>A non-pumping report: its phase, when the main window first failed the probe, and for how long.</summary>
public readonly record struct NonPumpingEvent(NonPumpingPhase Phase, DateTime SinceUtc, TimeSpan Duration);
