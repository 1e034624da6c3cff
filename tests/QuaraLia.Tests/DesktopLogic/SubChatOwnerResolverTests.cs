using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// TabHostViewModel.FindOwnerTab walks Tabs -> ChatSessions -> SubChatItems through Resolve.
public class SubChatOwnerResolverTests
{
    private sealed record Item(string Name);
    private sealed class Session { public List<Item> Items { get; } = new(); }
    private sealed class Tab { public List<Session> Sessions { get; } = new(); }

    [Fact]
    public void Finds_the_first_tab_and_session_holding_the_item_itself_not_an_equal_copy()
    {
        var target = new Item("review");
        var first = new Tab { Sessions = { new Session { Items = { new Item("review") } }, new Session { Items = { target } } } };
        var second = new Tab { Sessions = { new Session { Items = { target } } } };

        var (tab, session) = SubChatOwnerResolver.Resolve(new[] { first, second }, t => t.Sessions, s => s.Items, target);

        Assert.Same(first, tab);
        Assert.Same(first.Sessions[1], session);
        var missing = SubChatOwnerResolver.Resolve(new[] { first }, t => t.Sessions, s => s.Items, new Item("x"));
        Assert.Null(missing.Tab);
        Assert.Null(missing.Session);
    }
}
