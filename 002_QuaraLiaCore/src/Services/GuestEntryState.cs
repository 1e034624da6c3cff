namespace QuaraLia.Core.Services;

/// <summary>State of a guest's inbox entry.</summary>
public enum GuestEntryState
{
    /// <summary>Not answered yet.</summary>
    Pending,
    Answered,
}
