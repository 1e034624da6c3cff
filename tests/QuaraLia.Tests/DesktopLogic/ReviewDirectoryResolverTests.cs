using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// A chat's review start picks its directory with it (ChatSessionViewModel.StartReviewIfDue).
public class ReviewDirectoryResolverTests
{
    [Fact]
    public void Files_of_one_other_repository_move_the_review_to_that_root()
    {
        Assert.Equal("/src/lib", ReviewDirectoryResolver.ResolveReviewDirectory(new[] { "/src/lib" }, 0, "/src/app", _ => "/src/app"));
    }

    [Fact]
    public void The_working_directory_stays_when_it_is_in_that_root_ignoring_case_or_the_files_are_mixed()
    {
        Assert.Equal("/src/App/ui", ReviewDirectoryResolver.ResolveReviewDirectory(new[] { "/src/app" }, 0, "/src/App/ui", _ => "/src/App"));
        Assert.Equal("/w", ReviewDirectoryResolver.ResolveReviewDirectory(new[] { "/a", "/b" }, 0, "/w", _ => null!));
        Assert.Equal("/w", ReviewDirectoryResolver.ResolveReviewDirectory(new[] { "/a" }, 1, "/w", _ => null!));
    }

    [Fact]
    public void An_empty_working_directory_takes_the_sole_root_without_a_lookup()
    {
        Assert.Equal("/a", ReviewDirectoryResolver.ResolveReviewDirectory(new[] { "/a" }, 0, "", _ => throw new InvalidOperationException()));
    }
}
