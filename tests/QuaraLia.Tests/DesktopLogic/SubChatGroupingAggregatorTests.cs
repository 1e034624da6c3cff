using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class SubChatGroupingAggregatorTests
{
    [Fact]
    public void Groups_follow_first_seen_parent_order_with_null_and_empty_sharing_a_bucket_and_case_kept_apart()
    {
        var items = new (int N, string? Parent)[] { (1, "a"), (2, null), (3, "a"), (4, ""), (5, "A") };

        var groups = SubChatGroupingAggregator.GroupByParent(items, i => i.Parent);

        Assert.Equal(new[] { new[] { 1, 3 }, new[] { 2, 4 }, new[] { 5 } },
            groups.Select(g => g.Select(i => i.N).ToArray()).ToArray());
        Assert.Empty(SubChatGroupingAggregator.GroupByParent(Array.Empty<string>(), s => s));
    }

    [Fact]
    public void Spans_multiple_projects_only_with_two_distinct_keys_null_counting_as_empty()
    {
        Assert.False(SubChatGroupingAggregator.SpansMultipleProjects(new[] { null, "", null }, s => s));
        Assert.True(SubChatGroupingAggregator.SpansMultipleProjects(new[] { "", "/p", "/p" }, s => s));
    }
}
