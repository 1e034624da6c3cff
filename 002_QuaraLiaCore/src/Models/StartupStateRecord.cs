namespace QuaraLia.Core.Models;

/// <summary>
/// The startup-state file one launch writes as it moves through its phases ("starting",
/// "running", "failed" ...), with what the launch before it reached.
/// </summary>
public class StartupStateRecord
{
    public string Version { get; set; } = "";
    public int Pid { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime ProcessStartUtc { get; set; }
    public DateTime PhaseEnteredUtc { get; set; }
    public string Phase { get; set; } = "";
    public bool ReachedRunning { get; set; }
    public bool StartupCompleted { get; set; }
    public string? Error { get; set; }
    public string? PreviousPhase { get; set; }
    public bool PreviousReachedRunning { get; set; }
    public bool PreviousStartupCompleted { get; set; }
}
