namespace QuaraLia.Core.Models;

/// <summary>Health figures of one installed version.</summary>
public class VersionHealthRecord
{
    public string Version { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    /// <summary>Minutes the version has run in total.</summary>
    public int TotalMinutes { get; set; }
    public int Launches { get; set; }
    public int FailedLaunches { get; set; }
    /// <summary>Minutes run since the last failed launch.</summary>
    public int MinutesSinceLastFailure { get; set; }
}
