using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.Tests.Desktop;

public class DiffTests
{
    [Fact]
    public void LineDiff_ChangedMiddleLine_KeepsContextAndNumbersBothSides()
    {
        var diff = DiffService.ComputeDiff("a\nb\nc", "a\nX\nc");

        Assert.Equal(new[]
        {
            new DiffLine(DiffLineType.Context, "a", 1, 1),
            new DiffLine(DiffLineType.Removed, "b", 2, null),
            new DiffLine(DiffLineType.Added, "X", null, 2),
            new DiffLine(DiffLineType.Context, "c", 3, 3),
        }, diff);
    }

    [Fact]
    public void LineDiff_CrlfAndLfOfSameText_AreAllContext()
    {
        var diff = DiffService.ComputeDiff("a\r\nb", "a\nb");

        Assert.All(diff, l => Assert.Equal(DiffLineType.Context, l.Type));
    }

    [Fact]
    public void WordDiff_ReplacedWord_MergesEqualRunsAroundIt()
    {
        var diff = TextDiff.ComputeWordDiff("the quick fox", "the slow fox");

        Assert.Equal(new[]
        {
            new DiffSegment("the ", DiffKind.Equal),
            new DiffSegment("quick", DiffKind.Removed),
            new DiffSegment("slow", DiffKind.Added),
            new DiffSegment(" fox", DiffKind.Equal),
        }, diff);
    }

    [Fact]
    public void WordDiff_IdenticalTexts_GiveNoSegments()
    {
        Assert.Empty(TextDiff.ComputeWordDiff("same text", "same text"));
    }
}
