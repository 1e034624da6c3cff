using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcChat;

public class InstructionsServiceTests
{
    [Fact]
    public void EnsureSections_AddEachOnceAndKeepTheGivenPrompt()
    {
        var once = InstructionsService.EnsureMailboxAndStorageInSystemPrompt(
            InstructionsService.EnsureSystemInstructionInSystemPrompt("Be terse."));
        var twice = InstructionsService.EnsureMailboxAndStorageInSystemPrompt(
            InstructionsService.EnsureSystemInstructionInSystemPrompt(once));

        Assert.StartsWith("Be terse.", once);
        Assert.Contains("iml-api mail.", once);
        Assert.Equal(once, twice);
    }

    [Fact]
    public void DuplicateBlocks_AreFoundAndRemovedFromTheProjectFile()
    {
        var svc = new InstructionsService();
        const string global = "# Style\nUse tabs.\n\n# Tests\nRun them.\n";
        const string project = "Intro line\n# Style\nUse tabs.\n# Build\nmake all\n";

        var dups = svc.FindDuplicateBlocks(global, project);

        Assert.Equal(new[] { "# Style" }, dups);
        Assert.Equal("Intro line\n# Build\nmake all\n", svc.RemoveDuplicateBlocks(project, dups));
        Assert.Null(svc.RemoveDuplicateBlocks("# Style\nUse tabs.\n", dups));
    }
}
