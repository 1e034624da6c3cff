using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>The index lives under the process-wide state root, so these tests run one at a time.</summary>
[CollectionDefinition("DesktopLogicStateRoot", DisableParallelization = true)]
public sealed class DesktopLogicStateRootCollection { }

// Nothing in the desktop calls ShareLocalCopyIndex yet: opening a shared chat is to Resolve its
// grant's local copy and Record the copy it makes.
[Collection("DesktopLogicStateRoot")]
public sealed class ShareLocalCopyIndexTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-share-" + Guid.NewGuid().ToString("N"));
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ShareLocalCopyIndexTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void A_recorded_local_copy_is_resolved_for_its_grant_and_the_last_record_wins()
    {
        ShareLocalCopyIndex.Record(7, "chat-a");
        ShareLocalCopyIndex.Record(7, "chat-b");
        ShareLocalCopyIndex.Record(8, " ");

        Assert.Equal("chat-b", ShareLocalCopyIndex.Resolve(7));
        Assert.Null(ShareLocalCopyIndex.Resolve(8));
    }

    [Fact]
    public void A_corrupt_index_reads_as_empty_and_the_next_record_rewrites_it()
    {
        var file = Path.Combine(_dir, "QuaraLia", "share-local-copies.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ not json");

        Assert.Null(ShareLocalCopyIndex.Resolve(1));
        ShareLocalCopyIndex.Record(2, "chat-2");
        Assert.Equal("chat-2", ShareLocalCopyIndex.Resolve(2));
    }
}
