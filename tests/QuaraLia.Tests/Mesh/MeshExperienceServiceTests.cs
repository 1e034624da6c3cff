using System.Reflection;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Experience;
using static QuaraLia.Tests.Mesh.MeshChatServiceTests;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshExperienceServiceTests : TempDirTest
{
    private const string Output = """
        MAINTENANCE_VERDICT: ACTIONS_NEEDED
        ===ACTIONS_START===
        [{"type":"merge","sourceCaseId":"case-002","targetCaseId":"case-001","content":"### Variant 2: retry","reason":"same"},
         {"type":"delete","sourceCaseId":"case-002","reason":"merged"},
         {"type":"add_rule","content":"Pin the SDK.","reason":"Build"}]
        ===ACTIONS_END===
        """;

    [Fact]
    public async Task Maintain_RunsASubChatAndAppliesItsActionsToTheLibrary()
    {
        var cases = ExperienceBriefs.CasesDir(Dir);
        Directory.CreateDirectory(cases);
        File.WriteAllText(Path.Combine(cases, "case-001-a.md"), "---\ntrigger: \"a\"\n---\n# A");
        File.WriteAllText(Path.Combine(cases, "case-002-b.md"), "---\ntrigger: \"b\"\n---\n# B");
        File.WriteAllText(ExperienceBriefs.IndexPath(Dir), """[{"id":"case-001"},{"id":"case-002"}]""");
        var backend = DispatchProxy.Create<ICliChatBackend, RecordingBackend>();
        var calls = ((RecordingBackend)(object)backend).Calls;
        var router = new MeshRouter();
        using var subChats = new MeshSubChatService(new MachineIdentity { MachineId = "m1" }, new MeshEventHub(),
            (_, _) => backend, new SubChatHistoryService(Path.Combine(Dir, "history"), new PlainSecretProtector()));
        new MeshExperienceService(subChats, _ => new Parent(Dir)).Register(router);
        var parentChatId = Guid.NewGuid().ToString();

        var started = Data(await Send(router, "experience.maintain", new { parentChatId }));
        ((Action<string>)calls.First(c => c.Method == "add_OnTextDelta").Args[0]!)(Output);
        ((Action<ResultData>)calls.First(c => c.Method == "add_OnCompleted").Args[0]!)(new ResultData(null, null, 0, 0, 0, 0, 0, 0, 0, 0, 0, false, null, null));
        var again = Data(await Send(router, "experience.maintain", new { parentChatId }));

        Assert.Equal("started", started.GetProperty("status").GetString());
        Assert.Equal("rate_limited", again.GetProperty("status").GetString());
        Assert.EndsWith("### Variant 2: retry" + Environment.NewLine, File.ReadAllText(Path.Combine(cases, "case-001-a.md")));
        Assert.False(File.Exists(Path.Combine(cases, "case-002-b.md")));
        Assert.Equal(["case-001"], JsonDocument.Parse(File.ReadAllText(ExperienceBriefs.IndexPath(Dir))).RootElement.EnumerateArray().Select(e => e.GetProperty("id").GetString()));
        Assert.Contains("## Build" + Environment.NewLine + "Pin the SDK.", File.ReadAllText(ExperienceBriefs.RulesPath(Dir)));
    }

    private sealed class Parent(string dir) : IContextReadSession
    {
        public IReadOnlyList<IContextMessage> ContextMessages => [];
        public string? RunningContextSummary => null;
        public int LastSummarizedIndex => 0;
        public string? WorkingDirectory => dir;
        public string? CurrentChatId => null;
    }
}
