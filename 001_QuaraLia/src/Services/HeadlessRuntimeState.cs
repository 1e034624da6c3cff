namespace QuaraLia.Services;

/// <summary>The headless daemon link's state as the desktop sees it.</summary>
public enum HeadlessRuntimeState
{
    Stopped,
    Starting,
    Connected,
    Reconnecting,
    Failed
}
