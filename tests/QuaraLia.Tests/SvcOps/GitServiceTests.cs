using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class GitServiceTests : IDisposable
{
    private readonly string _repo = Path.Combine(Path.GetTempPath(), "ql-git-" + Guid.NewGuid().ToString("N"));
    private readonly GitService _git = new();

    public GitServiceTests() => Directory.CreateDirectory(_repo);

    public void Dispose()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(_repo, "*", SearchOption.AllDirectories))
                File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(_repo, true);
        }
        catch { }
    }

    private async Task InitAsync()
    {
        Assert.True((await _git.InitRepositoryAsync(_repo)).Success);
        await _git.RunGitFullAsync(new[] { "config", "user.name", "Test" }, _repo);
        await _git.RunGitFullAsync(new[] { "config", "user.email", "test@example.invalid" }, _repo);
        await _git.RunGitFullAsync(new[] { "config", "commit.gpgsign", "false" }, _repo);
    }

    [Fact]
    public async Task StageAllAndCommitThroughTheRepoOpsSeam()
    {
        await InitAsync();
        File.WriteAllText(Path.Combine(_repo, "a.txt"), "one\n");
        Directory.CreateDirectory(Path.Combine(_repo, "sub"));
        File.WriteAllText(Path.Combine(_repo, "sub", "b.txt"), "two\n");
        IRepoGitOps ops = new GitServiceRepoGitOps(_git);

        var untracked = await _git.GetChangedFilesWithStatusAsync(_repo);
        Assert.All(untracked, f => Assert.Equal(("?", false), (f.DisplayStatus, f.IsStaged)));
        Assert.Equal(2, untracked.Count);

        Assert.Equal(0, await ops.StageAllAsync(_repo, default));
        var staged = await _git.GetChangedFilesWithStatusAsync(_repo);
        Assert.Equal(new[] { "a.txt", "sub/b.txt" }, staged.Select(f => f.RelativePath).OrderBy(p => p));
        Assert.All(staged, f => Assert.Equal(("A", true), (f.DisplayStatus, f.IsStaged)));
        Assert.Contains("+two", await ops.GetStagedDiffAsync(_repo, default));

        var (committed, hash) = await ops.CommitAsync(_repo, "First commit\n\nbody line", default);
        Assert.True(committed);
        Assert.False(await _git.HasUncommittedChangesAsync(_repo));
        var log = await _git.GetCommitsAsync(_repo, "HEAD");
        Assert.Equal(("First commit", "body line"), (log.Single().Subject, log.Single().Body));
        Assert.StartsWith(hash, log.Single().Hash);
        Assert.Equal(new[] { "A a.txt", "A sub/b.txt" },
            (await _git.GetCommitFilesAsync(_repo, hash)).Select(f => f.Status + " " + f.FilePath).OrderBy(s => s));

        Assert.False((await ops.CommitAsync(_repo, "nothing staged", default)).Committed);
    }

    [Fact]
    public async Task StatusSplitsStagedAndUnstagedHalvesOfOneFile()
    {
        await InitAsync();
        var a = Path.Combine(_repo, "a.txt");
        File.WriteAllText(a, "one\n");
        File.WriteAllText(Path.Combine(_repo, "keep.txt"), "keep\n");
        Assert.True((await _git.CommitFilesAsync(new List<string> { "a.txt", "keep.txt" }, "init", _repo)).Success);

        File.WriteAllText(a, "two\n");
        Assert.Equal(0, await _git.StageFilesAsync(new List<string> { "a.txt" }, _repo));
        File.WriteAllText(a, "three\n");
        File.Delete(Path.Combine(_repo, "keep.txt"));

        var changes = await _git.GetChangedFilesWithStatusAsync(_repo);
        Assert.Equal(new[] { "a.txt M True", "a.txt M False", "keep.txt D False" },
            changes.Select(c => $"{c.RelativePath} {c.DisplayStatus} {c.IsStaged}"));
        Assert.Equal(new[] { "a.txt", "keep.txt" }, await _git.GetDirtyFilePathsAsync(_repo));
        var notARepo = Directory.CreateTempSubdirectory("ql-norepo-");
        Assert.Null(await _git.GetDirtyFilePathsAsync(notARepo.FullName));
        notARepo.Delete();
        var (branch, dirty, _) = await _git.GetStatusAsync(_repo);
        Assert.False(string.IsNullOrEmpty(branch));
        Assert.Equal(2, dirty);

        var (ok, detail) = await _git.CommitFilesAsync(new List<string> { "a.txt" }, "only a", _repo);
        Assert.True(ok, detail);
        Assert.Equal(new[] { "keep.txt D False" },
            (await _git.GetChangedFilesWithStatusAsync(_repo)).Select(c => $"{c.RelativePath} {c.DisplayStatus} {c.IsStaged}"));

        File.WriteAllText(Path.Combine(_repo, "é.txt"), "é\n");
        Assert.True((await _git.CommitFilesAsync(new List<string> { "é.txt" }, "accent", _repo)).Success);
        var accented = (await _git.GetCommitsAsync(_repo, "HEAD")).First().Hash;
        Assert.Equal(new[] { "A é.txt" }, (await _git.GetCommitFilesAsync(_repo, accented)).Select(f => f.Status + " " + f.FilePath));
    }
}
