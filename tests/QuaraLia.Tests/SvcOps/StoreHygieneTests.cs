using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

public sealed class StoreHygieneTests : IDisposable
{
    private readonly string _history = Path.Combine(Path.GetTempPath(), "ql-history-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_history, true); } catch { }
    }

    private void Write(string relative, int bytes)
    {
        var path = Path.Combine(_history, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public void AnalyzeCountsEachFileClassOnceAndListsOneOffBackups()
    {
        Write("c1.json", 10);
        Write("c2.dat", 20);
        Write("c3.idx", 3);
        Write("c2.dat.v3.bak", 5);
        Write("x.tmp", 1);
        Write("s1.chat/head.dat", 7);
        Write("s1.chat/seg-001.dat", 8);
        Write("s1.chat/seg-000.dat.migrated", 4);
        Write("s1.chat/notes/extra.txt", 2);
        Write("pre-headless-backup/old.json", 100);
        Write("forkbackup-20260703/a/b.json", 50);

        var service = new StoreHygieneService(null, _history);
        var report = service.Analyze();

        Assert.Equal(new StoreClassStat(2, 30), report.LiveMonolith);
        Assert.Equal(new StoreClassStat(1, 15), report.LiveSegmentedDir);
        Assert.Equal(new StoreClassStat(1, 5), report.BackupGeneration);
        Assert.Equal(new StoreClassStat(1, 4), report.MigratedRemnant);
        Assert.Equal(new StoreClassStat(2, 150), report.OwnerOneOff);
        Assert.Equal(new StoreClassStat(1, 2), report.Unknown);
        Assert.Equal(report.LiveMonolith.Bytes + 15 + 3 + 5 + 4 + 1 + 150 + 2, report.GrandTotal.Bytes);

        var oneOffs = service.ListOwnerOneOffDirs().OrderBy(d => d.FullPath).ToList();
        Assert.Equal(new[] { ("forkbackup-20260703", 50L, true), ("pre-headless-backup", 100L, false) },
            oneOffs.Select(d => (Path.GetFileName(d.FullPath), d.Bytes, d.Deletable)));
        Assert.Equal(0, new StoreHygieneService(null, Path.Combine(_history, "missing")).Analyze().GrandTotal.Count);
    }
}
