namespace QuaraLia.Core.Models;

public enum CliBackgroundTaskKind
{
    Subagent,
    BackgroundScript,
    DetachedProcess
}
