using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>SyncRunReport: a cloud sync run's per-section failures folded into one CloudSyncResult (no desktop caller builds it yet).</summary>
public class SyncRunReportTests
{
    [Fact]
    public void A_run_with_no_failures_is_a_success()
    {
        var result = new SyncRunReport().Build();

        Assert.True(result.Success);
        Assert.Equal("Sync complete!", result.Summary);
    }

    [Fact]
    public void Failures_are_listed_in_order_and_a_chat_history_failure_is_flagged()
    {
        var report = new SyncRunReport();
        report.AddSectionFailure("settings", new Exception("Upload failed: http 503 Service Unavailable"));
        report.AddChatHistoryFailure(new Exception("disk\nfull"));

        var result = report.Build();

        Assert.False(result.Success);
        Assert.True(result.ChatHistoryFailed);
        Assert.Equal("Sync failed: settings (http 503); chat history (disk full)", result.Summary);
    }

    [Theory]
    [InlineData("", "TimeoutException")]
    public void The_detail_is_the_first_http_code_else_the_message_else_the_type(string message, string detail)
    {
        var report = new SyncRunReport();
        report.AddSshFailure(new TimeoutException(message));

        Assert.Equal($"SSH ({detail})", Assert.Single(report.Build().Failures));
    }

    [Fact]
    public void A_long_message_is_clipped_to_120_characters()
    {
        var report = new SyncRunReport();
        report.AddSshFailure(new Exception(new string('x', 150)));

        Assert.Equal($"SSH ({new string('x', 120)}…)", Assert.Single(report.Build().Failures));
    }
}
