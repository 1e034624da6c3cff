namespace QuaraLia.Models;

/// <summary>How serious a reputation incident is.</summary>
public enum IncidentSeverity
{
    High,
    Critical
}
