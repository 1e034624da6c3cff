using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// The machines window feeds node.account answers through FromAnswer and failure codes through MapError.
public class MachineAccountFormatterTests
{
    [Theory]
    [InlineData("available", "me@example.com", AccountState.SignedIn, "Account: me@example.com")]
    [InlineData("available", "", AccountState.SignedInNameUnknown, "Account: signed in (account name unknown)")]
    [InlineData("absent", "me@example.com", AccountState.NotSignedIn, "Account: not signed in")]
    [InlineData(null, null, AccountState.Unreadable, "Account: signed-in state can't be read")]
    public void The_nodes_credential_state_picks_the_line(string? state, string? email, AccountState expected, string text)
    {
        var view = MachineAccountFormatter.FromAnswer(state!, email);

        Assert.Equal(expected, view.State);
        Assert.Equal(text, view.AccountText);
    }

    [Theory]
    [InlineData("METHOD_UNAVAILABLE", "this node's build predates the account report")]
    [InlineData("MACHINE_OFFLINE", "the node is offline")]
    [InlineData(null, "the node did not answer")]
    public void Failure_codes_map_to_the_cards_reason(string? code, string reason) =>
        Assert.Equal(reason, MachineAccountFormatter.MapError(code!));
}
