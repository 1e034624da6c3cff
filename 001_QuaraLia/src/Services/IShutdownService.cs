namespace QuaraLia.Services;
/// <summary>
/// The single shutdown authority. Every path that ends (or
/// hides) the app — close-X, tray Exit, Ctrl+Q, WM_ENDSESSION, updater handoff,
/// self-restart — runs through here.
/// </summary>
public enum ShutdownGate { BlockedByUpdate, Cancelled, CloseImmediately, MinimizeToTray, Armed, ArmedAwaitingManagerStop }
/// <summary>
/// The answer to closing while work is busy; Cancel keeps the app open.
/// </summary>
public enum ShutdownChoice { CloseEverything, KeepManager, Cancel }
public enum ShutdownWhen { CloseNow, AfterWorkFinishes }
