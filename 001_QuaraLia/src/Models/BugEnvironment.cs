/*
 * Holds bug-report environment details, defaulting to a desktop device on Windows with other text
 * empty.
 */
namespace QuaraLia.Models;

public class BugEnvironment
{
    public string Device { get; set; } = "desktop";
    public string Resolution { get; set; } = "";
    public string Browser { get; set; } = "";
    public string Os { get; set; } = "windows";
    public string Url { get; set; } = "";
    public bool IsDeployed { get; set; }
}
