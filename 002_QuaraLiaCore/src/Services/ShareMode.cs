namespace QuaraLia.Core.Services;

/// <summary>What a chat share lets the recipient do.</summary>
public enum ShareMode
{
    /// <summary>Read the shared chat.</summary>
    Read,
    /// <summary>Take a copy of the chat of their own.</summary>
    Copy,
}
