namespace QuaraLia.Core.Services;

/// <summary>One launch in the launch-history ring.</summary>
public class LaunchHistoryRecord
{
    public Guid LaunchId { get; set; }
    public string Version { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public int Pid { get; set; }
    /// <summary>Set once the launch ran past the short-session threshold.</summary>
    public DateTime? SurvivedUtc { get; set; }
    /// <summary>The launch was stopped from outside (not a crash).</summary>
    public bool Bounced { get; set; }
}
