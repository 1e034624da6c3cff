namespace QuaraLia.Core.Services;

/// <summary>How a chat read from the history store went.</summary>
public enum ChatLoadStatus
{
    /// <summary>The whole transcript was read.</summary>
    Ok,
    /// <summary>No stored chat has this id.</summary>
    Absent,
    /// <summary>The stored chat exists but could not be read.</summary>
    Damaged,
    /// <summary>Only part of the transcript could be read; continuing it would truncate it.</summary>
    Partial,
}
