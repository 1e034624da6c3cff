namespace QuaraLia.Models;

/// <summary>State of a CLI background task.</summary>
public enum BackgroundTaskStatus
{
    Running,
    Completed,
    Failed
}
