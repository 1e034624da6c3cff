namespace QuaraLia.Tests.Desktop;

public class SendLaterSchedulingTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void At_FutureTime_GivesDelayInSeconds()
    {
        var error = SendLaterScheduling.TryResolve(new SendLaterResult(SendLaterKind.At, null, Now.AddMinutes(5)), Now,
            out bool waitForLimits, out int? delay);

        Assert.Null(error);
        Assert.False(waitForLimits);
        Assert.Equal(300, delay);
    }

    [Fact]
    public void WhenLimitsRecover_WaitsWithoutDelay()
    {
        var error = SendLaterScheduling.TryResolve(new SendLaterResult(SendLaterKind.WhenLimitsRecover, null, null), Now,
            out bool waitForLimits, out int? delay);

        Assert.Null(error);
        Assert.True(waitForLimits);
        Assert.Null(delay);
    }

    [Theory]
    [InlineData(SendLaterKind.At, null, -60)]        // in the past
    [InlineData(SendLaterKind.At, null, 5)]          // under the minimum delay
    [InlineData(SendLaterKind.In, 5, null)]          // under the minimum delay
    [InlineData(SendLaterKind.In, 31 * 24 * 3600, null)] // over 30 days
    public void OutOfRangeChoices_AreRefusedWithoutDelay(SendLaterKind kind, int? relativeSeconds, int? absoluteOffsetSeconds)
    {
        DateTime? at = absoluteOffsetSeconds is { } s ? Now.AddSeconds(s) : null;
        var error = SendLaterScheduling.TryResolve(new SendLaterResult(kind, relativeSeconds, at), Now,
            out _, out int? delay);

        Assert.NotNull(error);
        Assert.Null(delay);
    }
}
