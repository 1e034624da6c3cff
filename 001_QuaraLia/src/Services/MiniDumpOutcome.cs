namespace QuaraLia.Services;

/// <summary>What the UI-hang watchdog's mini-dump writer did.</summary>
public enum MiniDumpOutcome
{
    Written,
    /// <summary>Nothing was written: the folder or file could not be made, or dumps are not possible here.</summary>
    PreflightFailure,
    /// <summary>The native dump call ran and failed.</summary>
    Failed
}
