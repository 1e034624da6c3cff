/*
 * Holds how to build, test and serve a project: optional commands, dev server port, key URLs,
 * viewports and notes, plus when it was last updated.
 */
namespace QuaraLia.Core.Models;

public class TestSuite
{
    public string? ProjectType { get; set; }
    public string? BuildCommand { get; set; }
    public string? TestCommand { get; set; }
    public string? DevServerCommand { get; set; }
    public int? DevServerPort { get; set; }
    /// <summary>
    /// These lists default to null, not empty, so readers must check for null.
    /// </summary>
    public List<string>? KeyUrls { get; set; }
    public List<string>? Viewports { get; set; }
    public string? Notes { get; set; }
    public DateTime LastUpdated { get; set; }
}
