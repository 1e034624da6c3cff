using QuaraLia.Core.Models;
using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopViews;

public class DependencyEditingTests
{
    private static BacklogFeature Feature(string id, string project = "/p", string? parent = null, FeatureStatus status = FeatureStatus.Queued) =>
        new() { Id = id, Title = "T " + id, ProjectPath = project, ParentId = parent, Status = status };

    [Fact]
    public void Candidates_are_the_other_top_level_features_of_the_project_with_current_dependencies_on()
    {
        var self = Feature("self");
        self.DependsOn.Add("a");
        var features = new[]
        {
            self, Feature("a", status: FeatureStatus.AwaitingUser), Feature("b", status: FeatureStatus.PlanApproved),
            Feature("sub", parent: "a"), Feature("elsewhere", project: "/other"), Feature("self"),
        };

        var candidates = DependencyEditing.BuildCandidates(features, self);

        Assert.Equal(new[] { "a", "b" }, candidates.Select(c => c.Id));
        Assert.Equal(new[] { true, false }, candidates.Select(c => c.AlreadySelected));
        Assert.Equal(new[] { "Awaiting input", "Backlog" }, candidates.Select(c => c.StatusLabel));
    }

}
