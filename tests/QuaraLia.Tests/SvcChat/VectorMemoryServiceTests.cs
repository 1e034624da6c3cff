using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Experience;

namespace QuaraLia.Tests.SvcChat;

public class VectorMemoryServiceTests
{
    [Fact]
    public async Task Search_RanksTheCaseThatSharesTheQueryTermsFirst_ByItsCaseId_AndSkipsOtherSourceTypes()
    {
        var project = Path.Combine(Path.GetTempPath(), "vm-" + Guid.NewGuid().ToString("N"));
        var cases = ExperienceBriefs.CasesDir(project);
        Directory.CreateDirectory(cases);
        try
        {
            File.WriteAllText(Path.Combine(cases, "case-001-nuget-restore.md"), "The build failed because the nuget restore timed out.");
            File.WriteAllText(Path.Combine(cases, "case-002-relay-flake.md"), "A flaky websocket test on the relay link.");
            var memory = new VectorMemoryService();
            await memory.InitializeAsync();
            memory.IndexExperienceCases(project);

            var hits = memory.Search(project, "nuget restore failed", 10, "experience");

            Assert.True(memory.IsAvailable);
            Assert.Equal("case-001", Assert.Single(hits).SourceId);
            Assert.Empty(memory.Search(project, "nuget restore failed", 10, "notes"));
        }
        finally { Directory.Delete(project, true); }
    }
}
