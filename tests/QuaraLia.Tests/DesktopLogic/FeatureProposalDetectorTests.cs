using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class FeatureProposalDetectorTests
{
    private static string Block(string json) => "```team-task\n" + json + "\n```";

    [Fact]
    public void Blocks_with_a_raw_idea_are_taken_and_every_other_block_stays_verbatim()
    {
        var fractional = Block("{\"rawIdea\":\"half\",\"priority\":1.5}");
        var notString = Block("{\"rawIdea\":42}");
        var array = Block("[1,2]");
        var text = "\n" + Block("{\"rawIdea\":\"Dark mode\",\"priority\":5}") + "\n"
                 + Block("{\"rawIdea\":\"Export\",\"priority\":\"high\"}") + "\n"
                 + fractional + "\n" + notString + "\n" + array + "\n";

        var (cleaned, proposals) = FeatureProposalDetector.Extract(text);

        Assert.Equal(new[]
        {
            new FeatureProposalDetector.FeatureProposal("Dark mode", 5),
            // A priority that is not a number falls back to 100.
            new FeatureProposalDetector.FeatureProposal("Export", 100),
        }, proposals);
        Assert.Equal(fractional + "\n" + notString + "\n" + array, cleaned);
    }

    [Fact]
    public void Without_a_usable_block_the_original_text_is_returned_untrimmed()
    {
        var text = " " + Block("{\"rawIdea\":\"  \"}") + " ";

        var (cleaned, proposals) = FeatureProposalDetector.Extract(text);

        Assert.Same(text, cleaned);
        Assert.Empty(proposals);
    }
}
