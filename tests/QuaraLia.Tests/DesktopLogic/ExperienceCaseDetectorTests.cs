using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class ExperienceCaseDetectorTests
{
    private const string Fence = "```";

    [Fact]
    public void Each_block_with_a_summary_becomes_a_trigger_and_leaves_the_trimmed_reply()
    {
        var text = $"{Fence}experience-analyze\n{{\"summary\":\"retry loop\",\"errorCount\":3,\"taskType\":\"build\"}}\n{Fence}\n"
                 + "Done.\n"
                 + $"{Fence}experience-analyze\n{{\"summary\":\"second\",\"errorCount\":\"many\"}}\n{Fence}";

        var (cleaned, triggers) = ExperienceCaseDetector.Extract(text);

        Assert.Equal("Done.", cleaned);
        Assert.Equal(2, triggers.Count);
        Assert.Equal(new ExperienceCaseDetector.AnalysisTrigger("retry loop", 3, "build"), triggers[0]);
        // A non-numeric errorCount and a missing taskType fall back to the defaults.
        Assert.Equal(new ExperienceCaseDetector.AnalysisTrigger("second", 0, "general"), triggers[1]);
    }

    [Fact]
    public void A_fractional_errorCount_and_a_numeric_taskType_fall_back_to_the_defaults()
    {
        var text = $"{Fence}experience-analyze\n{{\"summary\":\"flaky test\",\"errorCount\":2.5,\"taskType\":7}}\n{Fence}";

        var (_, triggers) = ExperienceCaseDetector.Extract(text);

        Assert.Equal(new ExperienceCaseDetector.AnalysisTrigger("flaky test", 0, "general"), Assert.Single(triggers));
    }

    [Fact]
    public void Blocks_without_a_summary_or_with_broken_json_stay_and_the_text_comes_back_untouched()
    {
        var text = $"  Note\n{Fence}experience-analyze\n{{\"errorCount\":1}}\n{Fence}\n"
                 + $"{Fence}experience-analyze\n{{not json\n{Fence}  ";

        var (cleaned, triggers) = ExperienceCaseDetector.Extract(text);

        Assert.Same(text, cleaned);
        Assert.Empty(triggers);
    }
}
