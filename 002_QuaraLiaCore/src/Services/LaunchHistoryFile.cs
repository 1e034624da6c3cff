namespace QuaraLia.Core.Services;

/// <summary>The launch-history JSON file.</summary>
public class LaunchHistoryFile
{
    public List<LaunchHistoryRecord> Launches { get; set; } = new();
}
