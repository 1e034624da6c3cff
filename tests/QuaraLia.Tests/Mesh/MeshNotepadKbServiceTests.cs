using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

public sealed class MeshNotepadKbServiceTests : TempDirTest
{
    [Fact]
    public async Task NotepadSave_StoresTheNoteAndMarksOnlyANewOneUnread()
    {
        var store = new NotepadFileStore(Path.Combine(Dir, "notes"));
        var router = new MeshRouter();
        new MeshNotepadService(store).Register(router);

        await Send(router, "notepad.save", new { noteName = "ideas", content = "first" });
        store.MarkRead("ideas");
        await Send(router, "notepad.save", new { noteName = "ideas", content = "second" });

        var note = Data(await Send(router, "notepad.get", new { noteName = "ideas" }));
        var names = Data(await Send(router, "notepad.list")).GetProperty("names");
        Assert.Equal("second", note.GetProperty("content").GetString());
        Assert.Equal("ideas", Assert.Single(names.EnumerateArray()).GetString());
        Assert.False(store.IsUnread("ideas"));
    }

    [Theory]
    [InlineData("../escape")]
    [InlineData("CON")]
    public async Task NotepadGet_RefusesNamesThatAreNotPlainFileNames(string noteName)
    {
        var router = new MeshRouter();
        new MeshNotepadService(new NotepadFileStore(Path.Combine(Dir, "notes"))).Register(router);

        var result = await Send(router, "notepad.get", new { noteName });

        Assert.Equal(MeshErrorCodes.InvalidParams, result.Error!.Code);
    }

    [Fact]
    public async Task KbListAndGet_ServeTheArticlesForAnActiveSession()
    {
        var kbDir = Directory.CreateDirectory(Path.Combine(Dir, "kb")).FullName;
        File.WriteAllText(Path.Combine(kbDir, "git-flow.md"), "---\ntitle: Git flow\ntags: git, ci\n---\nRebase, never merge.");
        var router = new MeshRouter();
        new MeshKbService(id => id == "s1" ? Dir : null, new DevKbService(kbDir)).Register(router);

        var entry = Assert.Single(Data(await Send(router, "kb.list", new { sessionId = "s1" })).GetProperty("entries").EnumerateArray());
        var article = Data(await Send(router, "kb.get", new { sessionId = "s1", articleId = "git-flow" }));
        var noProject = Data(await Send(router, "kb.list", new { sessionId = "gone" }));

        Assert.Equal("Git flow", entry.GetProperty("title").GetString());
        Assert.Equal("Rebase, never merge.", article.GetProperty("content").GetString());
        Assert.Empty(noProject.GetProperty("entries").EnumerateArray());
    }
}
