namespace QuaraLia.Models;

/// <summary>
/// A QA bug ticket as QaBugRegistryService stores it (one JSON file per bug): its id, status,
/// the fix attempts made on it and the cycle detection over them.
/// </summary>
public class BugTicket
{
    public string Id { get; set; } = "";
    public BugStatus Status { get; set; }
    public DateTime FoundDate { get; set; }
    public BugEnvironment Environment { get; set; } = new();
    public List<BugFixAttempt> FixAttempts { get; set; } = new();
    public BugCycleDetection? CycleDetection { get; set; }
}
