using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// A chat's review tab notifies at its end only when ShouldNotify passes (ChatSessionViewModel.EndReview).
public class ReviewCompletionGateTests
{
    [Theory]
    [InlineData(1, "", true)]
    [InlineData(0, "Run the migrations", true)]
    [InlineData(0, " \n", false)]
    public void Notifies_only_after_a_file_write_or_real_handoff_instructions(int writes, string? handoff, bool expected)
    {
        Assert.Equal(expected, ReviewCompletionGate.ShouldNotify(writes, handoff!));
    }
}
