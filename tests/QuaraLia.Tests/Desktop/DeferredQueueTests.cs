using QuaraLia.Core.Models;

namespace QuaraLia.Tests.Desktop;

public class DeferredQueueTests
{
    private static ScheduleEntry Deferred(string prompt, DateTime createdAt) => new()
    {
        CreatedByChatId = "chat1", QuietChatId = "chat1", TargetChatId = "chat1", Prompt = prompt,
        Kind = ScheduleKind.Prompt, Mode = ScheduleMode.OneShot, Target = ScheduleTarget.ChatId,
        Status = ScheduleStatus.Scheduled, CreatedAt = createdAt,
    };

    [Fact]
    public void Build_ListsPendingDeferredMessagesNewestFirst()
    {
        var t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var older = Deferred("first", t);
        var newer = Deferred("second", t.AddMinutes(1));
        newer.WaitForLimitRecovery = true;
        var fired = Deferred("done", t.AddMinutes(2));
        fired.Status = ScheduleStatus.Completed;
        var recurring = Deferred("every hour", t.AddMinutes(3));
        recurring.Mode = ScheduleMode.Recurring;
        var otherChat = Deferred("elsewhere", t.AddMinutes(4));
        otherChat.TargetChatId = "chat2";

        var rows = DeferredQueue.Build(new[] { older, newer, fired, recurring, otherChat });

        Assert.Equal(new[] { "second", "first" }, rows.Select(r => r.Preview));
        Assert.Equal("When limits recover", rows[0].WaitingReason);
        Assert.Equal(DeferredQueue.UnknownMoment, rows[0].ExpectedMoment);
        Assert.Equal("When this chat is free", rows[1].WaitingReason);
    }

    [Theory]
    [InlineData("  a\r\nb    c ", 80, "a b c")]
    [InlineData("abcdefghij", 10, "abcdefghij")]
    [InlineData("abcdefghijk", 10, "abcdefghi…")]
    [InlineData("abcd efghijk", 6, "abcd…")]
    [InlineData("abc\U0001F600def", 5, "abc…")]
    [InlineData("abc", 0, "")]
    public void Preview_CollapsesAndCutsWithoutSplittingPairs(string prompt, int max, string expected)
        => Assert.Equal(expected, DeferredQueue.Preview(prompt, max));
}
