using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>The reconcile tick TabHostViewModel builds: each visible tab's chat re-reads its stored history.</summary>
public class GuiReconcileCoordinatorTests
{
    private sealed class Chat(bool fails = false) : IReconcileTarget
    {
        public int Runs;

        public Task ReconcileFromCanonAsync()
        {
            Runs++;
            return fails ? Task.FromException(new IOException("store locked")) : Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Every_visible_chat_is_reconciled_even_after_one_fails()
    {
        var chats = new[] { new Chat(), new Chat(fails: true), new Chat() };
        var coordinator = new GuiReconcileCoordinator(() => chats, () => chats[0], body => body());

        await coordinator.ReconcileVisibleTabsAsync("periodic");

        Assert.All(chats, c => Assert.Equal(1, c.Runs));
    }

    [Fact]
    public async Task A_marshal_that_throws_completes_quietly_and_reconciles_nothing()
    {
        var active = new Chat();
        var coordinator = new GuiReconcileCoordinator(() => [active], () => active,
            _ => throw new InvalidOperationException("dispatcher shut down"));

        await coordinator.ReconcileActiveTabAsync("activated");

        Assert.Equal(0, active.Runs);
    }
}
