namespace QuaraLia.ViewModels;

/// <summary>The state dot on a chat sub-tab.</summary>
public enum TabIndicatorState
{
    None,
    Working,
    Unread,
    Done,
    Failed
}
