namespace QuaraLia.Services;

/// <summary>
/// A declared UI-thread hang: when the last heartbeat was acknowledged, how long the thread has
/// gone without one, and whether this is the episode's first report (later ones are escalations).
/// </summary>
public readonly record struct UiHangDeclared(DateTime LastAckUtc, TimeSpan Duration, bool IsInitial);
