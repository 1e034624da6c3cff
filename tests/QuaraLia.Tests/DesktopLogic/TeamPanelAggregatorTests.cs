using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// TabHostViewModel builds the team strip's phase rows (ComputeExecutingPhaseRows), its state pill and
// buttons (MapAggregateStateToStrip), the orphan-project boards (ComputeOrphanProjectPaths) and the
// board visibility (ShouldShowBoard) through TeamPanelAggregator.
public class TeamPanelAggregatorTests
{
    private static BacklogFeature Executing(string id, string path) => new()
    {
        Id = id, ProjectPath = path, Title = "Feature " + id, Status = FeatureStatus.InProgress,
        Phases = { new BacklogPhase { Status = PhaseStatus.Done }, new BacklogPhase { Status = PhaseStatus.InProgress } },
    };

    [Fact]
    public void One_row_per_executing_project_led_by_its_lowest_feature_id()
    {
        var features = new[] { Executing("b", "/repo/alpha/"), Executing("a", "/Repo/Alpha"), Executing("c", "/repo/beta") };
        var health = new[]
        {
            new SessionHealthInfo { ProjectPath = "/repo/alpha", Role = "reviewer", PhaseName = "Build", ReviewRound = 1, MaxReviewRounds = 3, Health = SessionHealth.Healthy },
            new SessionHealthInfo { ProjectPath = "/repo/beta", Role = "developer", Health = SessionHealth.Stalled, Detail = "idle 10m", ReviewRound = 2, MaxReviewRounds = 3 },
        };

        var rows = TeamPanelAggregator.ComputeExecutingPhaseRows(health, features, _ => OrchestratorState.Running);

        Assert.Equal(new[] { "/Repo/Alpha", "/repo/beta" }, rows.Select(r => r.ProjectPath));
        Assert.Equal("Alpha · Feature a", rows[0].TitleText);
        Assert.Equal("1/2 | Build | review (1/3)", rows[0].RowText);
        Assert.Equal((TeamStripRowStatus.Stalled, "idle 10m", "1/2 | "), (rows[1].Status, rows[1].StatusTooltip, rows[1].RowText));
    }

    [Fact]
    public void A_pause_beats_an_error_and_awaiting_user_comes_from_the_feature()
    {
        var feature = Executing("a", "/p");
        var error = new[] { new SessionHealthInfo { Health = SessionHealth.Error } };

        Assert.Equal(TeamStripRowStatus.PausedByUser, TeamPanelAggregator.ResolveRowStatus(feature, error, OrchestratorState.HardPaused));
        Assert.Equal(TeamStripRowStatus.Error, TeamPanelAggregator.ResolveRowStatus(feature, error, OrchestratorState.Running));
        feature.NeedsUserInput = true;
        Assert.Equal(TeamStripRowStatus.AwaitingUser, TeamPanelAggregator.ResolveRowStatus(feature, error, OrchestratorState.Running));
        Assert.Equal(TeamStripRowStatus.NotRunning, TeamPanelAggregator.ResolveRowStatus(Executing("b", "/p"), Array.Empty<SessionHealthInfo>(), OrchestratorState.Stopped));
    }

    [Fact]
    public void A_pending_soft_pause_offers_cancel_and_an_idle_team_offers_run()
    {
        var pending = TeamPanelAggregator.MapAggregateStateToStrip(OrchestratorState.Running, true, false);
        var idle = TeamPanelAggregator.MapAggregateStateToStrip(OrchestratorState.Stopped, false, true);

        Assert.Equal(new[] { StripAction.CancelPause, StripAction.HardStop }, pending.Actions);
        Assert.Equal("The planner is planning tasks", idle.Label);
        Assert.Equal(new[] { StripAction.Run }, idle.Actions);
    }

    [Fact]
    public void The_aggregate_is_the_highest_ranked_state_soft_paused_only_when_every_running_one_is()
    {
        Assert.Equal((OrchestratorState.Running, true), TeamPanelAggregator.AggregateStripState(new[] { (OrchestratorState.SoftPaused, false), (OrchestratorState.HardPaused, false) }));
        Assert.Equal((OrchestratorState.Running, false), TeamPanelAggregator.AggregateStripState(new[] { (OrchestratorState.SoftPaused, false), (OrchestratorState.Running, false) }));
        Assert.Equal((OrchestratorState.PausedForLimit, false), TeamPanelAggregator.AggregateStripState(new[] { (OrchestratorState.WaitingForWork, true), (OrchestratorState.PausedForLimit, true) }));
        Assert.Equal((OrchestratorState.Stopped, false), TeamPanelAggregator.AggregateStripState(Array.Empty<(OrchestratorState, bool)>()));
    }

    [Fact]
    public void Orphans_are_feature_projects_without_an_open_tab_each_once_in_first_seen_spelling()
    {
        var features = new[] { new BacklogFeature { ProjectPath = "/x/One" }, new BacklogFeature { ProjectPath = "/x/two" }, new BacklogFeature { ProjectPath = "/x/one/" }, new BacklogFeature() };

        Assert.Equal(new[] { "/x/One" }, TeamPanelAggregator.ComputeOrphanProjectPaths(features, new[] { "", "/X/TWO" }));
    }

    [Theory]
    [InlineData(false, true, 0, false, true)]
    [InlineData(false, false, 5, true, false)]
    [InlineData(true, false, 0, false, false)]
    [InlineData(true, false, 0, true, true)]
    [InlineData(true, false, 2, false, true)]
    public void Outside_all_projects_only_the_active_tab_shows_and_inside_it_a_board_needs_features_or_a_session(
        bool allProjects, bool activeTab, int ownFeatures, bool activeSession, bool expected)
    {
        Assert.Equal(expected, TeamPanelAggregator.ShouldShowBoard(allProjects, activeTab, ownFeatures, activeSession));
    }
}
