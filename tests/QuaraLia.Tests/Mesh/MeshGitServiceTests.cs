using System.Diagnostics;
using QuaraLia.Core.Mesh;
using static QuaraLia.Tests.Mesh.MeshRouterTests;

namespace QuaraLia.Tests.Mesh;

/// <summary>project.clone / preflight / sync against real repositories in a temp folder (local remote).</summary>
public sealed class MeshGitServiceTests : TempDirTest
{
    private readonly MeshRouter _router = new();
    private readonly string _origin;
    private readonly string _work;
    private readonly string _target;

    public MeshGitServiceTests()
    {
        new MeshGitService().Register(_router);
        _origin = Path.Combine(Dir, "origin.git");
        _work = Path.Combine(Dir, "work");
        _target = Path.Combine(Dir, "target");
        Git(Dir, "init", "--bare", "-b", "main", _origin);
        Git(Dir, "clone", _origin, _work);
        Commit(_work, "a.txt");
        Git(_work, "push", "origin", "HEAD:main");
    }

    [Fact]
    public async Task Clone_ThenPreflight_ReadsAReadyRepository()
    {
        var clone = Data(await Send(_router, "project.clone", new { targetPath = _target, remoteUrl = _origin }));
        var preflight = Data(await Send(_router, "project.preflight", new { projectPath = _target }));

        Assert.Equal("Cloned", clone.GetProperty("outcome").GetString());
        Assert.True(File.Exists(Path.Combine(_target, "a.txt")));
        Assert.Equal("Ready", preflight.GetProperty("verdict").GetString());
        Assert.Equal("main", preflight.GetProperty("branch").GetString());
        Assert.Equal("ok", preflight.GetProperty("fetch").GetString());
        Assert.Equal(0, preflight.GetProperty("incomingCount").GetInt32());
    }

    [Fact]
    public async Task BehindUpstream_IsStale_SyncRebasesIt_DirtyIsRefused()
    {
        Git(Dir, "clone", _origin, _target);
        Commit(_work, "b.txt");
        Git(_work, "push", "origin", "HEAD:main");

        var stale = Data(await Send(_router, "project.preflight", new { projectPath = _target }));
        var sync = Data(await Send(_router, "project.sync", new { projectPath = _target }));
        File.WriteAllText(Path.Combine(_target, "a.txt"), "changed");
        var dirty = Data(await Send(_router, "project.sync", new { projectPath = _target }));

        Assert.Equal("Stale", stale.GetProperty("verdict").GetString());
        Assert.Equal(1, stale.GetProperty("incomingCount").GetInt32());
        Assert.Equal("Synced", sync.GetProperty("outcome").GetString());
        Assert.True(File.Exists(Path.Combine(_target, "b.txt")));
        Assert.Equal("Refused", dirty.GetProperty("outcome").GetString());
        Assert.Equal("Dirty", dirty.GetProperty("verdict").GetString());
    }

    private static void Commit(string repo, string file)
    {
        File.WriteAllText(Path.Combine(repo, file), file);
        Git(repo, "add", file);
        Git(repo, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-m", file);
    }

    private static void Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"git {string.Join(' ', args)}: {err}");
    }
}
