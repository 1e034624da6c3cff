namespace QuaraLia.ViewModels;

/// <summary>An action a parked review gate waits to run.</summary>
public enum ReviewGatePendingAction
{
    None
}
