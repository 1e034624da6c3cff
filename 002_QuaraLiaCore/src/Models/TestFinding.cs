namespace QuaraLia.Core.Models;

/// <summary>One finding of a QA tester report: its type, severity, description and where it was seen.</summary>
public class TestFinding
{
    public string Type { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Description { get; set; } = "";
    public string Location { get; set; } = "";
}
