namespace QuaraLia.ViewModels;

/// <summary>
/// The buttons the team strip can show for an orchestrator state (see
/// TeamPanelAggregator.MapAggregateStateToStrip). The first member is the default action.
/// </summary>
public enum StripAction
{
    Run,
    SoftPause,
    CancelPause,
    HardStop,
    Resume,
    TryResume,
    ReturnToBacklog
}
