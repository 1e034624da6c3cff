using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// ScheduleFireHandler and SubChatDelegateHandler route a delegated sub-chat item to the owning
// chat's panel when that chat is open, otherwise to the global panel.
public class DelegatedSubChatRouterTests
{
    [Theory]
    [InlineData(true, "owner")]
    [InlineData(false, "global")]
    public void Exactly_one_surface_receives_the_message(bool ownerChatOpen, string expected)
    {
        var landed = new List<string>();

        DelegatedSubChatRouter.Route(ownerChatOpen, () => landed.Add("owner"), () => landed.Add("global"));

        Assert.Equal(new[] { expected }, landed);
    }

    [Fact]
    public void A_missing_callback_throws_even_when_the_other_branch_would_run()
    {
        Assert.Throws<ArgumentNullException>(() => DelegatedSubChatRouter.Route(true, () => { }, null!));
    }
}
