namespace QuaraLia.Services;

/// <summary>What the UI-hang watchdog's mini-dump writer did.</summary>
public enum MiniDumpOutcome
{
    Written,
    PreflightFailure
}
