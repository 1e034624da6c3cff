namespace QuaraLia.ViewModels;

/// <summary>How far a review has gone in escaping its round limit.</summary>
public enum ReviewLimitEscapeState
{
    Fresh
}
