namespace QuaraLia.Core.Services;

/// <summary>State of a chat share grant.</summary>
public enum ShareStatus
{
    Active,
    /// <summary>Sent to a recipient who has not accepted it yet.</summary>
    Pending,
}
