/*
 * Settable counters and flags for bug-fix attempts, escalations to CTO or user, being stuck, and
 * repeated hypotheses.
 */
namespace QuaraLia.Models;

public class BugCycleDetection
{
    public int TotalAttempts { get; set; }
    public bool EscalatedToCto { get; set; }
    public bool EscalatedToUser { get; set; }
    public bool IsStuck { get; set; }
    public List<string> RepeatedHypotheses { get; set; } = new();
}
