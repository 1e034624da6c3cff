namespace QuaraLia.Core.Services;

/// <summary>Stage of a main-window modal block.</summary>
public enum ModalBlockPhase
{
    /// <summary>The window has been disabled past the threshold.</summary>
    Declared,
    /// <summary>Periodic reminder that the block continues.</summary>
    StillBlocking,
    /// <summary>The window is enabled again.</summary>
    Recovered,
}
