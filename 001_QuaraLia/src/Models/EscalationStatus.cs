namespace QuaraLia.Models;

/// <summary>The state of an escalation packet and of the decision on it.</summary>
public enum EscalationStatus
{
    Pending,
    Accepted,
    Refused,
    Cancelled
}
