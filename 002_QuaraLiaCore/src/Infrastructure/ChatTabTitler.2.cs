/*
 * Turns an ordered list of tabs into sidebar titles by grouping tabs of the same kind and project,
 * then numbering each tab by its position within its group.
 */
namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Pure sidebar chat-tab title derivation: single in-order code path for every chat,
/// derived on read; no counter/ordinal persisted.
/// </summary>
public static class ChatTabTitler
{
    public const string NewChatTitle = "New Chat";
    public readonly record struct TabInput(bool IsOneTime, string? ProjectName);

    /// <summary>
    /// Canonical titles for non-remote tabs in the given (persisted) order.
    /// </summary>
    public static IReadOnlyList<string> ComputeTitles(IReadOnlyList<TabInput> tabs)
    {
        var titles = new string[tabs.Count];
        var occurrences = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var keyOrder = new List<string>();

        for (var i = 0; i < tabs.Count; i++)
        {
            // One-time tabs share a single group whatever their project, and a null project and an
            // empty one both map to the empty key.
            var key = tabs[i].IsOneTime ? "One-time" : (tabs[i].ProjectName ?? "");
            if (!occurrences.TryGetValue(key, out var indices))
            {
                indices = new List<int>();
                occurrences[key] = indices;
                keyOrder.Add(key);
            }
            indices.Add(i);
        }

        // Example: tabs [project A, one-time, project A, one-time, no project] give "Chat - A",
        // "One-time", "Chat 2 - A", "One-time 2", "New Chat"; a project that appears only once
        // keeps the plain "Chat - A".
        foreach (var key in keyOrder)
        {
            var indices = occurrences[key];
            for (var pos = 0; pos < indices.Count; pos++)
            {
                string title;
                if (key == "One-time")
                {
                    title = pos == 0 ? "One-time" : $"One-time {pos + 1}";
                }
                else if (string.IsNullOrEmpty(key))
                {
                    // Tabs without a project are never numbered, so several of them can share the
                    // same title.
                    title = NewChatTitle;
                }
                else if (indices.Count == 1)
                {
                    title = "Chat - " + key;
                }
                else
                {
                    title = pos == 0 ? "Chat - " + key : $"Chat {pos + 1} - {key}";
                }
                titles[indices[pos]] = title;
            }
        }
        return titles;
    }
}
