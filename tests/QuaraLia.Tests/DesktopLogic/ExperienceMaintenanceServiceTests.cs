using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>The maintenance pass ChatSessionViewModel starts: the similarity report over the library, then the
/// Analyzer run; here over a temp dir.</summary>
public sealed class ExperienceMaintenanceServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ql-maintenance-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private void WriteLibrary(string indexJson, params (string Id, string Text)[] cases)
    {
        var casesDir = Path.Combine(_dir, "memory", "experience", "cases");
        Directory.CreateDirectory(casesDir);
        File.WriteAllText(Path.Combine(_dir, "memory", "experience", "_index.json"), indexJson);
        foreach (var (id, text) in cases) File.WriteAllText(Path.Combine(casesDir, id + "-slug.md"), text);
    }

    [Fact]
    public void Similar_cases_are_reported_once_as_a_pair()
    {
        WriteLibrary("""[{"id":"case-001","trigger":"retry loop hides the real error http client"},{"id":"case-002","summary":"retry loop hides http client error"},{"id":"case-003"}]""",
            ("case-001", "retry loop hides the real error in the http client"),
            ("case-002", "retry loop hides the real error in the http client code"),
            ("case-003", "watering tomatoes on a schedule"));

        var report = ExperienceMaintenanceService.BuildSimilarityReport(new VectorMemoryService(), _dir);

        Assert.StartsWith("Pairwise similarity report (threshold >= 0.65):", report);
        Assert.Single(report.Split('\n'), l => l.StartsWith("- "));
        Assert.Contains("- case-001 ↔ case-002: similarity=", report);
    }

    [Theory]
    [InlineData(null, "No cases found.")]
    [InlineData("""{"id":"case-001"}""", "Invalid index.")]
    [InlineData("""[{"id":"case-001"}]""", "Too few cases for dedup analysis.")]
    public void A_library_without_two_indexed_cases_gets_a_one_line_answer(string? indexJson, string expected)
    {
        if (indexJson != null) WriteLibrary(indexJson);

        Assert.Equal(expected, ExperienceMaintenanceService.BuildSimilarityReport(new VectorMemoryService(), _dir));
    }

    [Fact]
    public void Without_a_working_directory_the_pass_reports_an_error_and_stays_idle()
    {
        using var service = new ExperienceMaintenanceService();
        string? error = null;
        service.OnError += e => error = e;

        service.StartMaintenance("", "", "[]", "");

        Assert.Equal("Maintenance: working directory not configured", error);
        Assert.False(service.IsActive);
    }
}
