using QuaraLia;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// MainWindow.SendLater_Click asks CanSendLater and, when refused, shows DisabledReason.
public class SendLaterGateTests
{
    [Fact]
    public void A_message_in_a_chat_not_yet_started_cannot_be_scheduled_and_says_why()
    {
        Assert.False(SendLaterGate.CanSendLater(true, "follow up", false, false, false, true));
        Assert.Equal(SendLaterGate.NoChatReason, SendLaterGate.DisabledReason("follow up", false, false, false, true));
        Assert.True(SendLaterGate.CanSendLater(true, "follow up", false, false, true, true));
        Assert.Equal("", SendLaterGate.DisabledReason("follow up", false, false, true, true));
    }

    [Fact]
    public void Only_the_first_failing_condition_is_reported_and_blank_text_reports_nothing()
    {
        Assert.Equal(SendLaterGate.SubChatReason, SendLaterGate.DisabledReason("hi", true, false, false, false));
        Assert.Equal(SendLaterGate.NonTextContentReason, SendLaterGate.DisabledReason("hi", false, true, false, true));
        Assert.False(SendLaterGate.CanSendLater(true, "  ", false, false, true, true));
        Assert.Equal("", SendLaterGate.DisabledReason("  ", true, false, false, false));
    }

    [Fact]
    public void Without_a_schedule_nothing_can_be_sent_later()
    {
        Assert.False(SendLaterGate.CanSendLater(false, "hi", false, false, true, true));
    }
}
